/*
 * Two serializable records that pair an application or a user with activity figures for the
 * configuration API. They hold no logic, and because they are [Serializable] rather than
 * MarshalByRefObject they are copied by value when serialized.
 */
using System;
using Melretro.Newsfeed.Shared.DataModel;

namespace Melretro.Newsfeed.Core.DataModel
{
    /// <summary>An application with its activity figures (configuration API).</summary>
    [Serializable]
    public class ApplicationStatus
    {
        public Application Application { get; set; }
        public int NumberPosts { get; set; }
        /// <summary>
        /// Nullable, so a record with no value here carries null rather than a placeholder date.
        /// </summary>
        public DateTime? UTCLastPost { get; set; }
        public int NumberAssets { get; set; }
        public int NumberFollowers { get; set; }
        public string OwnerName { get; set; }
        public bool IsAuthenticationProvider { get; set; }
    }

    /// <summary>A user with their activity figures (configuration API).</summary>
    [Serializable]
    public class UserStatus
    {
        public int UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool Disabled { get; set; }
        public bool Deleted { get; set; }
        public string Email { get; set; }
        public int TotalPosts { get; set; }
        public int TotalComments { get; set; }
        public int TotalLikes { get; set; }
        /// <summary>
        /// Nullable, like UTCLastPost.
        /// </summary>
        public DateTime? LastActivity { get; set; }
        public int TotalFollowers { get; set; }
        public int TotalFollowing { get; set; }
    }
}
