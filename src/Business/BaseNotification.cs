/*
 * Defines an empty notification class with no state, holding only a parameterless constructor.
 */
using System.Net.Mail;
using System.Net.Mime;
using TracerX;
using Melretro.Newsfeed.Core;
using Melretro.Newsfeed.Shared.DataModel;
using Melretro.Newsfeed.Shared.Interface;

namespace Melretro.Newsfeed.Service.Business
{
    class BaseNotification
    {
        public BaseNotification() { }
    }
}
