/*
 * Turns stored notification records into HTML emails and hands them to the SMTP sender, driven by
 * a self-renewing chain of delegates on a work queue. Start seeds the queue with
 * CheckForNotifications, which first flushes status updates gathered by EnqueueNotificationUpdate,
 * then fetches notifications past the highest id seen and queues ProcessNotifications for them, or
 * queues Wait, which sleeps a minute before queuing the next check. ProcessNotifications sends
 * each wanted item through FormatNotification to one formatter per activity; each formatter fills
 * a resource template, links images by content id and enqueues the message, while skipped, failed
 * or unknown items only get a status. A single lock object guards the pending-status list, the id
 * high-water mark, the web base address and the lazily built per-user config cache.
 */
namespace Melretro.Newsfeed.Service.Business
{
    using Melretro.Newsfeed.Core;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Melretro.Newsfeed.Shared.DataModel;
    using Wintellect.PowerCollections.Pulse;
    using System.Net.Mail;
    using System.IO;
    using System.Threading;
    using Melretro.Newsfeed.Service.RemotingService;

    /// <summary>
    /// Singleton work queue: the constructor is private and the static constructor creates the one
    /// instance. At any moment one link of the polling chain (check, process or wait) sits in the
    /// queue, and each link queues the next before it returns.
    /// </summary>
    internal class NotificationManager : DelegateWorkQueue
    {
        #region Static (Singleton) members

        private static readonly TracerX.Logger Log = TracerX.Logger.GetLogger("NotificationManager");
        /// <summary>
        /// Assigned first in the static constructor, before the header image is loaded and before
        /// the configuration change event is subscribed, so the event handler always finds it set.
        /// </summary>
        public static readonly NotificationManager Instance;
        /// <summary>
        /// Has a leading space, and subjects are built with "{0} {1}", so there are two spaces
        /// before the bracket. For example: "Ann is now following you  (Melretro Newsfeed)".
        /// </summary>
        private const string _const_InPulse = " (Melretro Newsfeed)";
        /// <summary>
        /// Heading passed to RenderStory when the email shows the thread as context, rather than a
        /// single post written by the source.
        /// </summary>
        private const string _const_StoryHeading = "The story so far:";
        /// <summary>
        /// Composite format string; callers fill {0} with the HTML-encoded source name, so "Ann"
        /// gives the heading "Ann says:".
        /// </summary>
        private const string _const_PostHeading = "{0} says:";
        /// <summary>
        /// Heading used only by NotifyLikesComment, where the story shown contains the recipient's
        /// own liked post or comment.
        /// </summary>
        private const string _const_YourPostHeading = "You said:";
        /// <summary>
        /// One shared object returned by GetUserConfig for every user without a cached entry, so a
        /// change made to it shows for all such users at once.
        /// </summary>
        private readonly Melretro.Newsfeed.Shared.DataModel.NotificationConfig _defaultConfig;
        /// <summary>
        /// Null until ConfigCache is first read; it is then filled once from
        /// GetUserNotificationConfig and keyed by UserId.
        /// </summary>
        private Dictionary<int, Melretro.Newsfeed.Shared.DataModel.NotificationConfig> _configCache;
        private readonly SmtpNotificationProvider _smtpProvider;
        /// <summary>
        /// Status updates waiting for the next CheckForNotifications. It is volatile because
        /// UpdateNotifications replaces the whole list instead of clearing it; every add and every
        /// swap happens under _sync.
        /// </summary>
        private volatile List<Pair<Notification, int>> _notificationUpdates;
        /// <summary>
        /// Highest notification id handed to ProcessNotifications so far; it starts at 0, only
        /// grows, and is the argument of the next GetOutstandingNotifications call.
        /// </summary>
        private int _lastNotificationId;

        /// <summary>
        /// Loaded once from an embedded resource in the static constructor and linked into every
        /// email built through the AttachImages overloads with the header flag set.
        /// </summary>
        private static readonly ImageData emailHeaderImage;

        /// <summary>
        /// Guards _notificationUpdates, _lastNotificationId, _configCache and the static web base
        /// fields. Monitor locks are reentrant, which CheckForNotifications relies on when it calls
        /// UpdateNotifications while already holding this lock.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Becomes true only after a successful repository read, so a failed read is tried again on
        /// the next get.
        /// </summary>
        private static bool _webUrlBaseSet = false;
        private static string _webUrlBase;
        /// <summary>
        /// Base address handed with the post id to GetStoryFooter in the story formatters. The
        /// getter reads it from PulseConfigurationService on first use; if that throws, it logs,
        /// returns the current field (null if nothing was ever stored) and tries again next time.
        /// The private setter is reached only through the configuration change event.
        /// </summary>
        internal string WebApplicationBase
        {
            get
            {
                lock (_sync)
                {
                    if (_webUrlBaseSet == false)
                    {
                        try
                        {
                            // Runs under _sync, so concurrent first readers wait for one
                            // repository call rather than each making their own.
                            _webUrlBase = new PulseConfigurationService().GetRegisteredPulseWebApplication();
                            _webUrlBaseSet = true;
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Exception getting WebApplicationBase from repository: ", ex);
                        }
                    }
                    return _webUrlBase;
                }
            }
            private set
            {
                lock (_sync)
                {
                    _webUrlBase = value;
                }
            }
        }

        /// <summary>
        /// Order matters: Instance must exist before subscribing to PulseWebApplicationChanged,
        /// because OnPulseWebApplicationChanged writes through it, and the header image must be
        /// loaded before any email is attached.
        /// </summary>
        static NotificationManager()
        {
            Instance = new NotificationManager(new SingleWorkerStrategy(false, false));
            emailHeaderImage = new ImageData();
            // The image bytes are read once here and reused for every message; the resource name
            // must match the embedded resource or the header bytes come back as whatever
            // GetBinaryResource yields for a missing name.
            emailHeaderImage.Data = HtmlMessageFormatter.GetBinaryResource("Melretro.Newsfeed.Service.Resources.pulseheader.png");
            emailHeaderImage.ImageType = ImageType.PNG;

            // The subscription is static and never removed, so address changes keep flowing into
            // the singleton for the life of the process.
            Melretro.Newsfeed.Service.RemotingService.PulseConfigurationService.PulseWebApplicationChanged += new PulseConfigurationService.PulseWebApplicationUriChangedHandler(OnPulseWebApplicationChanged);
        }

