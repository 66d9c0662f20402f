/*
 * Exercises bookmarks, favorites, following, story follows and likes on the running newsfeed
 * through its remoting client. xUnit builds a new instance for each test, so the constructor's
 * uniquely named application, users and post are fresh every time. That unique name keeps each
 * test's counts and lists free of rows from other tests and runs. Construction order matters: the
 * post needs Ann's id, and the assertions rebuild expected aliases and texts from the unique name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Melretro.Newsfeed.Shared.DataModel;
using Melretro.Newsfeed.Shared.Interface;
using Xunit;

namespace Melretro.Newsfeed.Tests
{
    /// <summary>
    /// Bookmarks, favorites, following, story follows and likes through the running service's newsfeed API.
    /// Each test makes its own application, two users (Ann, then Bob) and a post by Ann on her wall.
    /// </summary>
    public class SocialTests
    {
        /// <summary>
        /// The Service.Newsfeed getter waits until the service answers, so constructing a test
        /// instance can block for that time.
        /// </summary>
        readonly IPulseRemotingService newsfeed = Service.Newsfeed;
        /// <summary>
        /// This name feeds the application name, the endpoint path, the users' e-mail addresses and
        /// last names, and the post texts. Assertions such as "Bob " + name rebuild values from it.
        /// </summary>
        readonly string name = Service.Unique("social");
        readonly Application app;
        readonly User ann;
        readonly User bob;
        readonly Story post;

        public SocialTests()
        {
            // The second argument is passed as null.
            app = newsfeed.RegisterApplication(new Application
            {
                Name = name + "App",
                EndPoint = new Uri("http://127.0.0.1:5999/" + name),
                ApplicationType = "Monitor"
            }, null);
            ann = AddUser("Ann");
            bob = AddUser("Bob");
            post = AddPost("first");
        }

        User AddUser(string firstName)
        {
            // For Bob the account name is "Bob" joined with the unique name, and the e-mail
            // address is "Bob.", then the unique name, then the domain.
            return newsfeed.ApplicationAddUser(app.Id, new User { Name = firstName + "." + name + "@example.com", FirstName = firstName, LastName = name }, firstName + name);
        }

        Story AddPost(string text)
        {
            // Always a post from Ann to her own wall; the returned Story supplies the PostId,
            // CommentId and Followers the tests use.
            return newsfeed.AddPost(new Post { FromUserId = ann.Id, ToUserId = ann.Id, Text = text + " " + name });
        }

        List<Story> Bookmarked(StoryOrder order)
        {
            int[] ids;
            DateTime asof;
            List<Story> stories = newsfeed.GetBookmarkedStories(bob.Id, 10, 10, 5, order, out ids, out asof);
            // Every caller also checks that the out ids match the stories' post ids in the same
            // order and that each story is flagged bookmarked.
            Assert.Equal(stories.Select(s => s.PostId), ids);
            Assert.All(stories, s => Assert.True(s.IsBookmarked));
            return stories;
        }

        [Fact]
        public void BookmarksAreCountedListedInOrderAndDeleted()
        {
            // Created after the constructor's post, so descending order lists it first and
            // ascending order lists it second.
            Story second = AddPost("second");
            Assert.Equal(0, newsfeed.GetNumberBookmarks(bob.Id));

            newsfeed.AddBookmark(bob.Id, post.PostId);
            newsfeed.AddBookmark(bob.Id, second.PostId);
            Assert.Equal(2, newsfeed.GetNumberBookmarks(bob.Id));
            // Bookmarks are per user: Bob's two bookmarks leave Ann's count at zero.
            Assert.Equal(0, newsfeed.GetNumberBookmarks(ann.Id));
            Assert.Equal(new[] { second.PostId, post.PostId }, Bookmarked(StoryOrder.Descending).Select(s => s.PostId));
            List<Story> ascending = Bookmarked(StoryOrder.Ascending);
            Assert.Equal(new[] { post.PostId, second.PostId }, ascending.Select(s => s.PostId));
            Assert.Equal("first " + name, ascending[0].Text);

            // Deleting a bookmark that is not there (any more) is a plain no-op call.
            newsfeed.DeleteBookmark(bob.Id, post.PostId);
            // The repeat of the previous delete.
            newsfeed.DeleteBookmark(bob.Id, post.PostId);
            Assert.Equal(1, newsfeed.GetNumberBookmarks(bob.Id));
            Assert.Equal(new[] { second.PostId }, Bookmarked(StoryOrder.Descending).Select(s => s.PostId));
        }

        [Fact]
        public void FavoritesAreAddedListedUsersFirstAndDeleted()
        {
            Favorite added = newsfeed.AddFavorite<Favorite>(ann.Id, bob.Id);
            Assert.Equal(ann.Id, added.UserId);
            Assert.Equal(bob.Id, added.ObjectId);
            Assert.Equal(bob.Name, added.ObjectName);
            // The alias is the first and last name joined by a space.
            Assert.Equal("Bob " + name, added.ObjectAlias);
            Assert.Equal("User", added.ObjectType);
            Assert.Equal((int)DirectoryObjectType.User, added.ObjectImageId);
            Assert.Equal("Application", newsfeed.AddFavorite<Favorite>(ann.Id, app.Id).ObjectType);
            // No row for an object that does not exist: the call returns null.
            Assert.Null(newsfeed.AddFavorite<Favorite>(ann.Id, -1));

            // Favorites come back in the order they were added, and the failed add for -1 left no
            // row.
            Assert.Equal(new[] { bob.Id, app.Id }, newsfeed.GetFavorites<Favorite>(ann.Id).Select(f => f.ObjectId));
            Assert.Empty(newsfeed.GetFavorites<Favorite>(bob.Id));

            // Deleting a favorite that is not there (any more) is a plain no-op call.
            newsfeed.DeleteFavorite(ann.Id, bob.Id);
            newsfeed.DeleteFavorite(ann.Id, bob.Id);
            Assert.Equal(new[] { app.Id }, newsfeed.GetFavorites<Favorite>(ann.Id).Select(f => f.ObjectId));
        }

        [Fact]
        public void FollowingsAreAddedAndDeletedAndDemoModeLeavesNothing()
        {
            // The single-id overload yields exactly one row: Bob as the object and Ann as the
            // follower.
            Follower one = newsfeed.AddFollowing<Follower>(ann.Id, bob.Id).Single();
            Assert.Equal(bob.Id, one.ObjectId);
            Assert.Equal(ann.Id, one.UserId);
            Assert.Equal(ann.Name, one.UserName);
            Assert.Equal("Ann " + name, one.UserAlias);
            Assert.Equal((int)DirectoryObjectType.User, one.UserImageId);
            // With input { app, bob } the rows follow that order. Following Bob again does not
            // duplicate him, since his followers later list Ann only once.
            Assert.Equal(new[] { app.Id + ":" + ann.Id, bob.Id + ":" + ann.Id },
                newsfeed.AddFollowing<Follower>(ann.Id, new[] { app.Id, bob.Id }).Select(f => f.ObjectId + ":" + f.UserId));

            // Demo mode reports the rows but keeps nothing.
            Assert.Equal(new[] { ann.Id }, newsfeed.AddFollowing<Follower>(bob.Id, ann.Id, true).Select(f => f.ObjectId));
            // With input { ann, app } the rows come back as app then ann, not in input order.
            Assert.Equal(new[] { app.Id, ann.Id }, newsfeed.AddFollowing<Follower>(bob.Id, new[] { ann.Id, app.Id }, true).Select(f => f.ObjectId));
            // After both demo calls Bob follows nothing, and the application's only follower is
            // still Ann.
            Assert.Empty(newsfeed.GetFollowings<Following>(bob.Id));
            Assert.Equal(new[] { ann.Id }, newsfeed.GetFollowers<Follower>(app.Id).Select(f => f.UserId));

            List<Following> followings = newsfeed.GetFollowings<Following>(ann.Id);
            // Bob comes first because Ann followed him before the application.
            Assert.Equal(new[] { bob.Id, app.Id }, followings.Select(f => f.ObjectId));
            Assert.Equal(new[] { bob.Name, app.Name }, followings.Select(f => f.ObjectName));
            Assert.All(followings, f => Assert.Equal(ann.Id, f.UserId));
            Assert.Equal(new[] { ann.Id }, newsfeed.GetFollowers<Follower>(bob.Id).Select(f => f.UserId));

            Assert.Equal(new[] { bob.Id + ":" + ann.Id },
                newsfeed.DeleteFollowing<Follower>(ann.Id, bob.Id, true).Select(f => f.ObjectId + ":" + f.UserId));
            // The demo delete reported the row, but Ann still follows Bob.
            Assert.Equal(new[] { ann.Id }, newsfeed.GetFollowers<Follower>(bob.Id).Select(f => f.UserId));
            Assert.Equal(new[] { bob.Id + ":" + ann.Id },
                newsfeed.DeleteFollowing<Follower>(ann.Id, bob.Id).Select(f => f.ObjectId + ":" + f.UserId));
            Assert.Empty(newsfeed.GetFollowers<Follower>(bob.Id));
            // Only the application is left in Ann's followings.
            Assert.Equal(new[] { app.Id }, newsfeed.GetFollowings<Following>(ann.Id).Select(f => f.ObjectId));
        }

        [Fact]
        public void StoryFollowsAndLikesReturnTheIdsAndShowInTheStory()
        {
            int[] both = { ann.Id, bob.Id };
            // The author follows her own post from the start.
            Assert.Equal(new[] { ann.Id }, post.Followers);
            // FollowStory returns the whole follower list after the change, not only the new
            // follower.
            Assert.Equal(both, newsfeed.FollowStory(bob.Id, post.PostId));
            Assert.Equal(both, newsfeed.GetStory(bob.Id, post.PostId).Followers);
            Assert.Equal(new[] { bob.Id }, newsfeed.UnfollowStory(ann.Id, post.PostId));
            // Reset restores the implied follow: the author follows again, Bob (neither author nor commenter) does not.
            Assert.Equal(both, newsfeed.ResetFollowStory(ann.Id, post.PostId));
            Assert.Equal(new[] { ann.Id }, newsfeed.ResetFollowStory(bob.Id, post.PostId));
            // The demo flag reports both followers, but the story still shows only Ann as the next
            // line checks.
            Assert.Equal(both, newsfeed.FollowStory(bob.Id, post.PostId, true));
            Assert.Equal(new[] { ann.Id }, newsfeed.GetStory(ann.Id, post.PostId).Followers);

            // Likes go on the post's own comment, and each call returns everyone liking it
            // afterwards.
            Assert.Equal(new[] { bob.Id }, newsfeed.LikeComment(bob.Id, post.CommentId));
            Assert.Equal(both, newsfeed.LikeComment(ann.Id, post.CommentId));
            Assert.Equal(both, newsfeed.GetStory(ann.Id, post.PostId).Likes);
            Assert.Equal(new[] { bob.Id }, newsfeed.UnLikeComment(ann.Id, post.CommentId));
            // Resetting Bob's like removes it, so no likes remain.
            Assert.Empty(newsfeed.ResetLikeComment(bob.Id, post.CommentId));
            // The demo like reports Ann, but nothing is kept, so the story's likes stay empty.
            Assert.Equal(new[] { ann.Id }, newsfeed.LikeComment(ann.Id, post.CommentId, true));
            Assert.Empty(newsfeed.GetStory(ann.Id, post.PostId).Likes);
        }
    }
}
