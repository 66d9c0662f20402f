/*
 * Sends e-mail notifications on a queue worker thread. Callers enqueue a MailMessage paired with
 * an optional Notification, and run sends each one through a shared SmtpClient under a lock, then
 * reports the outcome to NotificationManager as a status code. Start applies the stored
 * configuration before the base queue starts. SetConfiguration persists a new configuration and
 * applies it while the service is running. GetClient reuses a client while its settings still
 * match, and ParseAddressesInto splits a recipient string separated by commas or semicolons.
 * SendTest sends one message with its own client, outside the queue.
 */
using System;
using System.Text;
using System.Threading;
using System.Net.Mail;

using Melretro.Newsfeed.Core.DataModel;
using Melretro.Newsfeed.Shared.DataModel;

using TracerX;

namespace Melretro.Newsfeed.Service.Business
{
    /// <summary>
    /// The queue item is the wrapper class below, which carries the attempt count when an item is
    /// queued again.
    /// </summary>
    class SmtpNotificationProvider : WorkQueue<SmtpNotificationProvider.WrappedMailMessage>
    {
        /// <summary>
        /// A message is sent at most three times. NumberTries goes up before each attempt, and a
        /// retryable failure is queued again only while the count is below 3. So failures on tries
        /// 1 and 2 can be retried, and the failure on try 3 is final.
        /// </summary>
        private const int SmtpSendMaxRetries = 3;
        /// <summary>
        /// Status values passed to EnqueueNotificationUpdate when a message is dropped: no client,
        /// no sender address, or an exception other than SmtpException.
        /// </summary>
        private const int NotifyDroppedNoClient = 2;
        private const int NotifyDroppedNoSender = 3;
        private const int NotifyUnexpectedError = -1;
        /// <summary>
        /// Success uses the SmtpStatusCode.Ok value. Successes and the status codes of failed SMTP
        /// sends therefore share one range of numbers.
        /// </summary>
        private const int NotifySent = (int)SmtpStatusCode.Ok;

        /// <summary>
        /// Characters that end one address and start the next in ParseAddressesInto.
        /// </summary>
        private static readonly char[] ValidSeparators = { ',', ';' };

        /// <summary>
        /// Guards _client and _providerAddress. The worker holds it for the whole Send, so a
        /// configuration change waits until the current send finishes.
        /// </summary>
        private readonly object _sync = new object();
        private static readonly Logger Log = Logger.GetLogger("SmtpNotificationProvider");
        /// <summary>
        /// The single shared instance. SingleWorkerStrategy(true, false) allows a worker only when
        /// items are queued and no worker exists. It asks the worker to end once the queue is
        /// empty.
        /// </summary>
        public static readonly SmtpNotificationProvider Instance = new SmtpNotificationProvider(new SingleWorkerStrategy(true, false));

        /// <summary>
        /// Cached configuration, null until GetConfiguration loads it or SetConfigurationInternal
        /// assigns it.
        /// </summary>
        private SmtpConfiguration _config;
        /// <summary>
        /// Built only when a configuration with a sender address is applied. While it is null, run
        /// drops every message.
        /// </summary>
        private SmtpClient _client;
        private MailAddress _providerAddress;

        private SmtpNotificationProvider(IWorkQueueThreadAllocationStrategy strategy) : base(strategy)
        {
            _client = null;
        }

