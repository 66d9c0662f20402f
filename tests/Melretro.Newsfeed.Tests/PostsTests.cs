/*
 * Exercises posts, comments, stories and feeds through the running service's remoting API and
 * checks them against the service's own answers. Each test registers its own application and users
 * through NewApp and NewUser, so the walls and news of those users hold only what the test posted.
 * Top news can hold other posts, so that test filters its cursor. PostOn and CommentOn create
 * content, and PostIds and CommentIds reduce results to id arrays for ordered comparison. The feed
 * calls return a page of stories plus an out cursor of post ids and an as-of time. The assertions
 * tie page size, cursor length and comment count to the arguments passed, and AssertRecent checks
 * the as-of time against the clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melretro.Newsfeed.Shared.DataModel;
using Melretro.Newsfeed.Shared.Interface;
using Xunit;

namespace Melretro.Newsfeed.Tests
{
    /// <summary>Posts, comments, stories, feeds and timelines through the running service's newsfeed API.</summary>
    public class PostsTests
    {
        /// <summary>
        /// The markup the service wraps around application aliases and importance names in
        /// generated status text. Expected strings are built from it with string.Format.
        /// </summary>
        const string Emphasis = "<span class=\"emphasize\">{0}</span>";

        static Application NewApp(IPulseRemotingService s)
        {
            string name = Service.Unique("PostsApp");
            // The unique name serves as both Name and Alias and makes the endpoint path distinct.
            return s.RegisterApplication(new Application { Name = name, Alias = name, EndPoint = new Uri("http://127.0.0.1/" + name), ApplicationType = "Test" }, null);
        }

        static User NewUser(IPulseRemotingService s, int appId)
        {
            string name = Service.Unique("pu");
            // The ShortName, also passed as the account, is what status posts address the user by
            // and what a bare @ mention resolves.
            return s.ApplicationAddUser(appId, new User { Name = name + "@example.com", FirstName = "Pat", LastName = name, ShortName = name }, name);
        }

        static Story PostOn(IPulseRemotingService s, int from, int to, string text, bool isPrivate = false)
        {
            // Posts made here are Informational unless a test sets otherwise, so the returned
            // importance can be asserted.
            return s.AddPost(new Post { FromUserId = from, ToUserId = to, Text = text, IsPrivate = isPrivate, Importance = Importance.Informational });
        }

        static StoryComment CommentOn(IPulseRemotingService s, int postId, int from, string text)
        {
            return s.AddComment(new Comment { PostId = postId, FromUserId = from, Text = text });
        }

        static int[] PostIds(IEnumerable<Story> stories)
        {
            return stories.Select(x => x.PostId).ToArray();
        }

        static int[] CommentIds(IEnumerable<StoryComment> comments)
        {
            return comments.Select(x => x.CommentId).ToArray();
        }

        static void AssertRecent(DateTime asof)
        {
            // Passes when asof is within one minute of now, in either direction.
            Assert.InRange((asof - DateTime.UtcNow).TotalMinutes, -1, 1);
        }

        [Fact]
        public void StatusPostsWithOneCorrelationIdMakeOneStoryOnThePublishersWall()
        {
            IPulseRemotingService s = Service.Newsfeed;
            Application app = NewApp(s);
            User a = NewUser(s, app.Id);
            string corr = Service.Unique("corr");

            // Both AddStatusPost overloads are used. The short one takes a single importance. The
            // long one takes a previous and a new importance, a metric name and vars. The
            // correlation id decides whether a call starts a new post or updates one.
            int first = s.AddStatusPost(app.Id, (int)DirectoryObjectType.User, a.ShortName, corr, Importance.Warning, "disk full", null);
            int update = s.AddStatusPost(app.Id, (int)DirectoryObjectType.User, a.ShortName, corr, Importance.Warning, Importance.Critical, "Disk", "disk fuller", "<v />");
            int other = s.AddStatusPost(app.Id, (int)DirectoryObjectType.User, a.ShortName, Service.Unique("corr"), Importance.OK, "fine.", null);
            Assert.Equal(first, update);
            Assert.NotEqual(first, other);

            Story story = s.GetStory(a.Id, first);
            string alias = string.Format(Emphasis, app.Alias);
            // The story text keeps the first report, with an empty metric tag, while the update
            // lives in a comment. The story takes the update's Critical importance, and
            // NumberUpdates counts one update.
            Assert.Equal(alias + " reported @[$Metric:] is still " + string.Format(Emphasis, "Warning") + ".  disk full.", story.Text);
            Assert.Equal(new[] { a.Id, a.Id, app.Id }, new[] { story.FromUserId, story.ToUserId, story.ApplicationId });
            Assert.Equal(Importance.Critical, story.Importance);
            Assert.Equal(1, story.NumberUpdates);
            StoryComment comment = Assert.Single(story.Comments);
            Assert.Equal(ActivityType.Update, comment.Activity);
            Assert.Equal("<v />", comment.Vars);
            Assert.Equal(alias + " raised @[$Metric:Disk] from " + string.Format(Emphasis, "Warning") + " to " + string.Format(Emphasis, "Critical") + ".  disk fuller.", comment.Text);

            // The application's wall holds its status posts, the latest activity first.
            int[] cursor;
            DateTime asof;
            List<Story> wall = s.GetWall(a.Id, app.Id, 1, 5, 0, StoryOrder.Descending, WallFilter.None, out cursor, out asof);
            // With 1 and 5, the call lists up to five post ids in the cursor (here both status
            // posts) but returns only the first story. other was posted later, so it leads in
            // descending order.
            Assert.Equal(new[] { other, first }, cursor);
            Assert.Equal(new[] { other }, PostIds(wall));
        }

        [Fact]
        public void PostsAndCommentsAreStoredDeletedAndLeftOutInDemoMode()
        {
            IPulseRemotingService s = Service.Newsfeed;
            Application app = NewApp(s);
            User a = NewUser(s, app.Id);
            User b = NewUser(s, app.Id);

            Story post = PostOn(s, a.Id, b.Id, "hello b");
            Assert.Equal(new object[] { a.Id, b.Id, b.Alias, "hello b", Importance.Informational, 0 },
                new object[] { post.FromUserId, post.ToUserId, post.ToUserName, post.Text, post.Importance, post.NumberComments });
            // The author and the wall owner both follow a new post.
            Assert.Equal(new[] { a.Id, b.Id }, post.Followers.OrderBy(x => x));
            // With true as the second argument, the service returns the story but does not keep
            // it, so GetStory finds nothing. The same holds for the demo comment below, which is
            // missing from the story's comments.
            Story demoPost = s.AddPost(new Post { FromUserId = a.Id, ToUserId = b.Id, Text = "demo post" }, true);
            Assert.Equal("demo post", demoPost.Text);
            Assert.Null(s.GetStory(a.Id, demoPost.PostId));

            StoryComment first = CommentOn(s, post.PostId, b.Id, "first");
            StoryComment demo = s.AddComment(new Comment { PostId = post.PostId, FromUserId = b.Id, Text = "demo" }, true);
            StoryComment second = s.AddComment(new Comment { PostId = post.PostId, FromUserId = a.Id, Text = "second" }, false);
            Assert.Equal(new object[] { post.PostId, b.Id, b.Alias, ActivityType.Comment, "first" },
                new object[] { first.PostId, first.FromUserId, first.FromUserName, first.Activity, first.Text });
            Assert.Equal("demo", demo.Text);
            Story story = s.GetStory(b.Id, post.PostId);
            // Comments come oldest first, and NumberComments counts only the stored ones.
            Assert.Equal(new[] { first.CommentId, second.CommentId }, CommentIds(story.Comments));
            Assert.Equal(2, story.NumberComments);

            s.DeleteComment(first.CommentId);
            story = s.GetStory(b.Id, post.PostId);
            Assert.Equal(new[] { second.CommentId }, CommentIds(story.Comments));
            Assert.Equal(1, story.NumberComments);
            // The root comment's id deletes the whole post.
            s.DeleteComment(post.CommentId);
            // Deleting the root comment removes the story for the wall owner as well.
            Assert.Null(s.GetStory(b.Id, post.PostId));
        }

        [Fact]
        public void MentionsOfEveryFormAreResolvedAndStored()
        {
            IPulseRemotingService s = Service.Newsfeed;
            Application app = NewApp(s);
            User a = NewUser(s, app.Id);
            User b = NewUser(s, app.Id);
            User c = NewUser(s, app.Id);

            // The mention forms, in order: an unknown name, a user by email, an application by
            // name, a bare @ShortName, and an explicit id with an alias.
            string text = string.Format("@[*:nobody-{0}] hi @[*:{1}] and @[*:{2}] cc @{3}, see @[{4}:{5}]", a.ShortName, b.Name, app.Name, c.ShortName, b.Id, b.Alias);
            Story post = PostOn(s, a.Id, a.Id, text, true);
            // An unresolved mention becomes its plain text without the @. Resolved ones become
            // @[id:text], keeping an email or application name as written, while a bare @ShortName
            // is shown with the user's Alias.
            string stored = string.Format("nobody-{0} hi @[{1}:{2}] and @[{3}:{4}] cc @[{5}:{6}], see @[{1}:{7}]", a.ShortName, b.Id, b.Name, app.Id, app.Name, c.Id, c.Alias, b.Alias);
            Assert.Equal(stored, post.Text);

            // The mentioned users may see the private post and find it in their news; others may not.
            Story secret = PostOn(s, a.Id, a.Id, "secret", true);
            Assert.Null(s.GetStory(b.Id, secret.PostId));
            Assert.Equal(stored, s.GetStory(b.Id, post.PostId).Text);
            int[] cursor;
            DateTime asof;
            s.GetMostRecentNews(c.Id, 0, 10, 0, MostRecentFilter.Descending, out cursor, out asof);
            // c has no stories of its own, so the cursor holds just the private post that mentions
            // c. Zero stories are asked for, so only the cursor is checked.
            Assert.Equal(new[] { post.PostId }, cursor);
        }

        [Fact]
        public void FeedsOrderPageAndFilterStories()
        {
            IPulseRemotingService s = Service.Newsfeed;
            Application app = NewApp(s);
            User a = NewUser(s, app.Id);
            User b = NewUser(s, app.Id);
            string token = Service.Unique("tok");

            int p1 = PostOn(s, a.Id, a.Id, "one " + token).PostId;
            int p2 = PostOn(s, a.Id, a.Id, "two " + token).PostId;
            int p3 = PostOn(s, a.Id, a.Id, "three " + token).PostId;
            int pb = PostOn(s, b.Id, b.Id, "private " + token, true).PostId;
            int c1 = CommentOn(s, p1, b.Id, "c1").CommentId;
            int c2 = CommentOn(s, p1, a.Id, "c2 " + token + "x").CommentId;
            int c3 = CommentOn(s, p1, b.Id, "c3").CommentId;

            int[] cursor;
            DateTime asof;
            // With 2, 3 and 2, the cursor gets three post ids, the first two stories are returned,
            // and each story carries its last two comments. p1 leads because its comments are the
            // latest activity, then p3 and p2 follow in reverse posting order.
            List<Story> stories = s.GetWall(a.Id, a.Id, 2, 3, 2, StoryOrder.Descending, WallFilter.None, out cursor, out asof);
            Assert.Equal(new[] { p1, p3, p2 }, cursor);
            Assert.Equal(new[] { p1, p3 }, PostIds(stories));
            // c1 is left off the page but still counted in NumberComments, and c3's
            // PreviousCommentId links back to c2.
            Assert.Equal(new[] { c2, c3 }, CommentIds(stories[0].Comments));
            Assert.Equal(c2, stories[0].Comments[1].PreviousCommentId);
            Assert.Equal(3, stories[0].NumberComments);
            AssertRecent(asof);

            // The news feed with 1, 2 and 1: two ids, one story, and that story's single latest
            // comment.
            stories = s.GetMostRecentNews(a.Id, 1, 2, 1, MostRecentFilter.Descending, out cursor, out asof);
            Assert.Equal(new[] { p1, p3 }, cursor);
            Assert.Equal(new[] { c3 }, CommentIds(Assert.Single(stories).Comments));
            AssertRecent(asof);
            // The StoryOrder overload sorts by last activity ascending and, with three stories
            // asked for, returns the whole cursor.
            stories = s.GetMostRecentNews(a.Id, 3, 3, 0, StoryOrder.Ascending, out cursor, out asof);
            Assert.Equal(new[] { p2, p3, p1 }, cursor);
            Assert.Equal(cursor, PostIds(stories));
            // b commented on p1, so b follows it.
            s.GetMostRecentNews(b.Id, 0, 5, 0, MostRecentFilter.Descending, out cursor, out asof);
            // pb, b's own private post, is visible to b but comes after p1, whose comments are
            // newer.
            Assert.Equal(new[] { p1, pb }, cursor);

            // Top news: most comments first, then by last activity; another user's private post is left out.
            stories = s.GetTopNews(a.Id, 1, 100000, 0, out cursor);
            int[] mine = cursor.Where(id => new[] { p1, p2, p3, pb }.Contains(id)).ToArray();
            Assert.Equal(new[] { p1, p3, p2 }, mine);
            Assert.Equal(cursor[0], Assert.Single(stories).PostId);

            // The token is in the text of p1, p2, p3 and pb. pb is b's private post, so it drops
            // out for a, and the results come in last-activity order.
            stories = s.SearchStories(a.Id, token, PostSearchFilter.AllPosts, FollowSearchFilter.Everyone, 3, 3, 0, out cursor, out asof);
            Assert.Equal(new[] { p1, p3, p2 }, cursor);
            Assert.Equal(new[] { "one " + token, "three " + token, "two " + token }, stories.Select(x => x.Text));
            // token + "x" is in c2's text, not in any post's text, so the match on the comment
            // returns its post p1, here found by b.
            stories = s.SearchStories(b.Id, token + "x", PostSearchFilter.AllPosts, FollowSearchFilter.Everyone, 5, 5, 0, out cursor, out asof);
            Assert.Equal(new[] { p1 }, PostIds(stories));
            AssertRecent(asof);
        }

        [Fact]
        public void StoryCallsReturnCommentsInOrderWithPaging()
        {
            IPulseRemotingService s = Service.Newsfeed;
            Application app = NewApp(s);
            User a = NewUser(s, app.Id);
            User b = NewUser(s, app.Id);

            Story post = PostOn(s, a.Id, a.Id, "story");
            int c1 = CommentOn(s, post.PostId, b.Id, "c1").CommentId;
            int c2 = CommentOn(s, post.PostId, a.Id, "c2").CommentId;
            int c3 = CommentOn(s, post.PostId, b.Id, "c3").CommentId;
            int p2 = PostOn(s, a.Id, a.Id, "second").PostId;
            int pb = PostOn(s, b.Id, b.Id, "private", true).PostId;

            Story story = s.GetStory(a.Id, post.PostId);
            Assert.Equal(new[] { c1, c2, c3 }, CommentIds(story.Comments));
            // Each comment's PreviousCommentId points at the comment before it, and the first
            // points at the post's own root comment.
            Assert.Equal(new[] { post.CommentId, c1, c2 }, story.Comments.Select(x => x.PreviousCommentId));
            Assert.Equal(new[] { a.Id, b.Id }, story.Followers.OrderBy(x => x));
            bool more;
            // Asking for 2 comments returns the last two of three and sets more, because an
            // earlier one was left out. Asking for 3 returns all of them and clears more.
            story = s.GetStory(a.Id, post.PostId, 2, ActivityFilter.None, out more);
            Assert.Equal(new[] { c2, c3 }, CommentIds(story.Comments));
            Assert.True(more);
            s.GetStory(a.Id, post.PostId, 3, ActivityFilter.None, out more);
            Assert.False(more);

            // Starting from c1, one comment is returned, the next one (c2), with more set since c3
            // follows. The overload with true includes c1 itself, and 5 covers the rest, so more
            // is false.
            List<StoryComment> comments = s.GetStoryComments(c1, 1, ActivityFilter.None, out more);
            Assert.Equal(new[] { c2 }, CommentIds(comments));
            Assert.True(more);
            comments = s.GetStoryComments(c1, 5, true, ActivityFilter.None, out more);
            Assert.Equal(new[] { c1, c2, c3 }, CommentIds(comments));
            Assert.False(more);

            // Complete stories come first, then summaries; a story the caller may not see is left out.
            List<Story> stories = s.GetStorySummaries(a.Id, new[] { p2, pb, post.PostId }, 1, new[] { post.PostId });
            // pb is requested but left out. post is in the complete list, so it comes first with
            // one comment, its latest (c3), and p2 follows as a summary.
            Assert.Equal(new[] { post.PostId, p2 }, PostIds(stories));
            Assert.Equal(new[] { c3 }, CommentIds(stories[0].Comments));
            stories = s.GetStorySummaries(a.Id, new[] { p2 }, 0, null, DateTime.UtcNow);
            // The overload that also takes a time still returns p2 with its text.
            Assert.Equal("second", Assert.Single(stories).Text);

            // A post that does not exist gives no story.
            Assert.Null(s.GetStory(a.Id, int.MaxValue));
            // The paging overload also returns null for a missing post and clears more.
            Assert.Null(s.GetStory(a.Id, int.MaxValue, 5, ActivityFilter.None, out more));
            Assert.False(more);
        }

        [Fact]
        public void TimelinesCountSlicesAndStopAtTheEndDate()
        {
            IPulseRemotingService s = Service.Newsfeed;
            Application app = NewApp(s);
            User a = NewUser(s, app.Id);
            User b = NewUser(s, app.Id);
            // Four half-hour slices; everything below happens in the second one.
            DateTime start = DateTime.UtcNow.AddMinutes(-30);
            // start is 30 min ago and end is 2 h after it, so four slices are 30 min each. An
            // activity at now + ε lands at start + 30 min + ε, which is slice index 1.
            DateTime end = start.AddHours(2);

            int p1 = PostOn(s, a.Id, a.Id, "one").PostId;
            int c1 = CommentOn(s, p1, b.Id, "c1").CommentId;
            // The sleeps keep mid strictly between c1 and p2, so timelines cut at mid include p1
            // and c1 but not p2.
            Thread.Sleep(50);
            DateTime mid = DateTime.UtcNow;
            Thread.Sleep(50);
            int p2 = PostOn(s, b.Id, a.Id, "two").PostId;

            int max;
            // The 3 counts p1, c1 and p2 in a's news, and max reports the largest slice count.
            Assert.Equal(new[] { 0, 3, 0, 0 }, s.GetActivityTimelineCounts(a.Id, -1, NewsFeedType.NewsFeed, ActivityFilter.None, start, end, 4, out max));
            Assert.Equal(3, max);
            Assert.Equal(new[] { 0, 3, 0, 0 }, s.GetNewsTimelineCounts(a.Id, -1, MostRecentFilter.Ascending, start, end, 4, out max));
            Assert.Equal(new[] { 0, 3, 0, 0 }, s.GetWallTimelineCounts(a.Id, -1, WallFilter.None, start, end, 4, out max));
            // b's wall has no activity: p2 was posted by b but onto a's wall.
            Assert.Equal(new[] { 0, 0, 0, 0 }, s.GetWallTimelineCounts(a.Id, b.Id, WallFilter.None, start, end, 4, out max));
            Assert.Equal(0, max);

            int[] cursor;
            DateTime asof;
            // Up to mid, only p1 and its comment are in the news timeline. With 5, 5 and 1, the
            // story comes back with its one comment.
            List<Story> stories = s.GetNewsTimeline(a.Id, start, mid, 5, 5, 1, MostRecentFilter.Descending, out cursor, out asof);
            Assert.Equal(new[] { p1 }, cursor);
            Assert.Equal(new[] { c1 }, CommentIds(Assert.Single(stories).Comments));
            AssertRecent(asof);
            s.GetNewsTimeline(a.Id, start, end, 5, 5, 0, StoryOrder.Ascending, out cursor, out asof);
            Assert.Equal(new[] { p1, p2 }, cursor);
            // b reads a's wall: both posts are in the cursor, newest first, with one story
            // returned.
            stories = s.GetWallTimeline(b.Id, a.Id, start, end, 1, 5, 0, StoryOrder.Descending, WallFilter.None, out cursor, out asof);
            Assert.Equal(new[] { p2, p1 }, cursor);
            Assert.Equal(new[] { p2 }, PostIds(stories));
            s.GetWallTimeline(b.Id, a.Id, start, mid, 5, 5, 0, StoryOrder.Descending, WallFilter.None, out cursor, out asof);
            // Ending at mid leaves p2 out of the wall timeline.
            Assert.Equal(new[] { p1 }, cursor);
        }
    }
}
