/*
 * Defines the directory's applications, assets and users as serializable data classes, in a plain
 * form and in an extended form that adds counts and id lists of follow and favorite relations. A
 * factory interface lets the caller pick the form. The default factory creates the plain classes,
 * and its derived factory overrides every method to create the Ex classes, which are still
 * returned under the plain static types. The three Ex classes keep their relation data in a shared
 * internal helper, because each already inherits from its plain class and cannot inherit a second
 * base.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Newsfeed.Shared.DataModel
{
    /// <summary>Common contract of applications, assets and users.</summary>
    public interface IDirectoryObject
    {
        int Id { get; set; }
        /// <summary>Unique name (a user's e-mail address).</summary>
        string Name { get; set; }
        string ShortName { get; set; }
        string Alias { get; set; }
        bool IsDisabled { get; set; }
        bool IsDeleted { get; set; }
        int? OwnerId { get; set; }
        int ImageId { get; set; }
    }

    /// <summary>A directory object with its counts and relations.</summary>
    public interface IDirectoryObjectEx : IDirectoryObject
    {
        int NotificationCount { get; set; }
        int BookmarkCount { get; set; }
        DateTime? LastActivity { get; set; }
        /// <summary>Ids of the objects this object follows.</summary>
        int[] Following { get; }
        /// <summary>Ids of the users following this object.</summary>
        int[] Followers { get; }
        /// <summary>Ids of the objects this object marked as favorite.</summary>
        int[] Favorites { get; }
        /// <summary>Ids of the users that marked this object as favorite.</summary>
        int[] FavoritedBy { get; }
        void AddFollowing(int id);
        void AddFollower(int id);
        /// <summary>
        /// The relation lists are filled only through these Add methods; the array properties have
        /// no setter.
        /// </summary>
        void AddFavorite(int id);
        void AddFavorited(int id);
    }

    public interface IDirectoryObjectFactory
    {
        /// <summary>True when the factory creates IDirectoryObjectEx objects.</summary>
        bool IsExtended { get; }
        /// <summary>
        /// Returns the static type Application even when the object is an ApplicationEx; callers
        /// cast to IDirectoryObjectEx to reach the extended members.
        /// </summary>
        Application NewApplication();
        Asset NewAsset();
        User NewUser();
    }

    /// <summary>Creates plain directory objects.</summary>
    public class DefaultDirectoryObjectFactory : IDirectoryObjectFactory
    {
        /// <summary>
        /// Virtual, like the New methods, so a derived factory can switch all of them together.
        /// </summary>
        public virtual bool IsExtended
        {
            get { return false; }
        }

        public virtual Application NewApplication()
        {
            return new Application();
        }

        public virtual Asset NewAsset()
        {
            return new Asset();
        }

        public virtual User NewUser()
        {
            return new User();
        }
    }

    /// <summary>Creates extended directory objects (ApplicationEx, AssetEx, UserEx).</summary>
    public class DefaultDirectoryObjectFactoryEx : DefaultDirectoryObjectFactory
    {
        public override bool IsExtended
        {
            get { return true; }
        }

        /// <summary>
        /// Every object this factory creates implements IDirectoryObjectEx, which is what
        /// IsExtended reports.
        /// </summary>
        public override Application NewApplication()
        {
            return new ApplicationEx();
        }

        public override Asset NewAsset()
        {
            return new AssetEx();
        }

        public override User NewUser()
        {
            return new UserEx();
        }
    }

    /// <summary>
    /// [Serializable] is not inherited, so every derived class below repeats it; without it, binary
    /// serialization of that class fails.
    /// </summary>
    [Serializable]
    public abstract class DirectoryObject : IDirectoryObject
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string Alias { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsDeleted { get; set; }
        public int? OwnerId { get; set; }
        public int ImageId { get; set; }
    }

    [Serializable]
    public class Application : DirectoryObject
    {
        public Uri EndPoint { get; set; }
        public string ApplicationType { get; set; }
    }

    /// <summary>
    /// Adds no members of its own; its value is the distinct type.
    /// </summary>
    [Serializable]
    public class Asset : DirectoryObject
    {
    }

    [Serializable]
    public class User : DirectoryObject
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Title { get; set; }
        public string WorkPhone { get; set; }
        public string MobilePhone { get; set; }
    }

    /// <summary>The extended part of a directory object, shared by the Ex classes.</summary>
    [Serializable]
    internal class DirectoryObjectRelations
    {
        /// <summary>
        /// Ids are appended without checks, so duplicates are kept and order is insertion order.
        /// </summary>
        private readonly List<int> following = new List<int>();
        private readonly List<int> followers = new List<int>();
        private readonly List<int> favorites = new List<int>();
        private readonly List<int> favoritedBy = new List<int>();

        public int NotificationCount { get; set; }
        public int BookmarkCount { get; set; }
        public DateTime? LastActivity { get; set; }
        /// <summary>
        /// Each read returns a new array copy, so callers can't change the lists through it, and
        /// every read allocates.
        /// </summary>
        public int[] Following { get { return following.ToArray(); } }
        public int[] Followers { get { return followers.ToArray(); } }
        public int[] Favorites { get { return favorites.ToArray(); } }
        public int[] FavoritedBy { get { return favoritedBy.ToArray(); } }

        public void AddFollowing(int id)
        {
            following.Add(id);
        }

        public void AddFollower(int id)
        {
            followers.Add(id);
        }

        public void AddFavorite(int id)
        {
            favorites.Add(id);
        }

        public void AddFavorited(int id)
        {
            favoritedBy.Add(id);
        }
    }

    [Serializable]
    public class ApplicationEx : Application, IDirectoryObjectEx
    {
        /// <summary>
        /// Readonly and created by the field initializer; binary serialization stores and restores
        /// it with the object, so deserialized objects keep their relations.
        /// </summary>
        private readonly DirectoryObjectRelations relations = new DirectoryObjectRelations();

        /// <summary>
        /// Each member forwards to the helper, so all three Ex classes behave alike.
        /// </summary>
        public int NotificationCount { get { return relations.NotificationCount; } set { relations.NotificationCount = value; } }
        public int BookmarkCount { get { return relations.BookmarkCount; } set { relations.BookmarkCount = value; } }
        public DateTime? LastActivity { get { return relations.LastActivity; } set { relations.LastActivity = value; } }
        public int[] Following { get { return relations.Following; } }
        public int[] Followers { get { return relations.Followers; } }
        public int[] Favorites { get { return relations.Favorites; } }
        public int[] FavoritedBy { get { return relations.FavoritedBy; } }
        public void AddFollowing(int id) { relations.AddFollowing(id); }
        public void AddFollower(int id) { relations.AddFollower(id); }
        public void AddFavorite(int id) { relations.AddFavorite(id); }
        public void AddFavorited(int id) { relations.AddFavorited(id); }
    }

    [Serializable]
    public class UserEx : User, IDirectoryObjectEx
    {
        /// <summary>
        /// Same helper and forwarding as in ApplicationEx.
        /// </summary>
        private readonly DirectoryObjectRelations relations = new DirectoryObjectRelations();

        public int NotificationCount { get { return relations.NotificationCount; } set { relations.NotificationCount = value; } }
        public int BookmarkCount { get { return relations.BookmarkCount; } set { relations.BookmarkCount = value; } }
        public DateTime? LastActivity { get { return relations.LastActivity; } set { relations.LastActivity = value; } }
        public int[] Following { get { return relations.Following; } }
        public int[] Followers { get { return relations.Followers; } }
        public int[] Favorites { get { return relations.Favorites; } }
        public int[] FavoritedBy { get { return relations.FavoritedBy; } }
        public void AddFollowing(int id) { relations.AddFollowing(id); }
        public void AddFollower(int id) { relations.AddFollower(id); }
        public void AddFavorite(int id) { relations.AddFavorite(id); }
        public void AddFavorited(int id) { relations.AddFavorited(id); }
    }

    [Serializable]
    public class AssetEx : Asset, IDirectoryObjectEx
    {
        private readonly DirectoryObjectRelations relations = new DirectoryObjectRelations();
        /// <summary>
        /// Application ids belong only to assets, so this list lives outside the shared helper.
        /// </summary>
        private readonly List<int> applications = new List<int>();

        public int NotificationCount { get { return relations.NotificationCount; } set { relations.NotificationCount = value; } }
        public int BookmarkCount { get { return relations.BookmarkCount; } set { relations.BookmarkCount = value; } }
        public DateTime? LastActivity { get { return relations.LastActivity; } set { relations.LastActivity = value; } }
        public int[] Following { get { return relations.Following; } }
        public int[] Followers { get { return relations.Followers; } }
        public int[] Favorites { get { return relations.Favorites; } }
        public int[] FavoritedBy { get { return relations.FavoritedBy; } }
        /// <summary>Ids of the applications the asset belongs to.</summary>
        public int[] Applications { get { return applications.ToArray(); } }
        public void AddFollowing(int id) { relations.AddFollowing(id); }
        public void AddFollower(int id) { relations.AddFollower(id); }
        public void AddFavorite(int id) { relations.AddFavorite(id); }
        public void AddFavorited(int id) { relations.AddFavorited(id); }
        /// <summary>
        /// Appends without a duplicate check, like the helper's Add methods; Applications returns a
        /// copy.
        /// </summary>
        public void AddApplication(int applicationId) { applications.Add(applicationId); }
    }
}
