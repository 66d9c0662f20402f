using System;

namespace Melretro.Newsfeed.Core.DataModel
{
    /// <summary>
    /// Mail server settings for notifications; stored as XML (XmlSerializer). A default instance
    /// (no server) means "not configured".
    /// </summary>
    [Serializable]
    public class SmtpConfiguration
    {
        public SmtpConfiguration()
        {
            LoginTimeout = 30;
        }

        public string SmtpServer { get; set; }
        /// <summary>Port; 0 or less uses the SMTP client's default.</summary>
        public int SmtpServerPort { get; set; }
        public bool RequiresAuthentication { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>Timeout in seconds, used with authentication.</summary>
        public int LoginTimeout { get; set; }
        public string SenderAddress { get; set; }
        public string SenderName { get; set; }
    }
}