        /// <summary>
        /// A failure while reading or applying the configuration is logged and swallowed, so the
        /// queue still starts. Messages are then dropped in run until a working configuration is
        /// set.
        /// </summary>
        public override void Start()
        {
            SmtpConfiguration config;

            using (Log.DebugCall("Start"))
            {
                try
                {
                    config = this.GetConfiguration();
                    if (null != config)
                    {
                        SetConfigurationInternal(config);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error getting initial smtp configuration: ", e);
                }

                // Started after the configuration is applied, so queued items find the client and
                // sender already in place.
                base.Start();
            }
        }

        public SmtpConfiguration GetConfiguration()
        {
            // The read-only store is queried only while _config is null. A null result is not
            // cached, so the next call queries the store again.
            return _config ?? (_config = ProcessReadOnly.GetSmtpConfiguration());
        }

        public void SetConfiguration(SmtpConfiguration newConfig)
        {
            // Persists first, then applies. If persisting throws, the configuration in memory
            // stays as it was.
            Process.SetSmtpConfiguration(newConfig);
            SetConfigurationInternal(newConfig);
        }

        /// <summary>
        /// A null config throws before anything changes. A malformed sender address makes
        /// MailAddress throw, which aborts before the client is touched.
        /// </summary>
        private void SetConfigurationInternal(SmtpConfiguration config)
        {
            _config = config;

            if (!String.IsNullOrWhiteSpace(config.SenderAddress))
            {
                lock (_sync)
                {
                    // When present, SenderName becomes the display name of the From address.
                    if (!String.IsNullOrWhiteSpace(config.SenderName))
                    {
                        _providerAddress = new MailAddress(config.SenderAddress, config.SenderName);
                    }
                    else
                    {
                        _providerAddress = new MailAddress(config.SenderAddress);
                    }
                }
            }
            else
            {
                _providerAddress = null;
            }
           
            if (_providerAddress != null && _config != null)
            {
                // Replaces the client only when host, port or credentials differ. It is built aside
                // and swapped under the lock, so the worker never sees it null or mid-send.
                lock (_sync)
                {
                    // GetClient may dispose the old client and return a new one through the ref
                    // parameter. Copying it to a local and back leaves _client on whichever
                    // instance survives.
                    SmtpClient client = _client;
                    GetClient(config, ref client);
                    _client = client;
                }
            }
        }

        /// <summary>
        /// The notification may be null. In that case the message is still sent, but no status is
        /// reported.
        /// </summary>
        internal void Enqueue(Notification notification, MailMessage message)
        {
            Enqueue(new WrappedMailMessage(notification, message));
        }

        /// <summary>
        /// Runs on the worker thread for each item taken from the queue. It checks the client, then
        /// the sender, then sends. Each path reports exactly one status for the notification,
        /// except a retry, which reports nothing until a later attempt ends the message.
        /// </summary>
        public override void run(WrappedMailMessage message)
        {
            using (Log.InfoCall("run"))
            {
                MailMessage mail = message.Message;
                Notification notification = message.Notification;

                // The client is checked before the sender. With neither configured, the reported
                // status is NotifyDroppedNoClient.
                if (_client == null)
                {
                    Log.InfoFormat(
                        "Dropping message To: {0} Subject: {1}", mail.To, mail.Subject);

                    if (null != notification)
                    {
                        NotificationManager.Instance.EnqueueNotificationUpdate(
                            message.Notification, NotifyDroppedNoClient);
                    }

                    return;
                }

                if (_providerAddress == null)
                {
                    Log.InfoFormat("Dropping message To: {0} Subject: {1}", mail.To, mail.Subject);

                    if (null != notification)
                    {
                        NotificationManager.Instance.EnqueueNotificationUpdate(
                            message.Notification, NotifyDroppedNoSender);
                    }

                    return;
                }

                // Counted before the attempt, so the first failure sees 1.
                message.NumberTries++;

                try
                {
                    // From is set under the same lock as Send, so a configuration change cannot
                    // replace the sender or the client between the two steps.
                    lock (_sync)
                    {
                        mail.From = _providerAddress;
                        _client.Send(mail);
                    }
                }
                catch (SmtpException se)
                {
                    // The item goes to the tail of the queue, behind items already waiting. For
                    // example, a MailboxBusy failure on try 1 or 2 is queued again. On try 3 it
                    // falls through and is reported with its status code.
                    if (HandleFailedSend(se))
                    {
                        if (message.NumberTries < SmtpSendMaxRetries)
                        {
                            // try to resend later
                            Enqueue(message);
                            return;
                        }
                    }

                    // For a failure with several recipients, the reported status is the outer
                    // exception's StatusCode, not the code of any single recipient.
                    Log.InfoFormat("Dropping message (send failed {4}) From: {0} To: {1} Subject: {2}  {3}",
                        mail.From, mail.To, mail.Subject, se, message.NumberTries);
                    
                    if (null != notification)
                    {
                        NotificationManager.Instance.EnqueueNotificationUpdate(
                            message.Notification, (int)se.StatusCode);
                    }
                    
                    return;
                }
                catch (Exception e)
                {
                    // Any other exception is never retried and is reported as
                    // NotifyUnexpectedError.
                    Log.InfoFormat("Dropping message (send failed {4}) From: {0} To: {1} Subject: {2}  {3}",
                        mail.From, mail.To, mail.Subject, e, message.NumberTries);
                    
                    if (null != notification)
                    {
                        NotificationManager.Instance.EnqueueNotificationUpdate(
                            message.Notification, NotifyUnexpectedError);
                    }
                    
                    return;
                }

                // Reached only when Send returned without throwing.
                if (null != notification)
                {
                    NotificationManager.Instance.EnqueueNotificationUpdate(
                        message.Notification, NotifySent);
                }
            }
        }

        /// <summary>
        /// The same instance goes back on the queue on a retry, so NumberTries keeps counting
        /// across attempts.
        /// </summary>
        internal class WrappedMailMessage
        {
            private readonly MailMessage _message;
            private readonly Notification _notification;
            internal WrappedMailMessage(Notification notification, MailMessage message)
            {
                _message = message;
                _notification = notification;
            }

            internal MailMessage Message
            {
                get { return _message; }
            }

            internal Notification Notification
            {
                get { return _notification; }
            }

            internal int NumberTries { get; set; }
        }

        /// <summary>
        /// Sends one message with a new client built from testConfig, bypassing the queue and the
        /// shared client and sender. Errors are logged and rethrown so the caller sees them. The
        /// client is disposed either way.
        /// </summary>
        public static void SendTest(SmtpConfiguration testConfig, string to, string subject, string body)
        {
            using (Log.InfoCall("SendTest"))
            {
                SmtpClient smtpClient = null;
                try
                {
                    // With a null client, GetClient always builds a new one.
                    GetClient(testConfig, ref smtpClient);
                    MailMessage mail = new MailMessage();
                    mail.From = (string.IsNullOrWhiteSpace(testConfig.SenderName))
                                    ? new MailAddress(testConfig.SenderAddress)
                                    : new MailAddress(testConfig.SenderAddress, testConfig.SenderName);

                    // Addresses that fail to parse are logged and skipped, so the test may reach
                    // fewer recipients than were given.
                    ParseAddressesInto(to, mail.To);
                    mail.Subject = subject;
                    mail.Body = body;
                    smtpClient.Send(mail);
                    Log.DebugFormat("Smtp notification sent to {0}", to);
                }
                catch (Exception exception)
                {
                    Log.Error("Smtp notification - send failed", exception);
                    throw;
                }
                finally
                {
                    if (smtpClient != null)
                    {
                        smtpClient.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Logs each failure and reports whether it is worth retrying. For a failure with several
        /// recipients, one retryable recipient code is enough: one MailboxBusy among several
        /// refusals gives true. With no inner exceptions, only the message is logged and the result
        /// is false.
        /// </summary>
        private static bool HandleFailedSend(SmtpException se)
        {
            bool retry = false;

            if (se is SmtpFailedRecipientsException)
            {
                SmtpFailedRecipientsException sfre = se as SmtpFailedRecipientsException;

                if (sfre.InnerExceptions.Length > 0)
                {
                    foreach (SmtpFailedRecipientException recipientException in sfre.InnerExceptions)
                    {
                        LogSmtpError(recipientException.Message);
                        if (IsRetryCode(recipientException.StatusCode))
                        {
                            retry = true;
                        }
                    }
                }
                else
                {
                    LogSmtpError(sfre.Message);
                }
            }
            else
            {
                LogSmtpError(se.Message);
                if (IsRetryCode(se.StatusCode))
                {
                    retry = true;
                }
            }

            return retry;
        }

        /// <summary>
        /// These four codes are treated as transient. Any other code ends the message on its first
        /// failure.
        /// </summary>
        private static bool IsRetryCode(SmtpStatusCode code)
        {
            bool result = false;

            switch (code)
            {
                case SmtpStatusCode.GeneralFailure:
                case SmtpStatusCode.ServiceNotAvailable:
                case SmtpStatusCode.MailboxBusy:
                case SmtpStatusCode.InsufficientStorage:
                    result = true;
                    break;
                default:
                    break;
            }

            return result;
        }

        /// <summary>
        /// Keeps the given client while host, port and authentication match, else disposes it and
        /// builds another. Timeout and credentials are compared only when authentication is
        /// required. LoginTimeout is in seconds, so 30 becomes 30000 ms.
        /// </summary>
        public static SmtpClient GetClient(SmtpConfiguration config, ref SmtpClient client)
        {
            if (client != null)
            {
                // On an existing client, non-null Credentials means authentication, because only
                // the authenticated branch below sets them.
                if (!client.Host.Equals(config.SmtpServer) || client.Port != config.SmtpServerPort
                    || config.RequiresAuthentication != (client.Credentials != null))
                {
                    client.Dispose();
                    client = null;
                }
                else if (config.RequiresAuthentication)
                {
                    // The cast holds for clients built here, which always get a NetworkCredential.
                    System.Net.NetworkCredential cred = (System.Net.NetworkCredential)client.Credentials;
                    if (!cred.UserName.Equals(config.UserName) || !cred.Password.Equals(config.Password)
                        || client.Timeout != config.LoginTimeout * 1000)
                    {
                        client.Dispose();
                        client = null;
                    }
                }
            }

            if (client == null)
            {
                client = new SmtpClient();
                client.Host = config.SmtpServer;

                // A port of zero or less leaves SmtpClient's default port in place.
                if (config.SmtpServerPort > 0)
                {
                    client.Port = config.SmtpServerPort;
                }

                if (config.RequiresAuthentication)
                {
                    client.Timeout = config.LoginTimeout * 1000;
                    client.Credentials = new System.Net.NetworkCredential(
                        config.UserName, config.Password);
                }
            }

            return client;
        }

        public static void ParseAddressesInto(string addresses, MailAddressCollection addressCollection)
        {
            // We need to parse the email list as multiple email addresses can be specified in one
            //  string.
            StringBuilder sb = new StringBuilder();
            String[] items = addresses.Split('@');

            // This will always be there even if its an empty string.
            if (items.Length > 0)
            {
                sb.Append(items[0].Trim());
            }

            for (int i = 1; i < items.Length; ++i)
            {
                try
                {
                    sb.Append('@');
                    // Only the first separator in a piece ends the address. The text after it,
                    // including any further separators, starts the next address.
                    int separatorIndex = items[i].IndexOfAny(ValidSeparators);
                    if (separatorIndex == -1)
                    {
                        if (i + 1 < items.Length)
                        {
                            // Missing separator. The piece can't be split, so the next address
                            // starts afresh.
                            sb.Length = 0;
                            // The exception only jumps to the catch, which logs the error and
                            // moves on to the next piece.
                            throw new System.IO.InvalidDataException();
                        }
                        else
                        {
                            // The final piece has no separator, so it is taken whole to finish the
                            // last address.
                            sb.Append(items[i]);
                            addressCollection.Add(new MailAddress(sb.ToString()));
                            break;
                        }
                    }

                    // Strip off any separator to complete an address.
                    sb.Append(items[i].Substring(0, separatorIndex));
                    string address = sb.ToString();

                    sb.Length = 0;

                    // Save the current string if there is any additional, before the address is
                    // checked, so a bad address is not carried into the next one.
                    sb.Append(items[i].Substring(separatorIndex + 1));
                    addressCollection.Add(new MailAddress(address));
                }
                catch (Exception)
                {
                    // Logs the whole input string, not the piece that failed, once for each bad
                    // piece.
                    LogSmtpError(String.Format("Error parsing SMTP To address: {0}", addresses));
                }
            }
        }

        private static void LogSmtpError(string message)
        {
            Log.ErrorFormat(message);
        }
    }
}