        /// <summary>
        /// Stores the address reported by the configuration service into the singleton's field,
        /// under the same lock the getter uses.
        /// </summary>
        private static void OnPulseWebApplicationChanged(string newValue)
        {
            NotificationManager.Instance.WebApplicationBase = newValue;
        }

        #endregion

        /// <summary>
        /// Private so the instance built in the static constructor is the only one. _configCache is
        /// left null here and built on the first read of ConfigCache.
        /// </summary>
        private NotificationManager(IWorkQueueThreadAllocationStrategy strategy)
            : base(strategy)
        {
            _defaultConfig = new Melretro.Newsfeed.Shared.DataModel.NotificationConfig();
            this._smtpProvider = SmtpNotificationProvider.Instance;
            _notificationUpdates = new List<Pair<Notification, int>>();
        }

        /// <summary>
        /// Starts the SMTP sender before the queue worker so messages enqueued by the first
        /// formatted notifications have a running consumer.
        /// </summary>
        public override void Start()
        {
            this._smtpProvider.Start();
            // Seeding only an empty queue keeps a restart from adding a second
            // CheckForNotifications chain alongside one already queued, which would double the
            // polling.
            if (IsEmpty())
                Enqueue(CheckForNotifications);

            base.Start();
        }

        /// <summary>
        /// One polling step. It first writes pending status updates, then asks for notifications
        /// after _lastNotificationId; a non-empty batch queues ProcessNotifications, anything else
        /// queues Wait. Both catches log and continue, so neither a failed status write nor a
        /// failed fetch ends the chain.
        /// </summary>
        void CheckForNotifications()
        {
            using (Log.DebugCall())
            {
                try
                {
                    // The outer lock is held while UpdateNotifications runs and re-enters it, so
                    // status writes and new EnqueueNotificationUpdate calls cannot interleave.
                    lock (_sync)
                    {
                        if (_notificationUpdates.Count > 0)
                            UpdateNotifications();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Exception updating notification status: ", ex);
                }

                try
                {
                    // Each pair's First says whether to send and Second carries the notification;
                    // its only writer of _lastNotificationId is ProcessNotifications on this
                    // queue, so reading it here sees the value left by the previous batch.
                    List<Pair<bool, Notification>> notifications = ProcessReadOnly.GetOutstandingNotifications(_lastNotificationId);
                    if (notifications.Count > 0)
                    {
                        // The fetched list is captured in the closure. Returning here skips Wait,
                        // so after a full batch the next check comes at once instead of a minute
                        // later.
                        Enqueue(() => ProcessNotifications(notifications));
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Exception getting outstanding notifications (" + _lastNotificationId + "): ", ex);
                }

                // Reached when nothing was outstanding or the fetch threw; either way the loop
                // pauses instead of ending.
                Enqueue(Wait);
            }
        }

        /// <summary>
        /// Handles one fetched batch in order, then queues the next check. Each item is isolated by
        /// its own try, so one bad notification does not stop the rest of the batch.
        /// </summary>
        private void ProcessNotifications(IEnumerable<Pair<bool, Notification>> notifications)
        {
            using (Log.VerboseCall())
            {
                foreach (Pair<bool, Notification> item in notifications)
                {
                    try
                    {
                        lock (_sync)
                        {
                            // The mark moves before formatting, so an item that later fails still
                            // counts as seen. Math.Max keeps it from moving back: ids 7, 5, 9 in
                            // that order leave it at 7, 7, then 9.
                            _lastNotificationId = Math.Max(_lastNotificationId, item.Second.Id);
                        }

                        // When First is false the item is recorded as IgnoredPrefs and no email is
                        // built.
                        if (!item.First)
                        {
                            EnqueueNotificationUpdate(item.Second, (int)NotificationStatus.IgnoredPrefs);
                        }
                        else
                        {
                            // The inner catch records Error for any formatting failure, such as a
                            // null PostId, an unusable recipient address or a template that does
                            // not match its arguments; the outer catch only logs and moves on.
                            try
                            {
                                FormatNotification(item.Second);
                            }
                            catch (Exception ex)
                            {
                                Log.ErrorFormat("Error formatting notification {0} {1}", item.Second.Id, ex);
                                EnqueueNotificationUpdate(item.Second, (int)NotificationStatus.Error);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Error processing notification {0} {1}", item.Second.Id, ex);
                    }
                }

                // Queued after the whole batch, so status updates enqueued above are written at
                // the start of the next check.
                Enqueue(CheckForNotifications);
            }
        }


        /// <summary>
        /// Idle step of the polling chain, used when a check found nothing or failed.
        /// </summary>
        private void Wait()
        {
            try
            {
                // Blocks the queue's worker thread for 60000 ms, one minute, between empty polls.
                Thread.Sleep(60000);
                // Not reached if Sleep throws, so an interrupted wait ends the polling chain until
                // Start seeds it again.
                Enqueue(CheckForNotifications);
            }
            catch (Exception)
            {
                // Don't care (probably was stopping for a service shutdown)
            }
        }


        /// <summary>
        /// Writes all pending status updates in one call to Process.UpdateNotificationStatus.
        /// </summary>
        private void UpdateNotifications()
        {
            using (Log.VerboseCall())
            {
                List<Pair<Notification, int>> updates;
                lock (_sync)
                {
                    // Swapping in a new list, rather than clearing the old one, hands the old list
                    // to the writer intact while new adds go to the fresh list.
                    updates = _notificationUpdates;
                    _notificationUpdates = new List<Pair<Notification, int>>();
                }

                // Runs while CheckForNotifications still holds _sync, so EnqueueNotificationUpdate
                // callers wait until the write returns; if it throws, the exception reaches
                // CheckForNotifications, which logs it.
                Process.UpdateNotificationStatus(updates);
            }
        }


        /// <summary>
        /// Routes a notification to the formatter for its Activity. Each formatter either enqueues
        /// one email or returns early after a warning; an activity with no case here,
        /// SendInvitation among them, gets NotImplemented status and no email.
        /// </summary>
        internal void FormatNotification(Notification notification)
        {
            switch (notification.Activity)
            {
                case NotificationActivity.YouAcceptedInvitation:
                    NotifyAcceptInvitation(notification);
                    break;
                case NotificationActivity.FollowsYou:
                    NotifyFollowsYou(notification);
                    break;
                case NotificationActivity.FollowsAssetYouOwn:
                    NotifyFollowsAssetYouOwn(notification);
                    break;
                case NotificationActivity.PostOnYourWall:
                    NotifyPostOnYourWall(notification);
                    break;
                case NotificationActivity.CommentOnYourWall:
                    NotifyCommentOnYourWall(notification);
                    break;
                case NotificationActivity.PostOnWallYouOwn:
                    NotifyPostOnWallYouOwn(notification);
                    break;
                case NotificationActivity.CommentOnWallYouOwn:
                    NotifyCommentOnWallYouOwn(notification);
                    break;
                case NotificationActivity.CommentOnYourPost:
                    NotifyCommentOnYourPost(notification);
                    break;
                case NotificationActivity.CommentAfterYou:
                    NotifyCommentAfterYou(notification);
                    break;
                case NotificationActivity.CommentOnLikedPost:
                    NotifyCommentOnLikedPost(notification);
                    break;
                case NotificationActivity.CommentOnBookmarkedPost:
                    NotifyCommentOnBookmarkedPost(notification);
                    break;
                case NotificationActivity.LikesComment:
                    NotifyLikesComment(notification);
                    break;
                case NotificationActivity.MentionedInPost:
                    NotifyMentionedInPost(notification);
                    break;
                case NotificationActivity.MentionedOwnedAsset:
                    NotifyMentionedOwnedAsset(notification);
                    break;
                case NotificationActivity.CommentOnMentionedStory:
                    NotifyCommentMentionedStory(notification);
                    break;
                case NotificationActivity.AppUpdateStatus:
                    NotifyAppUpdateStatus(notification);
                    break;
                case NotificationActivity.AppUpdateBookmarkedStory:
                    NotifyAppUpdateBookmarkedStory(notification);
                    break;
                case NotificationActivity.ChangeFollowedUser:
                    NotifyChangeFollowedUser(notification);
                    break;
                case NotificationActivity.ChangeFollowedAsset:
                    NotifyChangeFollowedAsset(notification);
                    break;
                case NotificationActivity.ChangeAssetOwner:
                    NotifyChangeAssetOwner(notification);
                    break;
                case NotificationActivity.ChangeAssetNotOwner:
                    NotifyChangeAssetNotOwner(notification);
                    break;
                default:
                    EnqueueNotificationUpdate(notification, (int)NotificationStatus.NotImplemented);
                    break;
            }
        }

        #region Specific notification formatters

        /// <summary>
        /// Plain notice with no story and no images; the template's profile slot gets just the
        /// HTML-encoded source name.
        /// </summary>
        private void NotifyAcceptInvitation(Notification notification)
        {
            using (Log.VerboseCall())
            {
                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));

                string title = string.Format("{0} has accepted your invitation to join the Melretro Newsfeed",
                    notification.SourceName);
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.InvitationAcceptNotification.html");
                // The body text is the encoded title plus a period, while the subject is the bare
                // title, without the _const_InPulse suffix the other formatters add.
                string text = Encode(title) + ".";
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string profile = Encode(notification.SourceName);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = title;

                // Templates are composite format strings filled as {0} text, {1} footer, {2}
                // profile or story, {3} style, so any literal brace in a template must be doubled
                // or Format throws.
                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, profile, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }


        /// <summary>
        /// Follower notice using the profile template; RenderProfile gets the source's name and
        /// email, and the source's picture is linked into the body.
        /// </summary>
        private void NotifyFollowsYou(Notification notification)
        {
            using (Log.VerboseCall())
            {
                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));

                string title = string.Format("{0} is now following you", notification.SourceName);
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.ProfileChangeEmailTemplate.html");
                string text = Encode(title) + ".";
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string profile = HtmlMessageFormatter.RenderProfile(notification.SourceName, notification.SourceEmail);
                string style = HtmlMessageFormatter.GetStyle(notification);
                // Subject example: source "Ann" gives "Ann is now following you" followed by the
                // _const_InPulse suffix.
                message.Subject = string.Format("{0} {1}", title, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, profile, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                var defaultImage = true;
                // Passing true by ref allows the typed fallback image. The profile picture is linked as
                // "image1", which the template must reference as cid:image1. No header image is
                // attached on this path.
                var image = ProcessReadOnly.GetImage(null, notification.SourceId, ref defaultImage);
                AttachImage(body, image, "image1");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }


        /// <summary>
        /// Same shape as NotifyFollowsYou, but the title names the followed item through
        /// TargetName.
        /// </summary>
        private void NotifyFollowsAssetYouOwn(Notification notification)
        {
            using (Log.VerboseCall())
            {
                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));

                // Here the _const_InPulse suffix is part of the title itself, so the subject
                // equals the title and the encoded body text carries the suffix as well.
                string title = string.Format("{0} is now following your {1} {2}", notification.SourceName,
                    notification.TargetName, _const_InPulse);
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.ProfileChangeEmailTemplate.html");
                string text = Encode(title) + ".";
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string profile = HtmlMessageFormatter.RenderProfile(notification.SourceName, notification.SourceEmail);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = title;

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, profile, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                var defaultImage = true;
                // The image is looked up by SourceId, the follower, not by the followed item.
                var image = ProcessReadOnly.GetImage(null, notification.SourceId, ref defaultImage);
                AttachImage(body, image, "image1");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }


        /// <summary>
        /// Story email for a new post on the recipient's wall. The fourth GetStory argument is 0
        /// here, where the other story formatters pass 3.
        /// </summary>
        private void NotifyPostOnYourWall(Notification notification)
        {
            using (Log.VerboseCall())
            {
                bool moreComments;
                // PostId.Value throws InvalidOperationException when PostId is null;
                // ProcessNotifications catches it and records Error.
                var story = ProcessReadOnly.GetStory(0, notification.PostId.Value, notification.CommentId, 0,
                                                    ActivityFilter.None, out moreComments);
                // A missing story ends the method with only a warning: no email is queued and no
                // status is enqueued for this notification.
                if (story == null)
                {
                    Log.Warn("Unable to locate status update for notification");
                    return;
                }

                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));
                // Filled by RenderStory with the ids of images it references, which AttachImages
                // then links as "objectimage" plus the id.
                var images = new List<int>();

                string title = string.Format("{0} posted on your wall", notification.SourceName);
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.StandardEmailTemplate.html");
                string text = Encode(title) + ".";
                object footer = HtmlMessageFormatter.GetFooter(notification);
                // The heading names the poster, so "Ann" gives "Ann says:" above the rendered
                // story, followed by the story footer built from the web base address and post id.
                string post = HtmlMessageFormatter.RenderStory(notification.RecipientId, story, images, string.Format(_const_PostHeading, Encode(notification.SourceName)))
                              + HtmlMessageFormatter.GetStoryFooter(this.WebApplicationBase, notification.PostId.Value);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("{0} {1}", title, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, post, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                // The one-argument-flag overload also links the header image, so the story
                // template can reference both.
                AttachImages(body, images, "objectimage");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }


        /// <summary>
        /// Same flow as NotifyPostOnYourWall, but the story is shown under the neutral "The story
        /// so far:" heading because the trigger is a comment.
        /// </summary>
        private void NotifyCommentOnYourWall(Notification notification)
        {
            using (Log.VerboseCall())
            {
                bool moreComments;
                var story = ProcessReadOnly.GetStory(0, notification.PostId.Value, notification.CommentId, 3,
                                                    ActivityFilter.None, out moreComments);
                if (story == null)
                {
                    Log.Warn("Unable to locate status update for notification");
                    return;
                }

                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));
                var images = new List<int>();

                string title = string.Format("{0} commented on your wall", notification.SourceName);
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.StandardEmailTemplate.html");
                string text = Encode(title) + ".";
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string post = HtmlMessageFormatter.RenderStory(notification.RecipientId, story, images, _const_StoryHeading)
                              + HtmlMessageFormatter.GetStoryFooter(this.WebApplicationBase, notification.PostId.Value);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("{0} {1}", title, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, post, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                AttachImages(body, images, "objectimage");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }


        /// <summary>
        /// Post on the wall of something the recipient owns; the title names it through TargetName.
        /// </summary>
        private void NotifyPostOnWallYouOwn(Notification notification)
        {
            using (Log.VerboseCall())
            {
                bool moreComments;
                var story = ProcessReadOnly.GetStory(0, notification.PostId.Value, notification.CommentId, 3,
                                                    ActivityFilter.None, out moreComments);
                if (story == null)
                {
                    Log.Warn("Unable to locate status update for notification");
                    return;
                }

                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));
                var images = new List<int>();


                // Example: source "Ann", target "Printer" gives "Ann posted on your Printer's
                // wall".
                string title = string.Format("{0} posted on your {1}'s wall", notification.SourceName, notification.TargetName);
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.StandardEmailTemplate.html");
                string text = Encode(title) + ".";
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string post = HtmlMessageFormatter.RenderStory(notification.RecipientId, story, images, string.Format(_const_PostHeading, Encode(notification.SourceName)))
                              + HtmlMessageFormatter.GetStoryFooter(this.WebApplicationBase, notification.PostId.Value);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("{0} {1}", title, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, post, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                AttachImages(body, images, "objectimage");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }


        /// <summary>
        /// Comment on the wall of something the recipient owns; unlike NotifyPostOnWallYouOwn, the
        /// title takes the name from WallName.
        /// </summary>
        private void NotifyCommentOnWallYouOwn(Notification notification)
        {
            using (Log.VerboseCall())
            {
                bool moreComments;
                var story = ProcessReadOnly.GetStory(0, notification.PostId.Value, notification.CommentId, 3,
                                                    ActivityFilter.None, out moreComments);
                if (story == null)
                {
                    Log.Warn("Unable to locate status update for notification");
                    return;
                }

                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));
                var images = new List<int>();

                string title = string.Format("{0} commented on your {1}'s wall", notification.SourceName,
                    notification.WallName);
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.StandardEmailTemplate.html");
                string text = Encode(title) + ".";
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string post = HtmlMessageFormatter.RenderStory(notification.RecipientId, story, images, _const_StoryHeading)
                              + HtmlMessageFormatter.GetStoryFooter(this.WebApplicationBase, notification.PostId.Value);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("{0} {1}", title, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, post, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                AttachImages(body, images, "objectimage");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }


        /// <summary>
        /// Comment on the recipient's own story; the wording depends on whether the story is a
        /// status on the recipient's own wall.
        /// </summary>
        private void NotifyCommentOnYourPost(Notification notification)
        {
            using (Log.VerboseCall())
            {
                bool moreComments;
                var story = ProcessReadOnly.GetStory(0, notification.PostId.Value, notification.CommentId, 3,
                                                    ActivityFilter.None, out moreComments);
                if (story == null)
                {
                    Log.Warn("Unable to locate status update for notification");
                    return;
                }

                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));
                var images = new List<int>();

                // "status" only when the recipient is both wall owner and story author; recipient
                // 5, wall 5, author 5 gives "Bob commented on your status", any other mix gives
                // "post".
                string title = string.Format("{0} commented on your {1}",
                    notification.SourceName,
                    notification.RecipientId == notification.WallId && notification.RecipientId == story.FromUserId ? "status" : "post");
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.StandardEmailTemplate.html");
                // The wall suffix is added exactly when the title said "post": wall 8 owned by
                // "Carol" gives "Bob commented on your post on Carol's wall.", the status case
                // just ends with a period.
                string text = string.Format("{0}{1}.",
                    Encode(title),
                    notification.RecipientId == notification.WallId && notification.RecipientId == story.FromUserId
                    ? string.Empty
                    : string.Format(" on {0}'s wall", Encode(notification.WallName)));
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string post = HtmlMessageFormatter.RenderStory(notification.RecipientId, story, images, _const_StoryHeading)
                              + HtmlMessageFormatter.GetStoryFooter(this.WebApplicationBase, notification.PostId.Value);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("{0} {1}", title, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, post, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                AttachImages(body, images, "objectimage");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }


        /// <summary>
        /// Someone commented after the recipient on the same story; the title picks among three
        /// phrasings by authorship and wall ownership.
        /// </summary>
        private void NotifyCommentAfterYou(Notification notification)
        {
            using (Log.VerboseCall())
            {
                bool moreComments;
                var story = ProcessReadOnly.GetStory(0, notification.PostId.Value, notification.CommentId, 3,
                                                    ActivityFilter.None, out moreComments);
                if (story == null)
                {
                    Log.Warn("Unable to locate status update for notification");
                    return;
                }

                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));
                var images = new List<int>();

                // Recipient not the author: "a story on your wall" if the wall is theirs, else "a
                // story on Carol's wall"; recipient is the author: "your status". WallName goes in
                // raw here and is encoded along with the whole title below.
                string title = string.Format("{0} also commented on {1}", notification.SourceName,
                    notification.RecipientId != story.FromUserId
                    ? (notification.RecipientId == notification.WallId ? "a story on your wall" : string.Format("a story on {0}'s wall", notification.WallName))
                    : "your status");
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.StandardEmailTemplate.html");
                string text = Encode(title) + ".";
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string post = HtmlMessageFormatter.RenderStory(notification.RecipientId, story, images, _const_StoryHeading)
                              + HtmlMessageFormatter.GetStoryFooter(this.WebApplicationBase, notification.PostId.Value);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("{0} {1}", title, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, post, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                AttachImages(body, images, "objectimage");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }

        /// <summary>
        /// Comment on a story the recipient liked; a fixed title and the thread shown under the
        /// context heading.
        /// </summary>
        private void NotifyCommentOnLikedPost(Notification notification)
        {
            using (Log.VerboseCall())
            {
                bool moreComments;
                var story = ProcessReadOnly.GetStory(0, notification.PostId.Value, notification.CommentId, 3,
                                                    ActivityFilter.None, out moreComments);
                if (story == null)
                {
                    Log.Warn("Unable to locate status update for notification");
                    return;
                }

                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));
                var images = new List<int>();

                string title = string.Format("{0} commented on a story you like", notification.SourceName);
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.StandardEmailTemplate.html");
                string text = Encode(title) + ".";
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string post = HtmlMessageFormatter.RenderStory(notification.RecipientId, story, images, _const_StoryHeading)
                              + HtmlMessageFormatter.GetStoryFooter(this.WebApplicationBase, notification.PostId.Value);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("{0} {1}", title, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, post, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                AttachImages(body, images, "objectimage");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }

        /// <summary>
        /// Comment on a story the recipient bookmarked; the same flow as NotifyCommentOnLikedPost
        /// with different wording.
        /// </summary>
        private void NotifyCommentOnBookmarkedPost(Notification notification)
        {
            using (Log.VerboseCall())
            {
                bool moreComments;
                var story = ProcessReadOnly.GetStory(0, notification.PostId.Value, notification.CommentId, 3,
                                                    ActivityFilter.None, out moreComments);
                if (story == null)
                {
                    Log.Warn("Unable to locate status update for notification");
                    return;
                }

                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));
                var images = new List<int>();

                string title = string.Format("{0} commented on a story you bookmarked", notification.SourceName);
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.StandardEmailTemplate.html");
                string text = Encode(title) + ".";
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string post = HtmlMessageFormatter.RenderStory(notification.RecipientId, story, images, _const_StoryHeading)
                              + HtmlMessageFormatter.GetStoryFooter(this.WebApplicationBase, notification.PostId.Value);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("{0} {1}", title, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, post, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                AttachImages(body, images, "objectimage");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }

        /// <summary>
        /// Like on the recipient's post or comment; CommentId decides which, and the story is shown
        /// under "You said:".
        /// </summary>
        private void NotifyLikesComment(Notification notification)
        {
            using (Log.VerboseCall())
            {
                bool moreComments;
                var story = ProcessReadOnly.GetStory(0, notification.PostId.Value, notification.CommentId, 3,
                                                    ActivityFilter.None, out moreComments);
                if (story == null)
                {
                    Log.Warn("Unable to locate story for notification");
                    return;
                }

                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));
                var images = new List<int>();

                // No CommentId means the post itself was liked: "status" when recipient, wall and
                // author all match, else "post"; any CommentId gives "comment".
                string title = string.Format("{0} liked your {1}", notification.SourceName,
                    notification.CommentId == null ? (notification.RecipientId == notification.WallId && notification.RecipientId == story.FromUserId ? "status" : "post") : "comment");
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.StandardEmailTemplate.html");
                // Recipient not on their own wall: " on Carol's wall". On their own wall, a liked
                // post adds nothing, and a liked comment adds " on your status" or " on your post"
                // by authorship, as in "Bob liked your comment on your status."
                string text = string.Format("{0}{1}.",
                    Encode(title),

                    notification.RecipientId != notification.WallId
                    ? string.Format(" on {0}'s wall", Encode(notification.WallName))
                    : notification.CommentId == null
                    ? string.Empty
                    : string.Format(" on your {0}", notification.RecipientId == story.FromUserId ? "status" : "post")
                    );
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string post = HtmlMessageFormatter.RenderStory(notification.RecipientId, story, images, _const_YourPostHeading)
                              + HtmlMessageFormatter.GetStoryFooter(this.WebApplicationBase, notification.PostId.Value);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("{0} {1}", title, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, post, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                AttachImages(body, images, "objectimage");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }


        /// <summary>
        /// Mention of the recipient; the body wording depends on whether the source posted on their
        /// own wall.
        /// </summary>
        private void NotifyMentionedInPost(Notification notification)
        {
            using (Log.VerboseCall())
            {
                bool moreComments;
                var story = ProcessReadOnly.GetStory(0, notification.PostId.Value, notification.CommentId, 3,
                                                    ActivityFilter.None, out moreComments);
                if (story == null)
                {
                    Log.Warn("Unable to locate status update for notification");
                    return;
                }

                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));
                var images = new List<int>();

                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.StandardEmailTemplate.html");
                // Source 3 on wall 8 "Carol" gives "Ann mentioned you in a post on Carol's wall."
                // When source and wall match, it reads "You were mentioned in Ann's status." or,
                // for a comment, "You were mentioned in a comment on Ann's wall.", using
                // TargetName.
                string text = notification.SourceId != notification.WallId
                    ? string.Format("{0} mentioned you in a {1} on {2}'s wall.", Encode(notification.SourceName), notification.CommentId == null ? "post" : "comment", Encode(notification.WallName))
                    : string.Format("You were mentioned in {0}.", notification.CommentId != null
                                                                        ? String.Format("a comment on {0}'s wall", Encode(notification.TargetName))
                                                                        : string.Format("{0}'s status", Encode(notification.TargetName)));
                object footer = HtmlMessageFormatter.GetFooter(notification);
                // A mention in a post is shown as the source's own words; a mention in a comment
                // is shown as context.
                string post = HtmlMessageFormatter.RenderStory(notification.RecipientId, story, images, notification.CommentId == null ? string.Format(_const_PostHeading, Encode(notification.SourceName)) : _const_StoryHeading)
                              + HtmlMessageFormatter.GetStoryFooter(this.WebApplicationBase, notification.PostId.Value);
                string style = HtmlMessageFormatter.GetStyle(notification);
                // The subject does not vary with post or comment: just the source name, "mentioned
                // you" and the suffix.
                message.Subject = string.Format("{0} mentioned you {1}", notification.SourceName, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, post, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                AttachImages(body, images, "objectimage");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }


        /// <summary>
        /// Mention of something the recipient owns; the title names it through TargetName and the
        /// body adds where it happened.
        /// </summary>
        private void NotifyMentionedOwnedAsset(Notification notification)
        {
            using (Log.VerboseCall())
            {
                bool moreComments;
                var story = ProcessReadOnly.GetStory(0, notification.PostId.Value, notification.CommentId, 3,
                                                    ActivityFilter.None, out moreComments);
                if (story == null)
                {
                    Log.Warn("Unable to locate status update for notification");
                    return;
                }

                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));
                var images = new List<int>();

                string title = string.Format("{0} mentioned your {1}", notification.SourceName, notification.TargetName);
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.StandardEmailTemplate.html");
                // Example: "Ann mentioned your Printer in a comment on Carol's wall.", with both
                // names HTML-encoded.
                string text = String.Format("{0} in a {1} on {2}'s wall.", Encode(title), notification.CommentId == null ? "post" : "comment", Encode(notification.WallName));
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string post = HtmlMessageFormatter.RenderStory(notification.RecipientId, story, images, notification.CommentId == null ? string.Format(_const_PostHeading, Encode(notification.SourceName)) : _const_StoryHeading)
                              + HtmlMessageFormatter.GetStoryFooter(this.WebApplicationBase, notification.PostId.Value);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("{0} {1}", title, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, post, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                AttachImages(body, images, "objectimage");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }

        /// <summary>
        /// Comment on a story in which the recipient was mentioned; fixed wording with the thread
        /// shown as context.
        /// </summary>
        private void NotifyCommentMentionedStory(Notification notification)
        {
            using (Log.VerboseCall())
            {
                bool moreComments;
                var story = ProcessReadOnly.GetStory(0, notification.PostId.Value, notification.CommentId, 3,
                                                    ActivityFilter.None, out moreComments);
                if (story == null)
                {
                    Log.Warn("Unable to locate status update for notification");
                    return;
                }

                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));
                var images = new List<int>();

                string title = string.Format("{0} commented on a story where you were mentioned",
                    notification.SourceName);
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.StandardEmailTemplate.html");
                string text = Encode(title) + ".";
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string post = HtmlMessageFormatter.RenderStory(notification.RecipientId, story, images, _const_StoryHeading)
                              + HtmlMessageFormatter.GetStoryFooter(this.WebApplicationBase, notification.PostId.Value);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("{0} {1}", title, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, post, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                AttachImages(body, images, "objectimage");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }

        /// <summary>
        /// Status change reported by an application. It needs the status post, the application
        /// object and the update itself, and warns and returns if any is missing; the update is
        /// shown as a single rendered comment rather than a full story.
        /// </summary>
        private void NotifyAppUpdateStatus(Notification notification)
        {
            using (Log.VerboseCall())
            {
                Story status = null;
                StoryComment update = null;
                IDirectoryObject app = null;
                bool moreComments;

                // This GetStory overload takes no comment id, unlike the call in the other story
                // formatters.
                status = ProcessReadOnly.GetStory(0, notification.PostId.Value, 0, ActivityFilter.None,
                                                    out moreComments);
                if (status == null)
                {
                    Log.Warn("Unable to locate status post for notification");
                    return;
                }

                // The application comes from the story's ApplicationId, not from the
                // notification's source.
                app = ProcessReadOnly.GetDirectoryObject(status.ApplicationId, true);
                if (app == null)
                {
                    Log.Warn("Unable to locate app for status update notification");
                    return;
                }

                // With no CommentId the status post itself is the update, which compiles because
                // Story is assignable to StoryComment.
                if (notification.CommentId == null)
                    update = status;
                else
                {
                    IList<StoryComment> comments;
                    // Asks for the single comment with that id; an empty result leaves update null
                    // and hits the warning below.
                    comments = ProcessReadOnly.GetStoryComments(notification.CommentId.Value,
                                                                1, ActivityFilter.None, true, out moreComments);
                    if (comments.Count > 0)
                        update = comments[0];
                }
                if (update == null)
                {
                    Log.Warn("Unable to locate status update for notification");
                    return;
                }

                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));
                var images = new List<int>();

                string title = string.Format("{0} updated its status", notification.SourceName);
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.StandardEmailTemplate.html");
                // The "via" part is added only when the notification's target is not the reporting
                // application: "Disk monitor updated its status via Agent." versus just "Disk
                // monitor updated its status."
                string text = notification.TargetId == status.ApplicationId
                                  ? Encode(title) + "."
                                  : string.Format("{0} via {1}.", Encode(title), Encode(app.Alias));
                // Appends the update's Importance by its ToString form after two HTML line breaks.
                text += string.Format("<br/><br/>Its severity is now {0}.", update.Importance.ToString());
                object footer = HtmlMessageFormatter.GetFooter(notification);
                // RenderComment output is wrapped in a table with class "notification" so it sits
                // in the same template slot as a rendered story.
                string post = string.Format("<table class=\"notification\">{0}</table>",
                    HtmlMessageFormatter.RenderComment(notification.RecipientId, update.PostId, update, false, images, string.Empty))
                              + HtmlMessageFormatter.GetStoryFooter(this.WebApplicationBase, notification.PostId.Value);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("{0} {1}", title, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, post, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                AttachImages(body, images, "objectimage");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }

        /// <summary>
        /// Application update to a story the recipient bookmarked; there is no title variable, so
        /// body and subject are worded separately.
        /// </summary>
        private void NotifyAppUpdateBookmarkedStory(Notification notification)
        {
            using (Log.VerboseCall())
            {
                bool moreComments;
                var story = ProcessReadOnly.GetStory(0, notification.PostId.Value, notification.CommentId, 3,
                                                    ActivityFilter.None, out moreComments);
                if (story == null)
                {
                    Log.Warn("Unable to locate status update for notification");
                    return;
                }

                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));
                var images = new List<int>();

                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.StandardEmailTemplate.html");
                string text = string.Format("{0} updated a story you bookmarked.", Encode(notification.SourceName));
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string post = HtmlMessageFormatter.RenderStory(notification.RecipientId, story, images, _const_StoryHeading)
                              + HtmlMessageFormatter.GetStoryFooter(this.WebApplicationBase, notification.PostId.Value);
                string style = HtmlMessageFormatter.GetStyle(notification);
                // The subject says "bookmarked status" while the body says "story you bookmarked".
                message.Subject = string.Format("{0} updated a bookmarked status {1}", notification.SourceName, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, post, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                AttachImages(body, images, "objectimage");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }

        /// <summary>
        /// Profile-change notice for a user the recipient follows; RenderProfileChange combines the
        /// heading with the change details in notification.Data.
        /// </summary>
        private void NotifyChangeFollowedUser(Notification notification)
        {
            using (Log.VerboseCall())
            {
                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));

                string title = string.Format("{0} changed one or more profile settings", notification.SourceName);
                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.ProfileChangeEmailTemplate.html");
                // The heading ends with a colon, as in "Ann changed one or more profile
                // settings:", before the rendered changes.
                string text = HtmlMessageFormatter.RenderProfileChange(string.Format("{0}:", Encode(title)), notification.Data);
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string profile = HtmlMessageFormatter.RenderProfile(notification.SourceName, notification.SourceEmail);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("{0} {1}", title, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, profile, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                var defaultImage = true;
                // The picture shown is the followed user's, looked up by SourceId.
                var image = ProcessReadOnly.GetImage(null, notification.SourceId, ref defaultImage);
                AttachImage(body, image, "image1");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }

        /// <summary>
        /// Profile change on a followed item made by someone else; the profile block and picture
        /// belong to the target, and RenderProfile gets an empty email.
        /// </summary>
        private void NotifyChangeFollowedAsset(Notification notification)
        {
            using (Log.VerboseCall())
            {
                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));

                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.ProfileChangeEmailTemplate.html");
                // {1} appears twice and {0} once, so "Ann changed Printer's profile settings:"
                // uses the encoded target name only in the middle.
                string text = HtmlMessageFormatter.RenderProfileChange(string.Format("{0} changed {1}'s profile settings:", Encode(notification.SourceName), Encode(notification.TargetName)), notification.Data);
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string profile = HtmlMessageFormatter.RenderProfile(notification.TargetName, string.Empty);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("{0}'s profile was changed {1}", notification.TargetName, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, profile, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                var defaultImage = true;
                // Looked up by TargetId, the changed item, unlike NotifyChangeFollowedUser which
                // uses SourceId.
                var image = ProcessReadOnly.GetImage(null, notification.TargetId, ref defaultImage);
                AttachImage(body, image, "image1");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }

        /// <summary>
        /// Told to the new owner of an item; the body opens with the ownership line and then the
        /// change list.
        /// </summary>
        private void NotifyChangeAssetOwner(Notification notification)
        {
            using (Log.VerboseCall())
            {
                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));

                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.ProfileChangeEmailTemplate.html");
                // Format reuses {1}: "You now own Printer.<br/><br/>Ann changed Printer's profile
                // settings:".
                string text = HtmlMessageFormatter.RenderProfileChange(string.Format("You now own {1}.<br/><br/>{0} changed {1}'s profile settings:", Encode(notification.SourceName), Encode(notification.TargetName)), notification.Data);
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string profile = HtmlMessageFormatter.RenderProfile(notification.TargetName, string.Empty);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("You are now the owner of {0} {1}", notification.TargetName, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, profile, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                var defaultImage = true;
                var image = ProcessReadOnly.GetImage(null, notification.TargetId, ref defaultImage);
                AttachImage(body, image, "image1");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }

        /// <summary>
        /// Told to the previous owner; the same layout as NotifyChangeAssetOwner with the ownership
        /// line reversed.
        /// </summary>
        private void NotifyChangeAssetNotOwner(Notification notification)
        {
            using (Log.VerboseCall())
            {
                var message = new MailMessage();
                message.To.Add(GetRecipientAddress(notification));

                string template = HtmlMessageFormatter.GetStringResource(
                    "Melretro.Newsfeed.Service.Resources.ProfileChangeEmailTemplate.html");
                string text = HtmlMessageFormatter.RenderProfileChange(string.Format("You no longer own {1}.<br/><br/>{0} changed {1}'s profile settings:", Encode(notification.SourceName), Encode(notification.TargetName)), notification.Data);
                object footer = HtmlMessageFormatter.GetFooter(notification);
                string profile = HtmlMessageFormatter.RenderProfile(notification.TargetName, string.Empty);
                string style = HtmlMessageFormatter.GetStyle(notification);
                message.Subject = string.Format("{0} has a new owner {1}", notification.TargetName, _const_InPulse);

                var body =
                     AlternateView.CreateAlternateViewFromString(
                         string.Format(template, text, footer, profile, style), Encoding.Unicode, "text/html");
                message.AlternateViews.Add(body);
                var defaultImage = true;
                var image = ProcessReadOnly.GetImage(null, notification.TargetId, ref defaultImage);
                AttachImage(body, image, "image1");

                SmtpNotificationProvider.Instance.Enqueue(notification, message);
            }
        }

        #region Support methods
        /// <summary>
        /// Shorthand that always links the header image as well as the listed images.
        /// </summary>
        internal static void AttachImages(AlternateView view, List<int> images, string cidbase)
        {
            AttachImages(view, images, cidbase, true);
        }
        /// <summary>
        /// Links the header image as content id "pulseheader" when asked, then each listed image as
        /// cidbase followed by its id; an empty list links nothing beyond the header.
        /// </summary>
        internal static void AttachImages(AlternateView view, List<int> images, string cidbase, bool attachHeaderImage)
        {
            if (attachHeaderImage)
                AttachImage(view, emailHeaderImage, "pulseheader");
            foreach (int imageId in images)
            {
                // Example: cidbase "objectimage" and id 42 give "objectimage42", which the
                // rendered HTML must reference as cid:objectimage42.
                string cid = cidbase + imageId.ToString();
                bool defaultImage = true;
                // Passing true by ref allows the default image as a fallback; a null result is
                // skipped by AttachImage.
                ImageData image = ProcessReadOnly.GetImage(null, imageId, ref defaultImage);
                AttachImage(view, image, cid);
            }
        }

        /// <summary>
        /// Links image bytes into the HTML view under the given content id; a null image is skipped
        /// without error.
        /// </summary>
        internal static void AttachImage(AlternateView view, ImageData image, string cid)
        {
            if (image != null)
            {
                string mimetype = HtmlMessageFormatter.GetMimeType(image.ImageType);
                // The stream wraps the image's byte array and is handed to the LinkedResource,
                // which the mail message then owns.
                var resource = new LinkedResource(new MemoryStream(image.Data), mimetype);
                // Base64 keeps the binary image intact in the MIME part.
                resource.TransferEncoding = System.Net.Mime.TransferEncoding.Base64;
                resource.ContentId = cid;
                view.LinkedResources.Add(resource);
            }
        }

        /// <summary>
        /// MailAddress throws for a null, empty or malformed address; in the formatters that aborts
        /// the email and ProcessNotifications records Error.
        /// </summary>
        internal static MailAddress GetRecipientAddress(Notification notification)
        {
            return new MailAddress(notification.RecipientEmail, notification.RecipientName);
        }

        /// <summary>
        /// Every user-supplied name placed in HTML goes through this; subjects are plain text and
        /// use the raw names.
        /// </summary>
        private static string Encode(string value)
        {
            return System.Net.WebUtility.HtmlEncode(value);
        }

        #endregion
        #endregion

        /// <summary>
        /// Queues a status for the next CheckForNotifications to write; it may be called from any
        /// thread because the add is done under _sync.
        /// </summary>
        public void EnqueueNotificationUpdate(Notification notification, int status)
        {
            lock (_sync)
            {
                _notificationUpdates.Add(new Pair<Notification, int>(notification, status));
            }
        }

        /// <summary>
        /// Stops the SMTP sender before the queue, mirroring Start, and passes the same force flag
        /// to both.
        /// </summary>
        public override void Stop(bool force)
        {
            _smtpProvider.Stop(force);
            base.Stop(force);
        }

        #region User Config Cache
        /// <summary>
        /// Lazily built map of per-user notification settings. Monitor.Enter with a ref flag exits
        /// only if the lock was actually taken; the dictionary is created and filled once under the
        /// lock and then returned outside it.
        /// </summary>
        Dictionary<int, NotificationConfig> ConfigCache
        {
            get
            {
                bool exLocked = false;
                try
                {
                    Monitor.Enter(_sync, ref exLocked);
                    // Null only before the first read, so the repository is queried once and later
                    // reads reuse the same dictionary.
                    if (_configCache == null)
                    {
                        _configCache = new Dictionary<int, NotificationConfig>();
                        RefreshConfigCache();
                    }
                }
                finally
                {
                    if (exLocked)
                        Monitor.Exit(_sync);
                }
                return _configCache;
            }
        }
        /// <summary>
        /// Fills _configCache from every record GetUserNotificationConfig returns for a null
        /// argument; it expects the field to have been created by the caller.
        /// </summary>
        private void RefreshConfigCache()
        {
            foreach (NotificationConfig thisConfig in ProcessReadOnly.GetUserNotificationConfig(null))
            {
                // Dictionary.Add throws ArgumentException on a repeated UserId, and the exception
                // leaves through the ConfigCache getter.
                _configCache.Add(thisConfig.UserId, thisConfig);
            }
        }
        /// <summary>
        /// Returns the cached settings for a user, or the shared default object for any id not in
        /// the cache, such as a user added after the cache was built.
        /// </summary>
        public NotificationConfig GetUserConfig(int userId)
        {
            NotificationConfig result = null;
            if (!ConfigCache.TryGetValue(userId, out result))
            {
                result = _defaultConfig;
            }
            return result;
        }

        /// <summary>
        /// Sends one invitation email per address, independent of the polling loop. The inviting
        /// user is fetched once; if that lookup returns null, the first use of user.Alias throws.
        /// </summary>
        internal void EnqueueInvitations(int userId, IEnumerable<string> emailAddresses, string text)
        {
            using (Log.InfoCall())
            {
                var user = ProcessReadOnly.GetDirectoryObject(userId, true);
                foreach (var email in emailAddresses)
                {
                    var message = new MailMessage();
                    // MailAddressCollection.Add throws on a malformed address, which ends the loop
                    // and leaves later addresses unsent while earlier ones stay queued.
                    message.To.Add(email);

                    string template = HtmlMessageFormatter.GetStringResource(
                        "Melretro.Newsfeed.Service.Resources.Invitation.html");
                    message.Subject = string.Format("{0} has invited you to join the Melretro Newsfeed", user.Alias);

                    // A notification object built only so GetFooter has an activity and recipient;
                    // it is not stored and not passed to the SMTP queue.
                    var fakenote = new Notification();
                    fakenote.Activity = NotificationActivity.SendInvitation;
                    fakenote.RecipientEmail = email;

                    object footer = HtmlMessageFormatter.GetFooter(fakenote);
                    string profile = "&nbsp;";
                    string name = Encode(user.Alias);
                    string style = HtmlMessageFormatter.GetStyle(null);
                    string comments = Encode(text) + "<br/><br/>" ?? string.Empty;

                    // The invitation template takes five slots in its own order: {0} profile, {1}
                    // footer, {2} name, {3} style, {4} the sender's note.
                    var body = AlternateView.CreateAlternateViewFromString(
                        string.Format(template, profile, footer, name, style, comments),
                                                                    Encoding.Unicode,
                                                                    "text/html");

                    message.AlternateViews.Add(body);

                    // Passing null instead of a notification means no notification record is tied
                    // to this message.
                    SmtpNotificationProvider.Instance.Enqueue(null, message);
                }
            }
        }
        #endregion
    }
}
