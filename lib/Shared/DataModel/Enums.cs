using System;
using System.ComponentModel;

namespace Melretro.Newsfeed.Shared.DataModel
{
    // The numbers below are stored in the database; SQL names them in comments. Do not renumber.

    /// <summary>Kind of a directory object. Values stay below 100: image ids below 100 stand for a type's built-in image.</summary>
    public enum DirectoryObjectType : byte
    {
        Application = 1,
        Asset = 2,
        User = 3
    }

    /// <summary>Directory object types a directory query can be restricted to (never applications).</summary>
    public enum DirectoryType
    {
        Asset = 2,
        User = 3
    }

    public enum ImageType : byte
    {
        Bitmap = 1,
        Gif = 2,
        Jpeg = 3,
        Png = 4,
        PNG = Png
    }

    /// <summary>Severity of a post; a larger value is more severe. The names are shown to users.</summary>
    public enum Importance : byte
    {
        OK = 0,
        Informational = 1,
        Warning = 2,
        Critical = 3
    }

    public enum ActivityType : byte
    {
        Story = 1,
        Comment = 2,
        Update = 3
    }

    [Flags]
    public enum ActivityFilter
    {
        None = 0
    }

    public enum FollowFilter
    {
        NoFilter = 0,
        Everything = 0,
        Followed = 1,
        NotFollowed = 2
    }

    public enum FavoriteFilter
    {
        Everything = 0,
        Favorited = 1,
        NotFavorited = 2
    }

    [Flags]
    public enum WallFilter
    {
        None = 0
    }

    /// <summary>Reverse chronological (newest first) or chronological order.</summary>
    public enum StoryOrder
    {
        Descending = 0,
        Ascending = 1
    }

    /// <summary>Same members and values as StoryOrder (the service casts one to the other).</summary>
    public enum MostRecentFilter
    {
        Descending = 0,
        Ascending = 1
    }

    public enum NewsFeedType
    {
        NewsFeed = 0,
        News = NewsFeed,
        Wall = 1
    }

    public enum PostSearchFilter
    {
        AllPosts = 0
    }

    public enum FollowSearchFilter
    {
        Everyone = 0
    }

    [Flags]
    public enum Permission
    {
        None = 0
    }

    public enum EmailFormat
    {
        Html = 0,
        Text = 1
    }

    /// <summary>
    /// Notification status codes written by the service. They share the status column with the
    /// SMTP provider's codes (2, 3, -1 and SmtpStatusCode values such as 250), so they avoid those.
    /// </summary>
    public enum NotificationStatus
    {
        IgnoredPrefs = 100,
        Error = 101,
        NotImplemented = 102
    }

    /// <summary>Activity a notification reports; the description is the user's setting name.</summary>
    public enum NotificationActivity : byte
    {
        [Description("Someone accepts my invitation")]
        YouAcceptedInvitation = 1,
        [Description("Someone follows me")]
        FollowsYou = 2,
        [Description("Someone follows an asset I own")]
        FollowsAssetYouOwn = 3,
        [Description("Someone posts on my wall")]
        PostOnYourWall = 4,
        [Description("Someone comments on my wall")]
        CommentOnYourWall = 5,
        [Description("Someone posts on the wall of an asset I own")]
        PostOnWallYouOwn = 6,
        [Description("Someone comments on the wall of an asset I own")]
        CommentOnWallYouOwn = 7,
        [Description("Someone comments on my post")]
        CommentOnYourPost = 8,
        [Description("Someone comments after me")]
        CommentAfterYou = 9,
        [Description("Someone comments on a post I like")]
        CommentOnLikedPost = 10,
        [Description("Someone comments on a post I bookmarked")]
        CommentOnBookmarkedPost = 11,
        [Description("Someone likes my post or comment")]
        LikesComment = 12,
        [Description("Someone mentions me")]
        MentionedInPost = 13,
        [Description("Someone mentions an asset I own")]
        MentionedOwnedAsset = 14,
        [Description("Someone comments on a post that mentions me")]
        CommentOnMentionedStory = 15,
        [Description("An asset I own posts a status update")]
        AppUpdateStatus = 16,
        [Description("An application updates a post I bookmarked")]
        AppUpdateBookmarkedStory = 17,
        [Description("A user I follow changes their profile")]
        ChangeFollowedUser = 18,
        [Description("An asset I follow changes")]
        ChangeFollowedAsset = 19,
        [Description("I become the owner of an asset")]
        ChangeAssetOwner = 20,
        [Description("I am no longer the owner of an asset")]
        ChangeAssetNotOwner = 21,
        Profile = 22,
        ProfileChange = 23,
        Admin = 24,
        SystemAlert = 25,
        SendInvitation = 26
    }
}
