using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Melretro.Newsfeed.Service.Business
{
    /// <summary>
    /// Hands out one XmlSerializer per type, so the serializer assembly is generated only once.
    /// </summary>
    internal static class XmlSerializerFactory
    {
        private static readonly Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();

        internal static XmlSerializer GetSerializer(Type type)
        {
            lock (serializers)
            {
                XmlSerializer serializer;
                if (!serializers.TryGetValue(type, out serializer))
                {
                    serializer = new XmlSerializer(type);
                    serializers.Add(type, serializer);
                }
                return serializer;
            }
        }
    }
}
