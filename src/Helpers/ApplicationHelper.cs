/*
 * Turns a value into display text. An enum value whose field has a DescriptionAttribute gives its
 * description; anything else gives o.ToString(). A combined flags value or an undefined number has
 * no single field name, so it also falls back to ToString.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Xml.Serialization;
using TracerX;

namespace Melretro.Newsfeed.Service.Helpers
{
    class ApplicationHelper
    {
        internal static string GetEnumDescription(object o)
        {
            Type type = o.GetType();

            if (type.IsEnum)
            {
                FieldInfo fieldInfo = type.GetField(Enum.GetName(type, o) ?? string.Empty);

                if (fieldInfo != null)
                {
                    DescriptionAttribute[] attribs = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), true);
                    if (attribs.Length > 0)
                    {
                        return attribs[0].Description;
                    }
                }
            }

            return o.ToString();
        }
    }
}
