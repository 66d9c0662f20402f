/*
 * Notification describes one activity reported to one recipient: its source, its target, and an
 * optional wall, post and comment. NotificationConfig holds a user's per-activity switches and the
 * ids of ignored assets. NotificationGroup collects a day's notifications in the order they are
 * added. NotificationSummaryGroup takes such a group and builds its own newest-first list. It
 * copies the list, so later additions to the group do not reach the summary, but both lists share
 * the same Notification objects.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Newsfeed.Shared.DataModel
{
    [Serializable]
    public class Notification
    {
        public int Id { get; set; }
        public DateTime ActivityTime { get; set; }
        public NotificationActivity Activity { get; set; }
        public int SourceId { get; set; }
        public DirectoryObjectType SourceType { get; set; }
        public string SourceName { get; set; }
        public string SourceEmail { get; set; }
        public int TargetId { get; set; }
        public DirectoryObjectType TargetType { get; set; }
        public string TargetName { get; set; }
        public int RecipientId { get; set; }
        public string RecipientName { get; set; }
        public string RecipientEmail { get; set; }
        /// <summary>
        /// WallId, WallType, PostId and CommentId are nullable, so readers must check HasValue
        /// before using them.
        /// </summary>
        public int? WallId { get; set; }
        public DirectoryObjectType? WallType { get; set; }
        public string WallName { get; set; }
        public int? PostId { get; set; }
        public int? CommentId { get; set; }
        /// <summary>Activity data; for profile changes one change per line.</summary>
        public string Data { get; set; }
    }

    /// <summary>A user's notification settings.</summary>
    [Serializable]
    public class NotificationConfig
    {
        /// <summary>
        /// Created once and exposed only through a getter, so IgnoredAssets is never null and
        /// callers change it in place.
        /// </summary>
        private readonly List<int> ignoredAssets = new List<int>();

        public int UserId { get; set; }
        public bool Enabled { get; set; }
        public EmailFormat Format { get; set; }
        public bool AcceptInvite { get; set; }
        public bool FollowUser { get; set; }
        public bool FollowOwnedAsset { get; set; }
        public bool PostWall { get; set; }
        public bool CommentWall { get; set; }
        public bool OwnedAssetPost { get; set; }
        public bool OwnedAssetComment { get; set; }
        public bool CommentOnYourPost { get; set; }
        public bool CommentAfter { get; set; }
        public bool CommentOnLikedStory { get; set; }
        public bool CommentOnBookmarkStory { get; set; }
        public bool Likes { get; set; }
        public bool Mentions { get; set; }
        public bool MentionsOwnedAsset { get; set; }
        public bool CommentsAfterMentions { get; set; }
        public bool OwnedAppUpdate { get; set; }
        public bool BookmarkedStoryAppUpdate { get; set; }
        public bool FollowingUserUpdates { get; set; }
        public bool FollowingAssetUpdates { get; set; }
        public bool PulseProductNews { get; set; }

        /// <summary>Ids of the assets/applications whose notifications the user ignores.</summary>
        public List<int> IgnoredAssets
        {
            get { return ignoredAssets; }
        }
    }

    /// <summary>The notifications of one day, as they are collected.</summary>
    public class NotificationGroup
    {
        private readonly List<Notification> notifications = new List<Notification>();

        public NotificationGroup(DateTime date)
        {
            Date = date;
        }

        public DateTime Date { get; private set; }

        public List<Notification> Notifications
        {
            get { return notifications; }
        }

        /// <summary>
        /// Appends without checking for duplicates or whether the notification's ActivityTime falls
        /// on Date.
        /// </summary>
        public void AddNotification(Notification notification)
        {
            notifications.Add(notification);
        }
    }

    /// <summary>The notifications of one day, newest first.</summary>
    [Serializable]
    public class NotificationSummaryGroup
    {
        public NotificationSummaryGroup(NotificationGroup group)
        {
            Date = group.Date;
            // Sorting this copy leaves the group's own list in the order items were added.
            Notifications = new List<Notification>(group.Notifications);
            Notifications.Sort((x, y) =>
            {
                // Comparing y to x gives newest first, and equal times fall back to the larger Id
                // first. For example, ids 5 and 7 both at 10:00 sort as 7 then 5, and one at 11:00
                // comes before both.
                int result = y.ActivityTime.CompareTo(x.ActivityTime);
                return result != 0 ? result : y.Id.CompareTo(x.Id);
            });
        }

        public DateTime Date { get; private set; }
        /// <summary>
        /// The private setter only stops replacing the list; callers can still add to or reorder
        /// it, which would undo the newest-first order.
        /// </summary>
        public List<Notification> Notifications { get; private set; }
    }
}
