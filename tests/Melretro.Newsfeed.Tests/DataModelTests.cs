/*
 * Exercises data model types and client encryption without a service call. The plain directory
 * object factory builds base types, while the extended factory builds the Ex variants whose
 * relation lists keep insertion order. Story comments are sorted and then linked into a chain, and
 * text encrypted with the service's public key must decrypt back on the service side.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Melretro.Newsfeed.Service.Business;
using Melretro.Newsfeed.Shared.DataModel;
using Melretro.Newsfeed.Shared.Security;
using Xunit;

namespace Melretro.Newsfeed.Tests
{
    public class DataModelTests
    {
        [Fact]
        public void FactoriesCreateTheObjectOfEachType()
        {
            // The plain factory reports IsExtended false and returns the base types. The extended
            // one reports true and returns the Ex subclasses.
            IDirectoryObjectFactory plain = new DefaultDirectoryObjectFactory();
            Assert.False(plain.IsExtended);
            Assert.IsType<Application>(plain.NewApplication());
            Assert.IsType<Asset>(plain.NewAsset());
            Assert.IsType<User>(plain.NewUser());

            IDirectoryObjectFactory extended = new DefaultDirectoryObjectFactoryEx();
            Assert.True(extended.IsExtended);
            Assert.IsType<ApplicationEx>(extended.NewApplication());
            Assert.IsType<UserEx>(extended.NewUser());
            AssetEx asset = Assert.IsType<AssetEx>(extended.NewAsset());

            // Each Add method appends to its own list, and order is kept, as followers 2 then 3
            // shows.
            asset.AddFollowing(1);
            asset.AddFollower(2);
            asset.AddFollower(3);
            asset.AddFavorite(4);
            asset.AddFavorited(5);
            asset.AddApplication(6);
            Assert.Equal(new[] { 1 }, asset.Following);
            Assert.Equal(new[] { 2, 3 }, asset.Followers);
            Assert.Equal(new[] { 4 }, asset.Favorites);
            Assert.Equal(new[] { 5 }, asset.FavoritedBy);
            Assert.Equal(new[] { 6 }, asset.Applications);
        }

        [Fact]
        public void CommentsAreSortedOldestFirstAndLinked()
        {
            DateTime now = DateTime.UtcNow;
            Story story = new Story { CommentId = 10 };
            // Comments are added out of order, and 13 and 12 share the same timestamp.
            story.AddComment(new StoryComment { CommentId = 13, UTCPublished = now });
            story.AddComment(new StoryComment { CommentId = 11, UTCPublished = now.AddMinutes(-5) });
            story.AddComment(new StoryComment { CommentId = 12, UTCPublished = now });
            story.AddLike(7);

            // The expected order 11, 12, 13 shows that between the equal-time comments 12 and 13,
            // the lower id comes first even though 13 was added first.
            story.SortComments(StoryComment.AscendingStoryCommentComparison);
            // Linking runs after sorting. Each comment's PreviousCommentId becomes the id before
            // it, and the first points at the story's own CommentId, giving 11→10, 12→11, 13→12.
            story.FixupComments();

            Assert.Equal(new[] { 11, 12, 13 }, story.Comments.Select(c => c.CommentId));
            Assert.Equal(new[] { 10, 11, 12 }, story.Comments.Select(c => c.PreviousCommentId));
            Assert.Equal(new[] { 7 }, story.Likes);
            // A like added to the story does not reach its comments.
            Assert.Empty(story.Comments[0].Likes);

            Story empty = new Story();
            // Linking a story with no comments succeeds, and both lists read as empty rather than
            // null.
            empty.FixupComments();
            Assert.Empty(empty.Comments);
            Assert.Empty(empty.Likes);
        }

        [Fact]
        public void ClientEncryptionMatchesTheServiceKey()
        {
            byte[] password = Encoding.UTF8.GetBytes("secret password");
            // Encrypt takes the public key explicitly, while RsaEncryption.Decrypt takes no key,
            // so the round trip checks that the client side and the service key match.
            byte[] encrypted = ClientEncryption.Encrypt(RsaEncryption.GetPublicKey(), password);
            Assert.NotEqual(password, encrypted);
            Assert.Equal(password, RsaEncryption.Decrypt(encrypted));
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider())
            {
                key.FromXmlString(RsaEncryption.GetPublicKey());
                // Loading the public key XML into a fresh provider shows that the service key is
                // 2048 bits.
                Assert.Equal(2048, key.KeySize);
            }
        }
    }
}
