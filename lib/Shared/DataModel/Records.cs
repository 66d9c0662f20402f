using System;

namespace Melretro.Newsfeed.Shared.DataModel
{
    /// <summary>A user as an application knows it.</summary>
    [Serializable]
    public class ApplicationUser
    {
        public int AppId { get; set; }
        /// <summary>The account name inside the application (e.g. DOMAIN\user).</summary>
        public string UserName { get; set; }
        public int UserId { get; set; }
    }

    /// <summary>An asset as an application knows it, with the caller's rights on it.</summary>
    [Serializable]
    public class ApplicationAsset
    {
        public int AppId { get; set; }
        public int PulseId { get; set; }
        public string AssetName { get; set; }
        public int? AppAssetId { get; set; }
        public Permission Rights { get; set; }
    }

    [Serializable]
    public class AdminInfo
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Mobile { get; set; }
    }

    [Serializable]
    public class GroomingInfo
    {
        public int DaysToKeepActivity { get; set; }
        public int DaysToKeepDeletedObjects { get; set; }
    }

    [Serializable]
    public class Invitation
    {
        public int UserId { get; set; }
        public string Email { get; set; }
    }

    [Serializable]
    public class Favorite
    {
        public int UserId { get; set; }
        public int ObjectId { get; set; }
        public string ObjectName { get; set; }
        public string ObjectAlias { get; set; }
        /// <summary>Type name of the object; user types start with "U".</summary>
        public string ObjectType { get; set; }
        public int ObjectImageId { get; set; }
    }

    /// <summary>A user following an object.</summary>
    [Serializable]
    public class Follower
    {
        public int ObjectId { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string UserAlias { get; set; }
        public int UserImageId { get; set; }
    }

    /// <summary>An object a user follows.</summary>
    [Serializable]
    public class Following
    {
        public int UserId { get; set; }
        public int ObjectId { get; set; }
        public string ObjectName { get; set; }
        public string ObjectAlias { get; set; }
        public int ObjectImageId { get; set; }
    }

    [Serializable]
    public class ImageData
    {
        public int ImageId { get; set; }
        public ImageType ImageType { get; set; }
        public byte[] Data { get; set; }
    }
}
