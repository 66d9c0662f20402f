/*
 * Checks that DirectoryCache keeps each name on one id at a time. Adding a second id under a taken
 * name throws DuplicateName and leaves the cache unchanged. Re-adding an existing id under a new
 * name renames it and frees the old name for reuse.
 */
using Melretro.Newsfeed.Service;
using Melretro.Newsfeed.Shared.DataModel;
using Xunit;

namespace Melretro.Newsfeed.Tests
{
    public class DirectoryCacheTests
    {
        private static User NewUser(int id, string name)
        {
            return new User { Id = id, Name = name, ShortName = name };
        }

        [Fact]
        public void NameBelongsToOneIdAtATime()
        {
            var cache = new DirectoryCache();
            cache.Add(1, NewUser(1, "ann"));

            var ex = Assert.Throws<ProcessException>(() => cache.Add(2, NewUser(2, "ann")));
            Assert.Equal(ProcessExceptionType.DuplicateName, ex.Type);
            Assert.False(cache.ContainsKey(2));
            Assert.Equal(1, cache["ann"].Id);

            // Re-adding id 1 under a new name renames it and frees the old name.
            cache.Add(1, NewUser(1, "anna"));
            cache.Add(2, NewUser(2, "ann"));
            Assert.Equal(1, cache["anna"].Id);
            Assert.Equal(2, cache["ann"].Id);
            // A count of 2 shows the rename replaced id 1's entry rather than adding another.
            Assert.Equal(2, cache.Count);
        }
    }
}
