using System;
using System.Collections.Generic;

namespace Melretro.Newsfeed.Shared.DataModel
{
    /// <summary>A new comment as a client sends it.</summary>
    [Serializable]
    public class Comment
    {
        public int PostId { get; set; }
        public int CommentId { get; set; }
        public DateTime UTCPublished { get; set; }
        public int FromUserId { get; set; }
        public string Text { get; set; }
        /// <summary>Variable document (XML or JSON text).</summary>
        public string Vars { get; set; }
        public Importance Importance { get; set; }
    }

    /// <summary>A new post as a client sends it.</summary>
    [Serializable]
    public class Post : Comment
    {
        public int ToUserId { get; set; }
        public int ApplicationId { get; set; }
        public string CorrelationId { get; set; }
        public bool IsPrivate { get; set; }
    }

    /// <summary>A comment or update on a story, as the service returns it.</summary>
    [Serializable]
    public class StoryComment
    {
        private readonly List<int> likes = new List<int>();

        public int CommentId { get; set; }
        public int PostId { get; set; }
        public DateTime UTCPublished { get; set; }
        public int FromUserId { get; set; }
        public string FromUserName { get; set; }
        public Importance Importance { get; set; }
        public ActivityType Activity { get; set; }
        public string Text { get; set; }
        public string Vars { get; set; }
        public int FromImageId { get; set; }
        public DirectoryObjectType FromObjectType { get; set; }

        /// <summary>
        /// Id of the comment shown before this one in its story (the story's own comment id for the
        /// first); set by Story.FixupComments.
        /// </summary>
        public int PreviousCommentId { get; set; }

        /// <summary>Ids of the users who like this; never null.</summary>
        public int[] Likes
        {
            get { return likes.ToArray(); }
        }

        public void AddLike(int userId)
        {
            likes.Add(userId);
        }

        /// <summary>Orders comments oldest first (by publication time, then by id).</summary>
        public static int AscendingStoryCommentComparison(StoryComment x, StoryComment y)
        {
            int result = x.UTCPublished.CompareTo(y.UTCPublished);
            return result != 0 ? result : x.CommentId.CompareTo(y.CommentId);
        }
    }

    /// <summary>A post with its root comment data, its comments and followers.</summary>
    [Serializable]
    public class Story : StoryComment
    {
        private readonly List<StoryComment> comments = new List<StoryComment>();
        private readonly List<int> followers = new List<int>();

        public int ToUserId { get; set; }
        public string ToUserName { get; set; }
        /// <summary>The posting application (0 when none).</summary>
        public int ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public bool IsPrivate { get; set; }
        public int NumberComments { get; set; }
        public int NumberUpdates { get; set; }
        public bool IsBookmarked { get; set; }
        public DateTime? UTCLastActivity { get; set; }
        public DateTime? UTCLastComment { get; set; }
        public DateTime? UTCLastUpdate { get; set; }

        public List<StoryComment> Comments
        {
            get { return comments; }
        }

        /// <summary>Ids of the users following the post.</summary>
        public int[] Followers
        {
            get { return followers.ToArray(); }
        }

        public void AddComment(StoryComment comment)
        {
            comments.Add(comment);
        }

        public void AddFollower(int userId)
        {
            followers.Add(userId);
        }

        public void SortComments(Comparison<StoryComment> comparison)
        {
            comments.Sort(comparison);
        }

        /// <summary>Links each comment to the one before it, the first to the story itself.</summary>
        public void FixupComments()
        {
            int previous = CommentId;
            foreach (StoryComment comment in comments)
            {
                comment.PreviousCommentId = previous;
                previous = comment.CommentId;
            }
        }
    }
}
