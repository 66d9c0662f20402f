/*
 * Holds an invitation mail factory whose only method returns null.
 */
using System.Net.Mail;

namespace Melretro.Newsfeed.Service.Business
{
    static class InvitationNotification
    {
        public static MailMessage CreateMailMessage()
        {
            return null;
        }
    }
}
