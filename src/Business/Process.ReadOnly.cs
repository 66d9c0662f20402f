using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Melretro.Newsfeed.Core;
using Melretro.Newsfeed.Core.Database;
using Melretro.Newsfeed.Core.DataModel;
using Melretro.Newsfeed.Shared.DataModel;
using TracerX;
using Wintellect.PowerCollections.Pulse;
using System.Globalization;
using System.Linq;

#pragma warning disable 1591

namespace Melretro.Newsfeed.Service.Business
{
    /// <summary>
    /// Persistence layer of the service.
    /// </summary>
    class ProcessReadOnly : ProcessBase
    {
        /// <summary>
        /// The cache of application/users.
        /// </summary>
        internal static readonly DirectoryCache DirectoryCache = new DirectoryCache();
        internal static readonly Dictionary<string, IDirectoryObject> ShortNameDirectoryCache = new Dictionary<string, IDirectoryObject>();

        // Stored procedure names
        private const string GetApplicationProc = "p_GetApplication";
        private const string GetUserProc = "p_GetUser";
        private const string GetMappedUserProc = "p_GetMappedUser";
        private const string GetApplicationUserProc = "p_GetApplicationUser";
        private const string GetPulseAdminInfoProc = "p_GetPulseAdminInfo";
        private const string GetFavoritesProc = "p_GetFavorites";
        private const string GetFollowingsProc = "p_GetFollowings";
        private const string GetFollowersProc = "p_GetFollowers";
        private const string GetConfigInfoProc = "p_GetConfigInfo";
        private const string GetDirectoryObjectsProc = "p_GetDirectoryObjects";
        private const string GetDirectoryObjectIdProc = "p_GetDirectoryObjectId";
        private const string GetDirectoryObjectNameProc = "p_GetDirectoryObjectName";
        private const string GetDirectoryObjectShortNameProc = "p_GetDirectoryObjectShortName";
        private const string GetImageProc = "p_GetImage";
        private const string GetMostRecentNewsProc = "p_GetMostRecentNews";
        private const string GetTopNewsProc = "p_GetTopNews";
        private const string GetStoryProc = "p_GetStory";
        private const string GetWallProc = "p_GetWall";
        private const string SearchStoriesProc = "p_SearchPosts";
        private const string GetStorySummariesProc = "p_GetStorySummaries";
        private const string GetBookmarkedStoriesProc = "p_GetBookmarkedStories";
        private const string GetBookmarkCountProc = "p_GetBookmarkCount";
        private const string GetApplicationAssetProc = "p_GetApplicationAsset";
        private const string GetApplicationAssetsProc = "p_GetApplicationAssets";
        private const string GetApplicationSummaryProc = "p_GetApplicationSummary";
        private const string GetUserSummaryProc = "p_GetUserSummary";
        private const string GetInvitationsProc = "p_GetInvitations";
        private const string GetNotificationConfigProc = "p_GetNotification";
        private const string GetNotificationListProc = "p_GetNotificationList";
        private const string GetNotificationEmailListProc = "p_GetNotificationEmailList";
        private const string GetStoryPagedProc = "p_GetStoryPaged";
        private const string GetStoryCommentsProc = "p_GetStoryComments";
        private const string GetActivityTimelineProc = "p_GetActivityTimeline";
        private const string GetNewsForTimePeriodProc = "p_GetNewsForTimePeriod";
        private const string GetWallForTimePeriodProc = "p_GetWallForTimePeriod";

        /// <summary>
        /// Tracer logger, do not disable (unless you don't mind running blind).
        /// </summary>
        private static readonly Logger Log = Logger.GetLogger("ProcessReadOnly");

        private static DefaultDirectoryObjectFactoryEx DirectoryObjectFactoryExInstance = new DefaultDirectoryObjectFactoryEx();

        /// <summary>
        /// The current executing assembly.
        /// </summary>
        internal static Assembly entry = Assembly.GetEntryAssembly();

        #region DirectoryCacheManagement

        /// <summary>
        /// Adds the object to the directory cache.
        /// </summary>
        /// <param name="obj">The directory object to add to the cache.</param>
        internal static void CacheDirectoryObject(IDirectoryObject obj)
        {
            DirectoryCache.Add(obj.Id, obj);
            string shortName = obj.ShortName.ToLower();
            // Short-name keys are always stored lower-cased, so every lookup in this map must
            // lower-case its key too, or cached entries are never found.
            if (ShortNameDirectoryCache.ContainsKey(shortName))
            {
                //if storname has changed, clear it and readd it to the cache
                ShortNameDirectoryCache.Remove(shortName);
            }
            ShortNameDirectoryCache.Add(shortName, obj);
        }

        /// <summary>
        /// Remove an object from the directory cache.  Used to force a fresh load
        /// from the service database.
        /// </summary>
        /// <param name="objectId">The object to remove.</param>
        internal static void ClearCache(int objectId)
        {
            IDirectoryObject objectInCache;
            // The cached object is needed here because the short-name map is keyed by its short
            // name, not by id, and only the cached copy knows which short name to remove.
            if (DirectoryCache.TryGetValue(objectId, out objectInCache))
            {
                DirectoryCache.Remove(objectId);
                // This removes whatever object is currently stored under that short name, even if
                // a different object has since replaced it there.
                ShortNameDirectoryCache.Remove(objectInCache.ShortName.ToLower());
            }
        }

        #endregion

        #region Application APIs

        /// <summary>
        /// Gets the application details.
        /// </summary>
        /// <typeparam name="T">Type of application to populate (forces loading of a standard or extended type).</typeparam>
        /// <param name="id">The id of the application (takes precedence over name or alias).</param>
        /// <param name="name">The name of the application (takes precedence over alias).</param>
        /// <param name="alias">The alias of the application.</param>
        /// <returns>The application with the specified type and details.</returns>
        internal static Application GetApplication<T>(int? id, string name, string alias) where T : Application, new()
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetApplicationProc);
            // Only one lookup parameter is ever sent: id wins over name, and name wins over alias.
            // A blank or whitespace name or alias counts as absent.
            if (id != null)
            {
                parms["@Id"].Value = id.Value;
            }
            else if (!string.IsNullOrWhiteSpace(name))
            {
                parms["@Name"].Value = name;
            }
            else if (!string.IsNullOrWhiteSpace(alias))
            {
                parms["@Alias"].Value = alias;
            }
            else
            {
                throw new ArgumentException("Application id, name or alias is required.");
            }
            // A successful load is also written to the directory cache, so later cached lookups by
            // id or short name return this instance.
            using (SqlDataReader reader = (SqlDataReader) ExecuteDataReader(GetApplicationProc, CommandType.StoredProcedure, parms))
            {
                if (reader.Read())
                {
                    T application = new T();
                    LoadApplication(application, reader);
                    CacheDirectoryObject(application);
                    return application;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets a list of applications with optional filters for name or alias.  
        /// Supports paging.
        /// </summary>
        /// <typeparam name="T">Type of application to populate (Application or ApplicationEx).</typeparam>
        /// <param name="nameFilter">An optional name filter.  Can be a full name or partial name (surrounded by wildcards).</param>
        /// <param name="aliasFilter">An optional alias filter.  Can be a full filter or partial filter (sureounded by wildcards).</param>
        /// <param name="page">The 0-based index of a specific subset of results.</param>
        /// <param name="pageSize">An optional page size (if specified only pageSize is returned).</param>
        /// <param name="more">Out parm that indicates whether more results are available.</param>
        /// <returns></returns>
        internal static List<T> GetApplications<T>(string nameFilter, string aliasFilter, int page, int? pageSize, out bool more) where T : Application, new ()
        {
            more = false;
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetApplicationProc);
            if (!string.IsNullOrWhiteSpace(nameFilter))
            {
                parms["@Name"].Value = nameFilter;
            }
            if (!string.IsNullOrWhiteSpace(aliasFilter))
            {
                parms["@Alias"].Value = aliasFilter;
            }
            parms["@Page"].Value = page;
            if (pageSize != null)
            {
                parms["@PageSize"].Value = pageSize.Value;
            }

            List<T> result = new List<T>();
            int? limit = null;
            // A page size of zero or less means no limit, so every row the procedure returns is
            // loaded.
            if (pageSize.HasValue && (pageSize.Value > 0))
            {
                limit = pageSize.Value;
            }
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetApplicationProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    // When the reader has more rows than the limit, the first extra row is not
                    // loaded and only marks that more results exist. Example: with pageSize 10 and
                    // 11 rows, 10 applications are returned and more is true.
                    if (limit.HasValue && (result.Count >= limit.Value))
                    {
                        more = true;
                        break;
                    }
                    T application = new T();
                    LoadApplication(application, reader);
                    result.Add(application);
                    CacheDirectoryObject(application);
                }
            }
            return result;
        }

        /// <summary>
        /// Populate an application from a database row.
        /// </summary>
        /// <param name="application">The application to populate.</param>
        /// <param name="reader">The data reader to read the database row values from.</param>
        internal static void LoadApplication(Application application, SqlDataReader reader)
        {
            // Column ordinals 0 to 9 form the application row layout shared with the summary
            // procedure, whose extra columns start at 10. Any procedure read through this method
            // must keep this order.
            application.Id = reader.GetInt32(0);
            application.Name = reader.GetString(1);
            application.ShortName = reader.GetString(2);
            application.Alias = reader.GetString(3);
            if (!reader.IsDBNull(4))
            {
                application.OwnerId = reader.GetInt32(4);
            }
            application.IsDisabled = reader.GetBoolean(5);
            application.IsDeleted = reader.GetBoolean(6);
            // The endpoint column must hold an absolute URI; the Uri constructor throws on an
            // empty or relative string, which aborts the whole load.
            application.EndPoint = new Uri(reader.GetString(7));
            application.ApplicationType = reader.GetString(8);
            application.ImageId = reader.GetInt32(9);
        }

        #endregion

        #region User APIs

        /// <summary>
        /// Returns a user who matches either a pulse user id or email address.
        /// <remarks>
        /// If both userid and email are non-null and the database returns both matches and email matches,
        /// preference is given to the email match.
        /// </remarks>
        /// </summary>
        /// <typeparam name="T">Type used to object return results (User or UserEx).</typeparam>
        /// <param name="id">The users pulse id.</param>
        /// <param name="email">Email address of the user.</param>
        /// <returns>The requested user information.</returns>
        internal static T GetUser<T>(int? id, string email) where T : User, new()
        {
            // At least one of id or email is required; when both are given, both are sent and the
            // procedure decides which match wins.
            if ((id == null) && string.IsNullOrWhiteSpace(email))
            {
                throw new ArgumentException("Email address is required.");
            }

            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetUserProc);
            if (id != null)
            {
                parms["@Id"].Value = id.Value;
            }
            if (!string.IsNullOrWhiteSpace(email))
            {
                parms["@Email"].Value = email;
            }
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetUserProc, CommandType.StoredProcedure, parms))
            {
                if (reader.Read())
                {
                    var user = new T();
                    user.Id = reader.GetInt32(0);
                    user.Name = reader.GetString(1);
                    user.ShortName = reader.GetString(2);
                    if (!reader.IsDBNull(3))
                    {
                        user.Alias = reader.GetString(3);
                    }
                    user.FirstName = reader.GetString(4);
                    user.LastName = reader.GetString(5);
                    user.IsDisabled = reader.GetBoolean(6);
                    user.IsDeleted = reader.GetBoolean(7);
                    if (!reader.IsDBNull(8))
                    {
                        user.Title = reader.GetString(8);
                    }
                    if (!reader.IsDBNull(9))
                    {
                        user.WorkPhone = reader.GetString(9);
                    }
                    if (!reader.IsDBNull(10))
                    {
                        user.MobilePhone = reader.GetString(10);
                    }
                    user.ImageId = reader.GetInt32(11);
                    // Every user loaded here is also cached by id and short name.
                    CacheDirectoryObject(user);
                    return user;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets a list users, optionally by email matching.
        /// </summary>
        /// <remarks>Supports paging.</remarks>
        /// <typeparam name="T">Type of user to populate.</typeparam>
        /// <param name="emailFilter">An optional email filter (can be partial, surrounded by wildcards).
        /// Full or partial (with wildcards) names.</param>
        /// <param name="startPage">0-based index into the list of available users (pges are sized to exclude deleted users).</param>
        /// <param name="pageSize"></param>
        /// <param name="returnedUsers"># of users filled in the page.</param>
        /// <returns></returns>
        internal static IEnumerable<T> GetUsers<T>(string emailFilter, int startPage, int pageSize, out int returnedUsers) where T : User, new()
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetUserProc);
            if (!string.IsNullOrWhiteSpace(emailFilter))
            {
                parms["@Email"].Value = emailFilter;
            }
            parms["@Page"].Value = startPage;
            parms["@PageSize"].Value = pageSize;

            List<T> users = new List<T>();
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetUserProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    var user = new T();
                    user.Id = reader.GetInt32(0);
                    user.Name = reader.GetString(1);
                    user.ShortName = reader.GetString(2);
                    user.Alias = reader.IsDBNull(3) ? null : reader.GetString(3);
                    user.FirstName = reader.GetString(4);
                    user.LastName = reader.GetString(5);
                    user.IsDisabled = reader.GetBoolean(6);
                    user.IsDeleted = reader.GetBoolean(7);
                    user.Title = reader.IsDBNull(8) ? null : reader.GetString(8);
                    user.WorkPhone = reader.IsDBNull(9) ? null : reader.GetString(9);
                    user.MobilePhone = reader.IsDBNull(10) ? null : reader.GetString(10);
                    user.ImageId = reader.GetInt32(11);
                    CacheDirectoryObject(user);
                    users.Add(user);
                }
            }
            returnedUsers = users.Count;
            return users;
        }

        /// <summary>
        /// Gets a user by application user name (mapped user).
        /// </summary>
        /// <typeparam name="T">Type of user to populate.</typeparam>
        /// <param name="applicationId">The application id.</param>
        /// <param name="applicationUser">The user name from the application.</param>
        /// <returns>The requested mapped user (should be only 1).</returns>
        internal static List<User> GetUsers<T>(int applicationId, string applicationUser) where T : User, new()
        {
            // Zero is treated as a missing application id.
            if (applicationId == 0)
            {
                throw new ArgumentException("Application id is required");
            }
            if (string.IsNullOrWhiteSpace(applicationUser))
            {
                throw new ArgumentException("Application user is required.");
            }

            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetMappedUserProc);
            parms["@AppId"].Value = applicationId;
            parms["@AppUser"].Value = applicationUser;
            List<User> users = new List<User>();
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetMappedUserProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    // Each mapped row becomes its own cached user; if the procedure returns
                    // several rows for one application user, all of them are returned and cached.
                    var user = new T();
                    user.Id = reader.GetInt32(0);
                    user.Name = reader.GetString(1);
                    user.ShortName = reader.GetString(2);
                    if (!reader.IsDBNull(3))
                    {
                        user.Alias = reader.GetString(3);
                    }
                    user.FirstName = reader.GetString(4);
                    user.LastName = reader.GetString(5);
                    user.IsDisabled = reader.GetBoolean(6);
                    user.IsDeleted = reader.GetBoolean(7);
                    if (!reader.IsDBNull(8))
                    {
                        user.Title = reader.GetString(8);
                    }
                    if (!reader.IsDBNull(9))
                    {
                        user.WorkPhone = reader.GetString(9);
                    }
                    if (!reader.IsDBNull(10))
                    {
                        user.MobilePhone = reader.GetString(10);
                    }
                    user.ImageId = reader.GetInt32(11);
                    CacheDirectoryObject(user);

                    users.Add(user);
                }
            }

            return users;
        }

        /// <summary>
        /// Gets a user from an application map (i.e. the user as the application sees them).
        /// </summary>
        /// <typeparam name="T">Type of user to populate.</typeparam>
        /// <param name="applicationId">The app to which the user is mapped.</param>
        /// <param name="userId">The pulse userid.</param>
        /// <param name="email">Users email address.</param>
        /// <returns>Application user details.</returns>
        internal static T GetApplicationUser<T>(int applicationId, int? userId, string email) where T : ApplicationUser, new()
        {
            // Zero is treated as a missing application id, and either a user id or an email is
            // required.
            if (applicationId == 0)
            {
                throw new ArgumentException("Application id is required");
            }
            if (userId == null && string.IsNullOrWhiteSpace(email))
            {
                throw new ArgumentException("User id or email address is required.");
            }

            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetApplicationUserProc);
            parms["@AppId"].Value = applicationId;
            if (userId != null)
            {
                parms["@UserId"].Value = userId.Value;
            }
            if (!string.IsNullOrWhiteSpace(email))
            {
                parms["@Email"].Value = email;
            }
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetApplicationUserProc, CommandType.StoredProcedure, parms))
            {
                if (reader.Read())
                {
                    var appUser = new T();
                    appUser.AppId = reader.GetInt32(0);
                    appUser.UserName = reader.GetString(1);
                    appUser.UserId = reader.GetInt32(2);
                    return appUser;
                }
            }
            return null;
        }

        #endregion Directory APIs

        #region Application APIs
        /// <summary>
        /// Returns an asset if not associated with an application
        /// and all assets for an application with the specified 
        /// user's permissions if an application is specified.
        /// </summary>
        /// <param name="callerId">Needed to filter user rights.</param>
        /// <param name="applicationId">The application (i.e. virtual application) of the asset.</param>
        /// <returns>This does not look up the friendly asset name, a separate call is required.</returns>
        internal static List<ApplicationAsset> GetApplicationAssets(int callerId, int? applicationId)
        {
            // Zero is treated as a missing caller id; rights in the result are filtered for this
            // caller.
            if (callerId == 0)
            {
                throw new ArgumentException("Caller id is required");
            }

            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetApplicationAssetsProc);
            parms["@UserId"].Value = callerId;
            // A null application id is sent as DBNull explicitly so the procedure returns assets
            // not tied to an application.
            parms["@AppId"].Value = (applicationId != null) ? (object)applicationId.Value : DBNull.Value;

            List<ApplicationAsset> assets = new List<ApplicationAsset>();
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetApplicationAssetsProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    var asset = new ApplicationAsset();
                    asset.AppId = reader.GetInt32(0);
                    asset.PulseId = reader.GetInt32(1);
                    asset.AssetName = reader.GetString(2);
                    if (!reader.IsDBNull(3))
                    {
                        asset.AppAssetId = reader.GetInt32(3);
                    }
                    // The stored integer is cast straight to Permission, so its bit values must
                    // match the enum.
                    asset.Rights = (Permission)reader.GetInt32(4);
                    assets.Add(asset);
                }
            }
            return assets;
        }

        /// <summary>
        /// Returns the assets of an application, or only the given one.
        /// </summary>
        /// <typeparam name="T">The type of Asset object to use.</typeparam>
        /// <param name="appId">The application of the assets.</param>
        /// <param name="assetId">The asset to return (null returns all assets of the application).</param>
        internal static List<T> GetApplicationAssets<T>(int appId, int? assetId) where T : Asset, new()
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetApplicationAssetProc);
            parms["@AppId"].Value = appId;
            if (assetId != null)
            {
                parms["@AssetId"].Value = assetId.Value;
            }
            List<T> assets = new List<T>();
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetApplicationAssetProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    T asset = new T();
                    asset.Id = reader.GetInt32(0);
                    asset.Name = reader.GetString(1);
                    asset.ShortName = reader.GetString(2);
                    if (!reader.IsDBNull(3))
                    {
                        asset.Alias = reader.GetString(3);
                    }
                    asset.IsDisabled = reader.GetBoolean(4);
                    asset.IsDeleted = reader.GetBoolean(5);
                    if (!reader.IsDBNull(6))
                    {
                        asset.OwnerId = reader.GetInt32(6);
                    }
                    asset.ImageId = reader.GetInt32(7);
                    assets.Add(asset);
                }
            }
            return assets;
        }
        #endregion ApplicationAPIs

        #region Admin APIs

        internal static T GetPulseAdminInfo<T>() where T : AdminInfo, new()
        {
            // An empty AdminInfo is returned, never null, when no row exists; each null column
            // leaves its field unset.
            var result = new T();
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetPulseAdminInfoProc, CommandType.StoredProcedure))
            {
                if (reader.Read())
                {
                    if (!reader.IsDBNull(0))
                    {
                        result.Name = reader.GetString(0);
                    }
                    if (!reader.IsDBNull(1))
                    {
                        result.Email = reader.GetString(1);
                    }
                    if (!reader.IsDBNull(2))
                    {
                        result.Phone = reader.GetString(2);
                    }
                    if (!reader.IsDBNull(3))
                    {
                        result.Mobile = reader.GetString(3);
                    }
                }
            }
            return result;
        }

        #endregion

        #region Configuration APIs

        internal static SmtpConfiguration GetSmtpConfiguration()
        {
            // A missing or blank setting yields a default SmtpConfiguration instead of an error; a
            // non-blank value must be XML that deserializes to SmtpConfiguration, or Deserialize
            // throws.
            string config = GetConfigInfo("SmtpConfiguration");
            if (string.IsNullOrWhiteSpace(config))
            {
                return new SmtpConfiguration();
            }
            else
            {
                XmlSerializer serializer = XmlSerializerFactory.GetSerializer(typeof(SmtpConfiguration));
                using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(config)))
                {
                    return (SmtpConfiguration) serializer.Deserialize(reader);
                }
            }
        }

        internal static GroomingInfo GetGroomingInfo()
        {
            GroomingInfo groom = new GroomingInfo();
            string daysinactivity = GetConfigInfo("DaysToKeepActivity");
            string daysdeletedobjects = GetConfigInfo("DaysToKeepDeletedObjects");
            int days;
            // A missing, non-numeric, zero or negative value falls back to 30 days of activity.
            if (!string.IsNullOrWhiteSpace(daysinactivity) && int.TryParse(daysinactivity, out days) && days > 0)
            {
                groom.DaysToKeepActivity = days;
            }
            else
            {
                groom.DaysToKeepActivity = 30;
            }

            // The same rule applies here with a fallback of 45 days for deleted objects.
            if (!string.IsNullOrWhiteSpace(daysdeletedobjects) && int.TryParse(daysdeletedobjects, out days) && days > 0)
            {
                groom.DaysToKeepDeletedObjects = days;
            }
            else
            {
                groom.DaysToKeepDeletedObjects = 45;
            }   

            return groom;
        }
        #endregion

        #region Follower APIs

        /// <summary>
        /// Load the collection of favorite objects for a user.
        /// </summary>
        /// <typeparam name="T">The type of Favorite object to use.</typeparam>
        /// <param name="userId">The current user.</param>
        /// <returns>The user's favorites.</returns>
        internal static List<T> GetFavorites<T>(int? userId) where T : Favorite, new()
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetFavoritesProc);
            if (userId != null)
            {
                parms["@UserId"].Value = userId.Value;
            }
            List<T> favorites = new List<T>();
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetFavoritesProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    T favorite = new T();
                    favorite.UserId = reader.GetInt32(0);
                    favorite.ObjectId = reader.GetInt32(1);
                    favorite.ObjectName = reader.GetString(2);
                    if (!reader.IsDBNull(3))
                    {
                        favorite.ObjectAlias = reader.GetString(3);
                    }
                    favorite.ObjectType = reader.GetString(4);
                    favorite.ObjectImageId = reader.GetInt32(5);
                    favorites.Add(favorite);
                }
            }
            // Favorites are returned sorted by FavoriteComparer rather than in procedure order.
            favorites.Sort(FavoriteComparer);
            return favorites;
        }

        /// <summary>
        /// Sorts the favorites with users first and sort by type (set)
        /// and then alias (set).
        /// </summary>
        public static int FavoriteComparer(Favorite left, Favorite right)
        {
            // Favorites of the same type sort by alias, ignoring case; a null alias sorts before
            // any non-null one.
            if (left.ObjectType.Equals(right.ObjectType))
            {
                return string.Compare(left.ObjectAlias, right.ObjectAlias, true);
            }
            // Any type starting with "U" sorts ahead of every other type. Two different types that
            // both start with "U" return -1 in both directions, so their relative order is not
            // stable.
            if (left.ObjectType.StartsWith("U"))
            {
                return -1;
            }
            if (right.ObjectType.StartsWith("U"))
            {
                return 1;
            }
            // All remaining types sort by type name, ignoring case.
            return string.Compare(left.ObjectType, right.ObjectType, true);
        }

        /// <summary>
        /// Load the collection of followers for a directory object.
        /// </summary>
        /// <typeparam name="T">The type of Follower object to use.</typeparam>
        /// <param name="objectId">The object for which we want followers.</param>
        /// <returns>The followers for an object.</returns>
        internal static List<T> GetFollowers<T>(int? objectId) where T : Follower, new()
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetFollowersProc);
            if (objectId != null)
            {
                parms["@ObjectId"].Value = objectId.Value;
            }
            List<T> followers = new List<T>();
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetFollowersProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    T follower = new T();
                    follower.ObjectId = reader.GetInt32(0);
                    follower.UserId = reader.GetInt32(1);
                    follower.UserName = reader.GetString(2);
                    follower.UserAlias = reader.GetString(3);
                    follower.UserImageId = reader.GetInt32(4);
                    followers.Add(follower);
                }
            }
            return followers;
        }

        /// <summary>
        /// Load the collection of objects a user follows.
        /// </summary>
        /// <typeparam name="T">The type of Following object to use.</typeparam>
        /// <param name="userId">The user whose followings we want.</param>
        /// <returns>The objects the user follows.</returns>
        internal static List<T> GetFollowings<T>(int? userId) where T : Following, new()
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetFollowingsProc);
            if (userId != null)
            {
                parms["@UserId"].Value = userId.Value;
            }
            List<T> followings = new List<T>();
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetFollowingsProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    T following = new T();
                    following.UserId = reader.GetInt32(0);
                    following.ObjectId = reader.GetInt32(1);
                    following.ObjectName = reader.GetString(2);
                    if (!reader.IsDBNull(3))
                    {
                        following.ObjectAlias = reader.GetString(3);
                    }
                    following.ObjectImageId = reader.GetInt32(4);
                    followings.Add(following);
                }
            }
            return followings;
        }
        #endregion        

        #region Directory Object APIs

        /// <summary>
        /// Gets the value of a configuration parameter.
        /// </summary>
        /// <param name="key">The parameter name (case insensitive).</param>
        /// <returns>The configuration value or null if the key is unknowns.</returns>
        internal static string GetConfigInfo(string key)
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetConfigInfoProc);
            parms["@Name"].Value = key;
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetConfigInfoProc, CommandType.StoredProcedure, parms))
            {
                // Both a missing row and a database null return null, so callers cannot tell an
                // unknown key from a null value.
                if (reader.Read() && !reader.IsDBNull(0))
                {
                    return reader.GetString(0);
                }
                return null;
            }
        }

        /// <summary>
        /// Uses an object factory to create the correct type of object.
        /// </summary>
        /// <param name="id">The object's id.</param>
        /// <param name="usecache">If true the DirectoryCache will be checked first.</param>
        /// <returns></returns>
        internal static IDirectoryObject GetDirectoryObject(int id, bool usecache)
        {
            IDirectoryObject object_result = null;
            if (usecache)
            {
                // The cache indexer is checked for null, so a miss falls through to a database
                // load with the default factory.
                object_result = DirectoryCache[id];
                if (object_result != null)
                {
                    return object_result;
                }
            }
            return GetDirectoryObject(null, id);
        }

        /// <summary>
        /// Uses an object factory to create the correct type of object.
        /// </summary>
        /// <param name="name">The object's name.</param>
        /// <param name="usecache">If true the DirectoryCache will be checked first.</param>
        internal static IDirectoryObject GetDirectoryObject(string name, bool usecache)
        {
            IDirectoryObject object_result = null;
            if (usecache)
            {
                object_result = DirectoryCache[name];
                if (object_result != null)
                {
                    return object_result;
                }
            }
            return GetDirectoryObject(null, name);
        }

        /// <summary>
        /// Uses an object factory to create the correct type of object.
        /// </summary>
        /// <param name="shortName">The object's pulse name.</param>
        /// <param name="usecache">If true the DirectoryCache will be checked first.</param>
        internal static IDirectoryObject GetDirectoryObjectShortName(string shortName, bool usecache)
        {
            IDirectoryObject object_result = null;
            // The key is lower-cased to match how CacheDirectoryObject stores short names; a null
            // shortName throws here.
            if (usecache && ShortNameDirectoryCache.TryGetValue(shortName.ToLower(), out object_result))
            {
                return object_result;
            }
            return GetDirectoryObjectShortName(null, shortName);
        }

        /// <summary>
        /// Returns a IDirectoryObjectEx instance for a provided ID.  Checks cache first if we ask it to
        /// </summary>
        /// <param name="id">the items ID</param>
        /// <param name="usecache">if to use cache</param>
        /// <returns>The IDirectoryObjectEx obtained from either cache or factory.</returns>
        internal static IDirectoryObjectEx GetDirectoryObjectEx(int id, bool usecache)
        {
            if (usecache)
            {
                // A cached object that is not an extended object is treated as a miss, so the
                // extended form is loaded from the database instead.
                IDirectoryObjectEx object_result = DirectoryCache[id] as IDirectoryObjectEx;
                if (object_result != null)
                {
                    return object_result;
                }
            }
            return (IDirectoryObjectEx)GetDirectoryObject(DirectoryObjectFactoryExInstance, id);
        }

        /// <summary>
        /// Returns a IDirectoryObjectEx instance for a provided NAME.  Checks cache first if we ask it to
        /// </summary>
        /// <param name="name">the items NAME</param>
        /// <param name="usecache">if to use cache</param>
        /// <returns>The IDirectoryObjectEx obtained from either cache or factory.</returns>
        internal static IDirectoryObjectEx GetDirectoryObjectEx(string name, bool usecache)
        {
            if (usecache)
            {
                IDirectoryObjectEx object_result = DirectoryCache[name] as IDirectoryObjectEx;
                if (object_result != null)
                {
                    return object_result;
                }
            }
            return (IDirectoryObjectEx)GetDirectoryObject(DirectoryObjectFactoryExInstance, name);
        }

        /// <summary>
        /// Returns a IDirectoryObjectEx instance for a provided SHORTNAME.  Checks cache first if we ask it to
        /// </summary>
        /// <param name="shortName">the items SHORTNAME</param>
        /// <param name="usecache">if to use cache</param>
        /// <returns>The IDirectoryObjectEx obtained from either cache or factory.</returns>
        internal static IDirectoryObjectEx GetDirectoryObjectShortNameEx(string shortName, bool usecache)
        {
            IDirectoryObject object_result = null;
            if (usecache && ShortNameDirectoryCache.TryGetValue(shortName.ToLower(), out object_result))
            {
                // A cached plain object is ignored here for the same reason, and the extended form
                // is fetched with the extended factory.
                if (object_result is IDirectoryObjectEx)
                {
                    return (IDirectoryObjectEx)object_result;
                }
            }
            return (IDirectoryObjectEx)GetDirectoryObjectShortName(DirectoryObjectFactoryExInstance, shortName);
        }

        /// <summary>
        /// Loads an object by ID
        /// </summary>
        /// <param name="objectFactory">The factory that will be used to create the object</param>
        /// <param name="id">The database object ID</param>
        /// <returns>A new object of the correct type and its details.</returns>
        internal static IDirectoryObject GetDirectoryObject(IDirectoryObjectFactory objectFactory, int id)
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetDirectoryObjectIdProc);
            parms["@ObjectId"].Value = id;
            return GetDirectoryObject(objectFactory, GetDirectoryObjectIdProc, parms);
        }

        /// <summary>
        /// Loads an object by name
        /// </summary>
        /// <param name="objectFactory">The factory that will be used to create the object</param>
        /// <param name="name">The target object's name</param>
        /// <returns>A new object of the correct type and its details.</returns>
        internal static IDirectoryObject GetDirectoryObject(IDirectoryObjectFactory objectFactory, string name)
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetDirectoryObjectNameProc);
            parms["@ObjectName"].Value = name;
            return GetDirectoryObject(objectFactory, GetDirectoryObjectNameProc, parms);
        }

        /// <summary>
        /// Loads an object by short name
        /// </summary>
        /// <param name="objectFactory">The factory that will be used to create the object</param>
        /// <param name="shortName">The target object's short name</param>
        /// <returns>A new object of the correct type and its details.</returns>
        internal static IDirectoryObject GetDirectoryObjectShortName(IDirectoryObjectFactory objectFactory, string shortName)
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetDirectoryObjectShortNameProc);
            parms["@ShortName"].Value = shortName;
            return GetDirectoryObject(objectFactory, GetDirectoryObjectShortNameProc, parms);
        }

        /// <summary>
        /// Helper method that populates the details of a directory object.
        /// </summary>
        /// <param name="objectFactory">The factory that will be used to create the object</param>
        /// <param name="sp">The stored procedure of which we want results</param>
        /// <param name="parms">Optional IDataParameter collection used to pass the SP information</param>
        /// <returns>A new object of the correct type and its details.</returns>
        internal static IDirectoryObject GetDirectoryObject(IDirectoryObjectFactory objectFactory, string sp, Dictionary<string, IDataParameter> parms)
        {
            if (objectFactory == null)
            {
                // With no factory, plain, non-extended objects are created.
                objectFactory = new DefaultDirectoryObjectFactory();
            }
            // @Full tells the procedure whether to add the extra result sets that only extended
            // objects read below.
            parms["@Full"].Value = objectFactory.IsExtended;
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(sp, CommandType.StoredProcedure, parms))
            {
                if (reader.Read())
                {
                    IDirectoryObject result = null;
                    // Column 7 holds the object type as a byte. Columns 8 to 14 are type-specific,
                    // and column 15 holds the image id in this single-object layout.
                    int selectType = reader.GetByte(7);
                    switch (selectType)
                    {
                        case (int)DirectoryObjectType.Application:
                            Application application = objectFactory.NewApplication();
                            result = application;
                            application.ApplicationType = reader.GetString(8);
                            // An application with a blank URL keeps no endpoint instead of
                            // throwing from the Uri constructor.
                            string url = reader.GetString(14);
                            if (!string.IsNullOrWhiteSpace(url))
                            {
                                application.EndPoint = new Uri(url);
                            }
                            break;
                        case (int)DirectoryObjectType.Asset:
                            Asset asset = objectFactory.NewAsset();
                            result = asset;
                            break;
                        case (int)DirectoryObjectType.User:
                            User user = objectFactory.NewUser();
                            result = user;
                            user.FirstName = reader.GetString(9);
                            user.LastName = reader.GetString(10);
                            if (!reader.IsDBNull(11))
                            {
                                user.Title = reader.GetString(11);
                            }
                            if (!reader.IsDBNull(12))
                            {
                                user.WorkPhone = reader.GetString(12);
                            }
                            if (!reader.IsDBNull(13))
                            {
                                user.MobilePhone = reader.GetString(13);
                            }
                            break;
                        default:
                            Log.WarnFormat("Directory object with unknown type '{0}' found - skipping.", selectType);
                            // An unknown type returns null without caching anything.
                            return null;
                    }

                    result.Id = reader.GetInt32(0);
                    result.Name = reader.GetString(1);
                    result.ShortName = reader.GetString(2);
                    if (!reader.IsDBNull(3))
                    {
                        result.Alias = reader.GetString(3);
                    }
                    result.IsDisabled = reader.GetBoolean(4);
                    result.IsDeleted = reader.GetBoolean(5);
                    if (!reader.IsDBNull(6))
                    {
                        result.OwnerId = reader.GetInt32(6);
                    }
                    result.ImageId = reader.GetInt32(15);
                    IDirectoryObjectEx resultEx = result as IDirectoryObjectEx;
                    //populate if this is a ex object and results have more sets
                    if (resultEx != null && reader.NextResult())
                    {
                        //The next result set is the number of notifications (no reason to make a different object/sp)
                        while (reader.Read())
                        {
                            // If the set has several rows, the last row's value wins.
                            resultEx.NotificationCount = reader.GetInt32(1);
                        }

                        //Now the next result set, bookmarks
                        if (reader.NextResult())
                        {
                            while (reader.Read())
                            {
                                resultEx.BookmarkCount = reader.GetInt32(1);
                            }

                            //Then followings
                            if (reader.NextResult())
                            {
                                while (reader.Read())
                                {
                                    resultEx.AddFollowing(reader.GetInt32(1));
                                }

                                //Then followers
                                if (reader.NextResult())
                                {
                                    while (reader.Read())
                                    {
                                        resultEx.AddFollower(reader.GetInt32(1));
                                    }

                                    //Then favorites
                                    if (reader.NextResult())
                                    {
                                        while (reader.Read())
                                        {
                                            resultEx.AddFavorite(reader.GetInt32(1));
                                        }

                                        //Then favorited
                                        if (reader.NextResult())
                                        {
                                            while (reader.Read())
                                            {
                                                resultEx.AddFavorited(reader.GetInt32(1));
                                            }

                                            //Then Applications
                                            if ((reader.NextResult()) && (resultEx is AssetEx))
                                            {
                                                // Only assets take applications, and this set
                                                // carries the application id in column 0, unlike the
                                                // earlier sets, which use column 1.
                                                while (reader.Read())
                                                {
                                                    ((AssetEx)resultEx).AddApplication(reader.GetInt32(0));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Every object loaded here is cached, whether plain or extended, and replaces
                    // any cached entry with the same id or short name.
                    CacheDirectoryObject(result);
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a list of directory objects, optionally for a single type (for autocomplete or userlists as opposed to a directory page).
        /// Pages are supported.
        /// </summary>
        /// <param name="objectFactory">The factory to use to instantiate the List T</param>
        /// <param name="callerId">An id of a user under whose privilege filters are applied (i.e. only return users and assets I can see (so no super-secret-projects), most filters require this argument, but" +
        /// "type ahead does not, so we can assume that it's an admin asking).</param>
        /// <param name="follwFilter">A follow filter to restrict the results to users or assets followed or not followed by the caller id.</param>
        /// <param name="objectType">An optional type to restrict the results to only a single type.  This field cannot refer to application directory objects.</param>
        /// <param name="nameFilter">An optional filter to apply to the particular fields (id, name) for a type.  
        /// This filter should be mapped as "field like filter".</param>
        /// <param name="page">The 0-based index of the pate to load (null indicates the first and only page).</param>
        /// <param name="pageSize">The number of records to include per page (null indicates all).</param>
        /// <param name="more">True if there are more pages beyond the one specified.</param>
        /// <param name="totalPages">0 is always returns and if extended objects being requested it will return the total number of pages of results</param>
        /// <typeparam name="T">The type of directory returned back</typeparam>
        /// <returns>A list (possibly empty) of objects that match the filter, this list is of type T (assumed but not checked</returns>
        internal static List<IDirectoryObject> GetDirectory(IDirectoryObjectFactory objectFactory, int? callerId, FollowFilter? followFilter,
            DirectoryType? objectType, string nameFilter, int? page, int? pageSize, out bool more, out  int totalPages)
        {
            return GetDirectory(objectFactory, callerId, followFilter, null, objectType, nameFilter, page, pageSize, out more, out  totalPages);
        }

        /// <summary>
        /// Returns a list of directory objects, optionally for a single type (for autocomplete or userlists as opposed to a directory page).
        /// Pages are supported.
        /// </summary>
        /// <param name="objectFactory">The factory to use to instantiate the List T</param>
        /// <param name="callerId">An id of a user under whose privilege filters are applied (i.e. only return users and assets I can see (so no super-secret-projects), most filters require this argument, but" +
        /// "type ahead does not, so we can assume that it's an admin asking).</param>
        /// <param name="follwFilter">A follow filter to restrict the results to users or assets followed or not followed by the caller id.</param>
        /// <param name="favFilter">A favorites filter to restrict the results to users or assets favorited or not favorited.</param>
        /// <param name="objectType">An optional type to restrict the results to only a single type.  This field cannot refer to application directory objects.</param>
        /// <param name="nameFilter">An optional filter to apply to the particular fields (id, name) for a type.  
        /// This filter should be mapped as "field like filter".</param>
        /// <param name="page">The 0-based index of the pate to load (null indicates the first and only page).</param>
        /// <param name="pageSize">The number of records to include per page (null indicates all).</param>
        /// <param name="more">True if there are more pages beyond the one specified.</param>
        /// <param name="totalPages">0 is always returns and if extended objects being requested it will return the total number of pages of results</param>
        /// <typeparam name="T">The type of directory returned back</typeparam>
        /// <returns>A list (possibly empty) of objects that match the filter, this list is of type T (assumed but not checked</returns>
        internal static List<IDirectoryObject> GetDirectory(IDirectoryObjectFactory objectFactory, int? callerId, FollowFilter? followFilter, FavoriteFilter? favFilter,
            DirectoryType? objectType, string nameFilter, int? page, int? pageSize, out bool more, out  int totalPages)
        {
            // Any follow filter other than Everything is relative to a user, so a caller id is
            // required.
            if ((followFilter != null && followFilter.Value != FollowFilter.Everything) && (callerId == null))
            {
                throw new ArgumentNullException("callerId", "When specifying a follow/not followed filter you must supply the id of the calling user");
            }
            if (objectFactory == null)
            {
                objectFactory = new DefaultDirectoryObjectFactory();
            }
            List<IDirectoryObject> result = new List<IDirectoryObject>();
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetDirectoryObjectsProc);
            if (callerId != null)
            {
                parms["@CallerId"].Value = callerId.Value;
            }
            if (objectType != null)
            {
                parms["@ObjectType"].Value = (int)objectType;
            }
            if (followFilter != null)
            {
                parms["@FollowFilter"].Value = (int)followFilter;
            }
            if (favFilter != null)
            {
                parms["@FavoriteFilter"].Value = (int)favFilter;
            }
            if (!string.IsNullOrWhiteSpace(nameFilter))
            {
                // A filter without a leading or trailing % is wrapped to match anywhere. Example:
                // "web" becomes "%web%", while "web%" is sent unchanged as a prefix match.
                if (!nameFilter.StartsWith("%") && !nameFilter.EndsWith("%"))
                {
                    nameFilter = "%" + nameFilter + "%";
                }
                parms["@NameFilter"].Value = nameFilter;
            }
            if (page != null)
            {
                parms["@Page"].Value = page.Value;
            }
            if (pageSize != null)
            {
                parms["@PageSize"].Value = pageSize;
            }
            parms["@Full"].Value = objectFactory.IsExtended;
            // @Pages is an output parameter. It is reset here and can only be read after the
            // reader is closed below.
            parms["@Pages"].Value = DBNull.Value;

            more = false;
            int? limit = null;
            if (pageSize.HasValue && (pageSize.Value > 0))
            {
                limit = pageSize.Value;
            }
            
            //open reader and indicate that we will have more results 
            SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetDirectoryObjectsProc, CommandType.StoredProcedure, parms);
             
            using (reader)
            {
                while (reader.Read())
                {
                    // As with applications, one row past the page size is not loaded and only sets
                    // more to true.
                    if (limit.HasValue && (result.Count >= limit.Value))
                    {
                        more = true;
                        break;
                    }
                    IDirectoryObject directoryObject = null;
                    int selectType = reader.GetByte(7);
                    switch (selectType)
                    {
                        case (int)DirectoryObjectType.Application:
                            Application application = objectFactory.NewApplication();
                            directoryObject = application;
                            application.ApplicationType = reader.GetString(8);
                            string url = reader.GetString(14);
                            if (!string.IsNullOrWhiteSpace(url))
                            {
                                application.EndPoint = new Uri(url);
                            }
                            break;
                        case (int)DirectoryObjectType.Asset:
                            Asset asset = objectFactory.NewAsset();
                            directoryObject = asset;
                            break;
                        case (int)DirectoryObjectType.User:
                            User user = objectFactory.NewUser();
                            directoryObject = user;
                            user.FirstName = reader.GetString(9);
                            user.LastName = reader.GetString(10);
                            if (!reader.IsDBNull(11))
                            {
                                user.Title = reader.GetString(11);
                            }
                            if (!reader.IsDBNull(12))
                            {
                                user.WorkPhone = reader.GetString(12);
                            }
                            if (!reader.IsDBNull(13))
                            {
                                user.MobilePhone = reader.GetString(13);
                            }
                            break;
                        default:
                            Log.WarnFormat("Directory object with unknown type '{0}' found - skipping.", selectType);
                            continue;
                    }
                    directoryObject.Id = reader.GetInt32(0);
                    directoryObject.Name = reader.GetString(1);
                    directoryObject.ShortName = reader.GetString(2);
                    if (!reader.IsDBNull(3))
                    {
                        directoryObject.Alias = reader.GetString(3);
                    }
                    directoryObject.IsDisabled = reader.GetBoolean(4);
                    directoryObject.IsDeleted = reader.GetBoolean(5);
                    if (!reader.IsDBNull(6))
                    {
                        directoryObject.OwnerId = reader.GetInt32(6);
                    }
                    // In the list layout, column 15 is last activity and column 16 is the image
                    // id. This differs from the single-object layout, where column 15 is the image
                    // id.
                    if (directoryObject is IDirectoryObjectEx && !reader.IsDBNull(15))
                    {
                        ((IDirectoryObjectEx)directoryObject).LastActivity = reader.GetDateTime(15);
                    }
                    directoryObject.ImageId = reader.GetInt32(16);
                    // Every listed object is cached, so a directory listing refreshes the cache
                    // for the whole page.
                    CacheDirectoryObject(directoryObject);
                    result.Add(directoryObject);
                }

                //if extended types are returned there will be follow info which must be appended to the objects
                if (objectFactory.IsExtended && reader.NextResult())
                {
                    //create map for all ID to object of type Ex
                    Dictionary<int, IDirectoryObjectEx> exMap = result.OfType<IDirectoryObjectEx>().ToDictionary(exobject => exobject.Id);

                    //append each result to objects in result with flags, de-doc if any performance issues
                    while (reader.Read())
                    {
                        int id = reader.GetInt32(0);
                        IDirectoryObjectEx objectEx;
                        // Rows whose id was not loaded, for example rows beyond the page limit,
                        // are ignored.
                        if (exMap.TryGetValue(id, out objectEx))
                        {
                            objectEx.NotificationCount = reader.GetInt32(1);
                        }
                    }

                    //Now append Bookmark info
                    if (reader.NextResult())
                    {
                        while (reader.Read())
                        {
                            int id = reader.GetInt32(0);
                            IDirectoryObjectEx objectEx;
                            if (exMap.TryGetValue(id, out objectEx))
                            {
                                objectEx.BookmarkCount = reader.GetInt32(1);
                            }
                        }

                        //Now append All Followings info (

                        if (reader.NextResult())
                        {
                            // lastHit avoids a lookup for consecutive rows of the same object and
                            // carries over between result sets. Rows need not be grouped by id for
                            // correctness, only for speed.
                            IDirectoryObjectEx lastHit = null;
                            while (reader.Read())
                            {
                                int id = reader.GetInt32(0);
                                if ((lastHit != null && lastHit.Id == id) || exMap.TryGetValue(id, out lastHit))
                                {
                                    lastHit.AddFollowing(reader.GetInt32(1));
                                }
                            }

                            //Now followers info
                            if (reader.NextResult())
                            {
                                while (reader.Read())
                                {
                                    int id = reader.GetInt32(0);
                                    if ((lastHit != null && lastHit.Id == id) || exMap.TryGetValue(id, out lastHit))
                                    {
                                        lastHit.AddFollower(reader.GetInt32(1));
                                    }
                                }

                                //Now favorites info
                                if (reader.NextResult())
                                {
                                    while (reader.Read())
                                    {
                                        int id = reader.GetInt32(0);
                                        if ((lastHit != null && lastHit.Id == id) || exMap.TryGetValue(id, out lastHit))
                                        {
                                            lastHit.AddFavorite(reader.GetInt32(1));
                                        }
                                    }

                                    //Now favorited info
                                    if (reader.NextResult())
                                    {
                                        while (reader.Read())
                                        {
                                            int id = reader.GetInt32(0);
                                            if ((lastHit != null && lastHit.Id == id) || exMap.TryGetValue(id, out lastHit))
                                            {
                                                lastHit.AddFavorited(reader.GetInt32(1));
                                            }
                                        }

                                        //Now Applications info (allow jumping since there may be many more rows here
                                        if (reader.NextResult())
                                        {
                                            while (reader.Read())
                                            {
                                                int id = reader.GetInt32(0);
                                                if ((lastHit != null && lastHit.Id == id) || exMap.TryGetValue(id, out lastHit))
                                                {
                                                    // Application links are applied only to assets; rows
                                                    // for other object types are skipped.
                                                    if (lastHit is AssetEx)
                                                    {
                                                        ((AssetEx)lastHit).AddApplication(reader.GetInt32(1));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }   //close the reader

            object pagevalue = parms["@Pages"].Value;
            // When the procedure leaves @Pages unset or non-integer, one page is reported.
            totalPages = pagevalue is int ? (int)pagevalue : 1;
            return result;
        }

        /// <summary>
        /// Gets the version of the database from the database (using the database's version code).
        /// </summary>
        /// <returns></returns>
        internal static string GetDatabaseVersion(PulseConnectionString connectionInfo)
        {
            if (connectionInfo == null)
            {
                // A null connection uses the service's configured connection string.
                connectionInfo = new PulseConnectionString(Melretro.Newsfeed.Service.Properties.Settings.Default.PulseConnectionString);
            }

            using (SqlConnection conn = new SqlConnection(connectionInfo.ConnectionString))
            {
                conn.Open();
                using (SqlCommand command = conn.CreateCommand())
                {
                    command.CommandText = "select dbo.fn_GetDatabaseVersion()";
                    command.CommandType = CommandType.Text;
                    string result = (string)command.ExecuteScalar();
                    return (string) command.ExecuteScalar();
                }
            }
        }
        /// <summary>
        /// Returns a list of databases and replication information about those databases.
        /// </summary>
        /// <returns>The set of database servers to add.</returns>
        public static IDictionary<string, bool> GetDatabases(PulseConnectionString connectionInfo)
        {
            if (connectionInfo == null)
            {
                throw new ArgumentNullException("connectionInfo");
            }

            Dictionary<string, bool> results = new Dictionary<string, bool>();

            using (SqlConnection conn = new SqlConnection(connectionInfo.ConnectionString))
            {
                conn.Open();
                ServerVersion version = new ServerVersion(conn.ServerVersion);

                StringBuilder sql = new StringBuilder();
                string distributorStatement;
                // Major versions below 9 have no master.sys.databases view, so the older
                // sysdatabases table is queried instead.
                if (version.Major < 9)
                {
                    // The name of the master, model, msdb, and tempdb databases 
                    //   must produce true in the distributor column
                    distributorStatement = "cast(case when name in ('master','model','msdb','tempdb') then 1 else category & 16 end as bit)"; 
                    // Both branches force the system databases to report true in the second
                    // column.
                    sql.AppendFormat("select name, {0} as [is_distributor] from sysdatabases", distributorStatement);
                }
                else
                {
                    // The name of the master, model, msdb, and tempdb databases 
                    //   must produce true in the distributor column
                    distributorStatement = "cast(case when name in ('master','model','msdb','tempdb') then 1 else is_distributor end as bit)";
                    sql.AppendFormat("select name, {0} from master.sys.databases", distributorStatement);
                }
                using (SqlCommand command = new SqlCommand(sql.ToString(), conn))
                {
                    command.CommandType = CommandType.Text;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string database = reader.GetString(0);
                            // Dictionary.Add throws on a repeated name; the names come from the
                            // server's own database catalog.
                            results.Add(database, reader.GetBoolean(1));
                        }
                    }
                }
            }
            return results;
        }
        #endregion

        /// <summary>
        /// Gets an image create in the wizzard.
        /// </summary>
        /// <param name="imageId">The image to obtain from the app database.</param>
        /// <param name="objectId">The object to obtain the image for from the app database.</param>
        /// <param name="defaultImage">On input indicates whether the object should fall back to the object's typed image.  On output 
        /// it will be set to false if no image for the object was found.</param>
        /// <returns>The correct image of asset ?</returns>
        internal static ImageData GetImage(int? imageId, int? objectId, ref bool defaultImage)
        {
            ImageData result = null;

            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetImageProc);
            // A null id is passed as a null parameter value rather than DBNull.
            parms["@ImageId"].Value = imageId == null ? null : (object)imageId.Value;
            parms["@ObjectId"].Value = objectId == null ? null : (object)objectId.Value;
            // @ObjectType is an output parameter the procedure can fill with the object's type.
            // That type is only used when no image row is found.
            parms["@ObjectType"].Value = DBNull.Value;
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetImageProc, CommandType.StoredProcedure, parms))
            {
                if (reader.Read())
                {
                    // Finding a stored image clears defaultImage, so callers can tell a stored
                    // image from a fallback.
                    defaultImage = false;
                    System.Data.SqlTypes.SqlBinary bytes = reader.GetSqlBinary(2);
                    result = new ImageData
                    {
                        ImageId = reader.GetInt32(0),
                        ImageType = (ImageType)reader.GetByte(1),
                        Data = bytes.Value
                    };                    
                }
            }
            if (result == null)
            {
                DirectoryObjectType? defaultType = null;
                // Image ids below 100 are read directly as a DirectoryObjectType value and used
                // for a built-in image when no row is found. Example: image id 2 with no row maps
                // to type 2.
                if ((imageId != null) && (imageId.Value < 100))
                {
                    defaultType = (DirectoryObjectType)(byte)imageId.Value;
                }
                // When the caller asked for the typed fallback, the type reported by the procedure
                // overrides the one derived from the image id.
                if (defaultImage)
                {
                    object impliedtype = parms["@ObjectType"].Value;
                    if ((impliedtype != null) && (impliedtype != DBNull.Value))
                    {
                        defaultType = (DirectoryObjectType)(byte)impliedtype;
                    }
                }
                if (defaultType != null)
                {
                    result = GetDefaultImage(defaultType.Value); ;
                }
            }
            return result;
        }

        /// <summary>
        /// Only the three known object types get an embedded PNG; any other type returns null. The
        /// resource names must match resources embedded in the entry assembly.
        /// </summary>
        internal static ImageData GetDefaultImage(DirectoryObjectType objectType)
        {
            ImageData result = null;
            string resource = null;
            switch (objectType)
            {
                case DirectoryObjectType.Application:
                    resource = "Melretro.Newsfeed.Service.Resources.SQLdmLogo64.png";
                    break;
                case DirectoryObjectType.Asset:
                    resource = "Melretro.Newsfeed.Service.Resources.Server48.png";
                    break;
                case DirectoryObjectType.User:
                    resource = "Melretro.Newsfeed.Service.Resources.User64.png";
                    break;
            }
            if (!string.IsNullOrEmpty(resource))
            {
                result = new ImageData();
                using (System.IO.Stream image = entry.GetManifestResourceStream(resource))
                {
                    result.Data = new byte[image.Length];
                    // The array is sized to the stream length, and a single Read call fills it.
                    image.Read(result.Data, 0, result.Data.Length);
                }
                result.ImageType = ImageType.Png;
            }
            return result;
        }

        #region Activity APIs

        /// <summary>
        /// Gets a wall for a directory object.
        /// </summary>
        /// <param name="userId">The current user.</param>
        /// <param name="directoryObject">The directory object (i.e. wall) requested.</param>
        /// <param name="storyCount">The number of stories to return with full text.</param>
        /// <param name="storyCursorListSize">The number of stories to return with story ids only (for paging).</param>
        /// <param name="commentTailCount">The number of comments per story.</param>
        /// <param name="storyCursorList">Out param of stories ids available (for infinite paging).</param>
        /// <param name="storyListRetrieved">The time when the story list was retrieved (for infinite paging).</param>
        /// <param name="order">Ascending or descending order (chronological/reverse chronological).</param>
        /// <param name="filter">Bit flag filters (i.e. no asset news, etc.).</param>
        /// <returns></returns>
        public static List<Story> GetWall(int userId, int directoryObject, int storyCount, int storyCursorListSize,
            int commentTailCount, StoryOrder order, WallFilter filter, out  int[] storyCursorList, out  DateTime storyListRetrieved)
        {
            // Results come back as up to five result sets in this order: cursor post ids, full
            // stories, comments, post followers, comment likes. Each set is read only if all
            // earlier ones exist.
            List<int> subjectIds = new List<int>(storyCursorListSize);
            List<Story> result = new List<Story>();
            Dictionary<int, Story> StoryMap = new Dictionary<int, Story>();
            Dictionary<int, StoryComment> CommentMap = new Dictionary<int, StoryComment>();
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetWallProc);
            parms["@UserId"].Value = userId;
            parms["@ObjectId"].Value = directoryObject;
            parms["@StoryCount"].Value = storyCount;
            parms["@StoryIdCount"].Value = storyCursorListSize;
            parms["@CommentCount"].Value = commentTailCount;
            parms["@Filter"].Value = (int)filter;
            parms["@UTC"].Value = DBNull.Value;
            Story story = null;
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetWallProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    subjectIds.Add(reader.GetInt32(0));
                }
                Log.VerboseFormat("Loaded {0} post id(s).", subjectIds.Count);
                if (reader.NextResult())
                {
                    while (reader.Read())
                    {
                        story = LoadStory(reader);
                        result.Add(story);
                        // Dictionary.Add throws if the procedure returns the same post twice.
                        StoryMap.Add(story.PostId, story);
                    }
                    Log.VerboseFormat("Loaded {0} posts(s).", StoryMap.Count);
                    if (reader.NextResult())
                    {
                        while (reader.Read())
                        {
                            if (reader.FieldCount == 1)
                            {
                                // This check is not necessary for this procedure,
                                //   but prevents a bug in the procedure, 
                                //   from causing a bug in the service.
                                //   The procedure appends a record that has one column with value of 0 to the
                                //   last record set.  Naughty appending of a record to other's results!!
                                break;
                            }

                            StoryComment comment = LoadComment(reader);
                            // story still points at the last story loaded, so comments grouped by
                            // post reuse it without a lookup. Comments whose post is not in the
                            // story set are dropped.
                            if ((story == null) || (story.PostId != comment.PostId))
                            {
                                if (StoryMap.TryGetValue(comment.PostId, out story))
                                {
                                    // CommentMap.Add throws on a repeated comment id. The map is
                                    // later used to attach likes.
                                    CommentMap.Add(comment.CommentId, comment);
                                    story.AddComment(comment);
                                }
                            }
                            else
                            {
                                CommentMap.Add(comment.CommentId, comment);
                                story.AddComment(comment);
                            }
                        }
                        if (reader.NextResult())
                        {
                            LoadPostFollowers(reader, StoryMap);
                            if (reader.NextResult())
                            {
                                LoadCommentLikes(reader, StoryMap, CommentMap);
                            }
                        }
                    }
                }
            }
            // @UTC is an output parameter, readable only after the reader is disposed. The cast
            // throws if the procedure leaves it null.
            storyListRetrieved = (DateTime)parms["@UTC"].Value;
            //fix up links
            foreach (Story ss in result)
            {
                // Comments are sorted only when some were requested, but links are always fixed
                // up.
                if (commentTailCount > 0)
                {
                    ss.SortComments(StoryComment.AscendingStoryCommentComparison);
                }
                ss.FixupComments();
            }
            storyCursorList = subjectIds.ToArray();
            return result;
        }

        /// <summary>
        /// Gets a most recent news for a user.
        /// </summary>
        /// <param name="userId">The current user.</param>
        /// <param name="storyCount">The number of stories to return with full text.</param>
        /// <param name="storyCursorListSize">The number of stories to return with story ids only (for paging).</param>
        /// <param name="commentTailCount">The number of comments per story.</param>
        /// <param name="storyCursorList">Out param of stories ids available (for infinite paging).</param>
        /// <param name="storyListRetrieved">The time when the story list was retrieved (for infinite paging).</param>
        /// <param name="filter">Bit flag filters (i.e. no asset news, etc.).</param>
        /// <returns></returns>
        public static List<Story> GetMostRecentNews(int userId, int storyCount, int storyCursorListSize,
            int commentTailCount, MostRecentFilter filter, out  int[] storyCursorList, out  DateTime storyListRetrieved)
        {
            // This method follows the same five result-set layout and reading rules as GetWall.
            List<int> subjectIds = new List<int>(storyCursorListSize);
            List<Story> result = new List<Story>();
            Dictionary<int, Story> StoryMap = new Dictionary<int, Story>();
            Dictionary<int, StoryComment> CommentMap = new Dictionary<int, StoryComment>();
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetMostRecentNewsProc);
            parms["@UserId"].Value = userId;
            parms["@StoryCount"].Value = storyCount;
            parms["@StoryIdCount"].Value = storyCursorListSize;
            parms["@CommentCount"].Value = commentTailCount;
            parms["@Filter"].Value = (int)filter;
            parms["@UTC"].Value = DBNull.Value;
            Story story = null;
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetMostRecentNewsProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    subjectIds.Add(reader.GetInt32(0));
                }
                Log.VerboseFormat("Loaded {0} post id(s).", subjectIds.Count);
                if (reader.NextResult())
                {
                    while (reader.Read())
                    {
                        story = LoadStory(reader);
                        result.Add(story);
                        StoryMap.Add(story.PostId, story);
                    }
                    Log.VerboseFormat("Loaded {0} posts(s).", StoryMap.Count);
                    if (reader.NextResult())
                    {
                        while (reader.Read())
                        {
                            if (reader.FieldCount == 1)
                            {
                                // This check is not necessary for this procedure,
                                //   but prevents a bug in the procedure, 
                                //   from causing a bug in the service.
                                //   The procedure appends a record that has one column with value of 0 to the
                                //   last record set.  Naughty appending of a record to other's results!!
                                break;
                            }

                            StoryComment comment = LoadComment(reader);
                            if ((story == null) || (story.PostId != comment.PostId))
                            {
                                if (StoryMap.TryGetValue(comment.PostId, out story))
                                {
                                    CommentMap.Add(comment.CommentId, comment);
                                    story.AddComment(comment);
                                }
                            }
                            else
                            {
                                CommentMap.Add(comment.CommentId, comment);
                                story.AddComment(comment);
                            }
                        }
                        if (reader.NextResult())
                        {
                            LoadPostFollowers(reader, StoryMap);
                            if (reader.NextResult())
                            {
                                LoadCommentLikes(reader, StoryMap, CommentMap);
                            }
                        }
                    }
                }
            }
            storyListRetrieved = (DateTime)parms["@UTC"].Value;
            //fix up links
            foreach (Story ss in result)
            {
                if (commentTailCount > 0)
                {
                    ss.SortComments(StoryComment.AscendingStoryCommentComparison);
                }
                ss.FixupComments();
            }
            storyCursorList = subjectIds.ToArray();
            return result;
        }

        /// <summary>
        /// Get's the global top news for a specified user
        /// </summary>
        /// <param name="userId">Id of the user requesting top news</param>
        /// <param name="storyCount">number of full stories</param>
        /// <param name="storyCursorListSize">number of post ids to gather</param>
        /// <param name="commentTailCount">number of comments per story</param>
        /// <param name="storyCursorList">sent back to the user to continue paging</param>
        /// <returns>a list of top posts by activity/date</returns>
        public static List<Story> GetTopNews(int userId, int storyCount, int storyCursorListSize, int commentTailCount,
           out  int[] storyCursorList)
        {
            // This method uses the same result-set layout as GetWall but has no @UTC output, so no
            // retrieval time is returned.
            List<int> subjectIds = new List<int>(storyCursorListSize);
            List<Story> result = new List<Story>();
            Dictionary<int, Story> StoryMap = new Dictionary<int, Story>();
            Dictionary<int, StoryComment> CommentMap = new Dictionary<int, StoryComment>();
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetTopNewsProc);
            parms["@CallerId"].Value = userId;
            parms["@StoryCount"].Value = storyCount;
            parms["@StoryIdCount"].Value = storyCursorListSize;
            parms["@CommentCount"].Value = commentTailCount;

            Story story = null;
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetTopNewsProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    subjectIds.Add(reader.GetInt32(0));
                }
                Log.VerboseFormat("Loaded {0} post id(s).", subjectIds.Count);
                if (reader.NextResult())
                {
                    while (reader.Read())
                    {
                        story = LoadStory(reader);
                        result.Add(story);
                        StoryMap.Add(story.PostId, story);
                    }
                    Log.VerboseFormat("Loaded {0} posts(s).", StoryMap.Count);
                    if (reader.NextResult())
                    {
                        while (reader.Read())
                        {
                            if (reader.FieldCount == 1)
                            {
                                // This check is not necessary for this procedure,
                                //   but prevents a bug in the procedure, 
                                //   from causing a bug in the service.
                                //   The procedure appends a record that has one column with value of 0 to the
                                //   last record set.  Naughty appending of a record to other's results!!
                                break;
                            }

                            StoryComment comment = LoadComment(reader);
                            if ((story == null) || (story.PostId != comment.PostId))
                            {
                                if (StoryMap.TryGetValue(comment.PostId, out story))
                                {
                                    CommentMap.Add(comment.CommentId, comment);
                                    story.AddComment(comment);
                                }
                            }
                            else
                            {
                                CommentMap.Add(comment.CommentId, comment);
                                story.AddComment(comment);
                            }
                        }
                        if (reader.NextResult())
                        {
                            LoadPostFollowers(reader, StoryMap);
                            if (reader.NextResult())
                            {
                                LoadCommentLikes(reader, StoryMap, CommentMap);
                            }
                        }
                    }
                }
            }

            //fix up links
            foreach (Story ss in result)
            {
                if (commentTailCount > 0)
                {
                    ss.SortComments(StoryComment.AscendingStoryCommentComparison);
                }
                ss.FixupComments();
            }
            storyCursorList = subjectIds.ToArray();
            return result;
        }

        /// <summary>
        /// Searches Posts depending on the filters provided.
        /// </summary>
        /// <param name="userId">The current user.</param>
        /// <param name="searchFilter">A string to search for.</param>
        /// <param name="postFilter">The type of posts to search.</param>
        /// <param name="followFilter">Where the scope of the search is</param>
        /// <param name="storyCount">The number of stories to return with full text.</param>
        /// <param name="storyCursorListSize">The number of stories to return with story ids only (for paging).</param>
        /// <param name="commentTailCount">The number of comments per story.</param>
        /// <param name="storyCursorList">Out param of stories ids available (for infinite paging).</param>
        /// <param name="storyListRetrieved">The time when the story list was retrieved (for infinite paging).</param>
        /// <returns></returns>
        public static List<Story> SearchStories(int userId, string searchFilter,
            PostSearchFilter postFilter, FollowSearchFilter followFilter, int storyCount,
            int storyCursorListSize, int commentTailCount, out  int[] storyCursorList,
            out  DateTime storyListRetrieved)
        {
            // This method uses the same five result-set layout as GetWall. The search text is
            // passed unchanged, with no % wrapping.
            List<int> subjectIds = new List<int>(storyCursorListSize);
            List<Story> result = new List<Story>();
            Dictionary<int, Story> StoryMap = new Dictionary<int, Story>();
            Dictionary<int, StoryComment> CommentMap = new Dictionary<int, StoryComment>();
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(SearchStoriesProc);
            parms["@CallerId"].Value = userId;
            parms["@SearchFor"].Value = searchFilter;
            parms["@PostFilter"].Value = (int)postFilter;
            parms["@FollowFilter"].Value = (int)followFilter;
            parms["@StoryCount"].Value = storyCount;
            parms["@StoryIdCount"].Value = storyCursorListSize;
            parms["@CommentCount"].Value = commentTailCount;
            parms["@UTC"].Value = DBNull.Value;
            Story story = null;
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(SearchStoriesProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    subjectIds.Add(reader.GetInt32(0));
                }
                Log.VerboseFormat("Loaded {0} post id(s).", subjectIds.Count);
                if (reader.NextResult())
                {
                    while (reader.Read())
                    {
                        story = LoadStory(reader);
                        result.Add(story);
                        StoryMap.Add(story.PostId, story);
                    }
                    Log.VerboseFormat("Loaded {0} posts(s).", StoryMap.Count);
                    if (reader.NextResult())
                    {
                        while (reader.Read())
                        {
                            if (reader.FieldCount == 1)
                            {
                                // This check is not necessary for this procedure,
                                //   but prevents a bug in the procedure, 
                                //   from causing a bug in the service.
                                //   The procedure appends a record that has one column with value of 0 to the
                                //   last record set.  Naughty appending of a record to other's results!!
                                break;
                            }

                            StoryComment comment = LoadComment(reader);
                            if ((story == null) || (story.PostId != comment.PostId))
                            {
                                if (StoryMap.TryGetValue(comment.PostId, out story))
                                {
                                    CommentMap.Add(comment.CommentId, comment);
                                    story.AddComment(comment);
                                }
                            }
                            else
                            {
                                CommentMap.Add(comment.CommentId, comment);
                                story.AddComment(comment);
                            }
                        }
                        if (reader.NextResult())
                        {
                            LoadPostFollowers(reader, StoryMap);
                            if (reader.NextResult())
                            {
                                LoadCommentLikes(reader, StoryMap, CommentMap);
                            }
                        }
                    }
                }
            }
            storyListRetrieved = (DateTime)parms["@UTC"].Value;
            //fix up links
            foreach (Story ss in result)
            {
                if (commentTailCount > 0)
                {
                    ss.SortComments(StoryComment.AscendingStoryCommentComparison);
                }
                ss.FixupComments();
            }
            storyCursorList = subjectIds.ToArray();
            return result;
        }

        /// <summary>
        /// Gets a most recent news for a user.
        /// </summary>
        /// <param name="userId">The current user.</param>
        /// <param name="storyCount">The number of stories to return with full text.</param>
        /// <param name="storyCursorListSize">The number of stories to return with story ids only (for paging).</param>
        /// <param name="commentTailCount">The number of comments per story.</param>
        /// <param name="storyCursorList">Out param of stories ids available (for infinite paging).</param>
        /// <param name="storyListRetrieved">The time when the story list was retrieved (for infinite paging).</param>
        /// <param name="order">They way to sort the results.</param>
        /// <returns></returns>
        public static List<Story> GetBookmarkedStories(int userId, int storyCount, int storyCursorListSize,
            int commentTailCount, StoryOrder order, out  int[] storyCursorList, out  DateTime storyListRetrieved)
        {
            // This method uses the same five result-set layout as GetWall, except that @Order
            // controls the sort order.
            List<int> subjectIds = new List<int>(storyCursorListSize);
            List<Story> result = new List<Story>();
            Dictionary<int, Story> StoryMap = new Dictionary<int, Story>();
            Dictionary<int, StoryComment> CommentMap = new Dictionary<int, StoryComment>();
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetBookmarkedStoriesProc);
            parms["@UserId"].Value = userId;
            parms["@StoryCount"].Value = storyCount;
            parms["@StoryIdCount"].Value = storyCursorListSize;
            parms["@CommentCount"].Value = commentTailCount;
            parms["@Order"].Value = (int)order;
            parms["@UTC"].Value = DBNull.Value;
            Story story = null;
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetBookmarkedStoriesProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    subjectIds.Add(reader.GetInt32(0));
                }
                if (reader.NextResult())
                {
                    while (reader.Read())
                    {
                        story = LoadStory(reader);
                        result.Add(story);
                        StoryMap.Add(story.PostId, story);
                    }
                    if (reader.NextResult())
                    {
                        while (reader.Read())
                        {
                            if (reader.FieldCount == 1)
                            {
                                // This check is not necessary for this procedure,
                                //   but prevents a bug in the procedure, 
                                //   from causing a bug in the service.
                                //   The procedure appends a record that has one column with value of 0 to the
                                //   last record set.  Naughty appending of a record to other's results!!
                                break;
                            }

                            StoryComment comment = LoadComment(reader);
                            if ((story == null) || (story.PostId != comment.PostId))
                            {
                                if (StoryMap.TryGetValue(comment.PostId, out story))
                                {
                                    CommentMap.Add(comment.CommentId, comment);
                                    story.AddComment(comment);
                                }
                            }
                            else
                            {
                                CommentMap.Add(comment.CommentId, comment);
                                story.AddComment(comment);
                            }
                        }
                        if (reader.NextResult())
                        {
                            LoadPostFollowers(reader, StoryMap);
                            if (reader.NextResult())
                            {
                                LoadCommentLikes(reader, StoryMap, CommentMap);
                            }
                        }
                    }
                }
            }
            storyListRetrieved = (DateTime)parms["@UTC"].Value;

            //fix up links
            foreach (Story ss in result)
            {
                if (commentTailCount > 0)
                {
                    ss.SortComments(StoryComment.AscendingStoryCommentComparison);
                }
                ss.FixupComments();
            }
            storyCursorList = subjectIds.ToArray();
            return result;
        }

        /// <summary>
        /// Get summary details on story id's provided
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="summaryStoryIds">a story collection to grab summaries for</param>
        /// <param name="commentTailCount">the amount of comments to grab from each story</param>
        /// <param name="completeStoryIds">a story collection to grab full details for (from cache, if possible)</param>
        /// <param name="storyListRetrieved">The time the story list was originally retrieved</param>
        public static List<Story> GetStorySummaries(int userId, IEnumerable<int> summaryStoryIds,
            int commentTailCount, IEnumerable<int> completeStoryIds, DateTime? storyListRetrieved)
        {
            #region Get Story Complete and Summary Details from DBOps

            List<Story> result = new List<Story>();
            Dictionary<int, Story> StoryMap = new Dictionary<int, Story>();
            Dictionary<int, StoryComment> CommentMap = new Dictionary<int, StoryComment>();
            Dictionary<string, IDataParameter> parms;

            {
                // A set of story identifiers mapped to the ordinal position in the set of identifiers.
                Dictionary<int, int> reorderMap = new Dictionary<int, int>();

                // A set of story identifiers, formatted as xml.
                StringBuilder storyIdXml = new StringBuilder();
                // XmlWriter over a StringBuilder writes a UTF-16 declaration, which the XML
                // parameter must accept.
                using (XmlWriter xml = XmlWriter.Create(storyIdXml))
                {
                    xml.WriteStartDocument();
                    xml.WriteStartElement("Esses");

                    // Generate the story identifiers for stories previously retrieved.  
                    //
                    // Stories are generated by naming the element "C".
                    if (completeStoryIds != null)
                    {
                        // Ids are deduplicated across both lists, and complete ids always come
                        // first. Example: complete [5,7] and summary [7,9] give positions 5→0,
                        // 7→1, 9→2 and elements C 5, C 7, S 9.
                        foreach (var id in completeStoryIds.Where(id => !reorderMap.ContainsKey(id)))
                        {
                            reorderMap.Add(id, reorderMap.Count);
                            xml.WriteStartElement("C");
                            xml.WriteAttributeString("id", id.ToString(CultureInfo.InvariantCulture));
                            xml.WriteEndElement();
                        }
                    }

                    // Generate the story identifiers for new stories.  
                    //
                    // Stories are generated by naming the element "S".
                    if (summaryStoryIds != null)
                    {
                        foreach (var id in summaryStoryIds.Where(id => !reorderMap.ContainsKey(id)))
                        {
                            reorderMap.Add(id, reorderMap.Count);
                            xml.WriteStartElement("S");
                            xml.WriteAttributeString("id", id.ToString(CultureInfo.InvariantCulture));
                            xml.WriteEndElement();
                        }
                    }

                    xml.WriteEndElement();
                    xml.WriteEndDocument();
                }

                parms = GetSPParameterSet(GetStorySummariesProc);
                parms["@UserId"].Value = userId;
                parms["@StoryIdXML"].Value = storyIdXml.ToString();
                parms["@CommentCount"].Value = commentTailCount;
                parms["@UTC"].Value = DBNull.Value;
                // With no retrieval time, @UTC stays DBNull and the procedure chooses its own
                // time.
                if (storyListRetrieved != null)
                {
                    parms["@UTC"].Value = storyListRetrieved.Value;
                }

                Story story = null;
                // Unlike the feed methods, there is no cursor id set here; stories start in the
                // first result set.
                using (var reader = (SqlDataReader)ExecuteDataReader(GetStorySummariesProc, CommandType.StoredProcedure, parms))
                {
                    while (reader.Read())
                    {
                        story = LoadStory(reader);
                        result.Add(story);

                        StoryMap.Add(story.PostId, story);
                    }

                    if (reader.NextResult())
                    {
                        while (reader.Read())
                        {
                            if (reader.FieldCount == 1)
                            {
                                // This check is not necessary for this procedure,
                                //   but prevents a bug in the procedure, 
                                //   from causing a bug in the service.
                                //   The procedure appends a record that has one column with value of 0 to the
                                //   last record set.  Naughty appending of a record to other's results!!
                                break;
                            }

                            StoryComment comment = LoadComment(reader);

                            if ((story == null) || (story.PostId != comment.PostId))
                            {
                                if (StoryMap.TryGetValue(comment.PostId, out story))
                                {
                                    CommentMap.Add(comment.CommentId, comment);
                                    story.AddComment(comment);
                                }
                            }
                            else
                            {
                                CommentMap.Add(comment.CommentId, comment);
                                story.AddComment(comment);
                            }
                        }

                        if (reader.NextResult())
                        {
                            LoadPostFollowers(reader, StoryMap);

                            if (reader.NextResult())
                            {
                                LoadCommentLikes(reader, StoryMap, CommentMap);
                            }
                        }
                    }
                }

                // Ensure a stable sort order for all stories
                foreach (Story tempStory in result)
                {
                    // sort comments
                    tempStory.SortComments(StoryComment.AscendingStoryCommentComparison);

                    // fix up comment links
                    tempStory.FixupComments();
                }

                // sort stories in new descending order
                result.Sort(new StorySummaryOrderer(reorderMap));
            }

            #endregion Get Story Complete and Summary Details from DBOps

            return result;
        }

        /// <summary>
        /// Gets a story by id.
        /// </summary>
        /// <param name="userId">The current user.</param>
        /// <param name="postId">The subject id.</param>
        /// <returns>Details of the story.</returns>
        internal static Story GetStory(int userId, int postId)
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetStoryProc);
            parms["@UserId"].Value = userId;
            parms["@PostId"].Value = postId;

            Story result = null;
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetStoryProc, CommandType.StoredProcedure, parms))
            {
                // LoadFullStory returns null when the procedure yields no story row.
                result = LoadFullStory(reader);
            }

            if (result != null)
            {
                // sort comments
                result.SortComments(StoryComment.AscendingStoryCommentComparison);
                // fix up comment links
                result.FixupComments();
            }

            return result;
        }

        /// <summary>
        /// Gets a story by id.
        /// </summary>
        /// <param name="userId">The current user.</param>
        /// <param name="postId">The subject id.</param>
        /// <param name="commentTailCount">The number of comments per story.</param>
        /// <param name="filter">Filters to restrict activity (i.e. Only show me mentions).</param>
        /// <param name="moreComments">True if they are more comments not returned in the tail.</param>
        /// <returns>Details of the story.</returns>
        internal static Story GetStory(int userId, int postId, int commentTailCount, ActivityFilter filter, out bool moreComments)
        {
            return GetStory(userId, postId, null, commentTailCount, filter, out  moreComments);
        }

        /// <summary>
        /// Gets a story's details.
        /// </summary>
        /// <param name="userId">The current user.</param>
        /// <param name="postId">The story post id.</param>
        /// <param name="tailCommentId">The id of the first comment to return, it will be return inclusively.  
        /// If no comment is specified the contents of the post's wall is filled to commentTailCount.</param>
        /// <param name="commentTailCount">The number of comments to return.</param>
        /// <param name="filter">The activity filter to use.</param>
        /// <param name="moreComments">True if there are more comments in the tail.</param>
        /// <returns></returns>
        internal static Story GetStory(int userId, int postId, int? tailCommentId, int commentTailCount, ActivityFilter filter, out bool moreComments)
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetStoryPagedProc);
            parms["@UserId"].Value = userId;
            parms["@PostId"].Value = postId;

            if (tailCommentId != null)
            {
                // Without a tail comment id, the parameter keeps its default and the procedure
                // fills from the latest comments.
                parms["@TailCommentId"].Value = tailCommentId.Value;
            }
            parms["@CommentCount"].Value = commentTailCount;
            parms["@Filter"].Value = (int)filter;
            parms["@More"].Value = DBNull.Value;

            Story result = null;
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetStoryPagedProc, CommandType.StoredProcedure, parms))
            {
                result = LoadFullStory(reader);
            }

            if (result != null)
            {
                if (commentTailCount > 0)
                {
                    // sort comments
                    result.SortComments(StoryComment.AscendingStoryCommentComparison);
                }
                // fix up comment links
                result.FixupComments();
            }

            // @More is read only after the reader is disposed, and the cast throws if it is still
            // null.
            moreComments = (bool)parms["@More"].Value;

            return result;
        }

        /// <summary>
        /// Gets a set of story comments in a wall/story context.
        /// </summary>
        /// <param name="restartCommentId">Inclusive id to start at.</param>
        /// <param name="numberComments">The number of comments to return in one shot.</param>
        /// <param name="filter">Activity filter for results.</param>
        /// <param name="moreComments">True if there are more available comments.</param>
        /// <returns>The requested list of comments.</returns>
        internal static List<StoryComment> GetStoryComments(int restartCommentId, int numberComments,
            ActivityFilter filter, out  bool moreComments)
        {
            return GetStoryComments(restartCommentId, numberComments, filter, false, out moreComments);
        }

        /// <summary>
        /// Gets a set of story comments in a wall/story context.
        /// </summary>
        /// <param name="restartCommentId">Inclusive id to start at or after.</param>
        /// <param name="numberComments">The number of comments to return in one shot.</param>
        /// <param name="filter">Activity filter for results.</param>
        /// <param name="inclusive">Indicates whether to start the results with the restart comment or with the id immediately after.</param>
        /// <param name="moreComments">True if there are more available comments.</param>
        /// <returns>The requested list of comments.</returns>
        internal static List<StoryComment> GetStoryComments(int restartCommentId, int numberComments,
            ActivityFilter filter, bool inclusive, out  bool moreComments)
        {
            List<StoryComment> result = new List<StoryComment>();
            Dictionary<int, StoryComment> CommentMap = new Dictionary<int, StoryComment>();
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetStoryCommentsProc);
            parms["@RestartCommentId"].Value = restartCommentId;
            parms["@CommentCount"].Value = numberComments;
            // When inclusive is false, results begin with the comment after the restart id.
            parms["@Inclusive"].Value = inclusive;
            parms["@Filter"].Value = (int)filter;
            parms["@More"].Value = DBNull.Value;
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetStoryCommentsProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    StoryComment comment = LoadComment(reader);
                    result.Add(comment);
                    CommentMap.Add(comment.CommentId, comment);
                }
                if (reader.NextResult())
                {
                    // No story map is passed, so likes are attached to comments only.
                    LoadCommentLikes(reader, null, CommentMap);
                }
            }
            // Comments are returned in ascending order whatever order the procedure used.
            result.Sort(StoryComment.AscendingStoryCommentComparison);
            moreComments = (bool)parms["@More"].Value;
            return result;
        }

        /// <summary>
        /// Loads a story with all supplemental data (artifacts of a full story load).
        /// </summary>
        /// <param name="reader">The SqlReader.</param>
        /// <returns></returns>
        internal static Story LoadFullStory(SqlDataReader reader)
        {
            // The result sets are expected in this order: story row, comments, post followers,
            // comment likes. Only the first row of the first set is used.
            Story result = null;
            // load story
            if (reader.Read())
            {
                result = LoadStory(reader);
                if (reader.NextResult())
                {
                    Dictionary<int, Story> StoryMap = new Dictionary<int, Story>();
                    Dictionary<int, StoryComment> CommentMap = new Dictionary<int, StoryComment>();
                    // The single story is wrapped in a map so the shared like loader can also
                    // attach likes to the story's own comment.
                    StoryMap.Add(result.PostId, result);
                    // load comments
                    while (reader.Read())
                    {
                        StoryComment comment = LoadComment(reader);
                        CommentMap.Add(comment.CommentId, comment);
                        result.AddComment(comment);
                    }
                    if (reader.NextResult())
                    {
                        // load post-wide followers
                        while (reader.Read())
                        {
                            // Follower ids come from column 1, and every row belongs to the one
                            // story.
                            result.AddFollower(reader.GetInt32(1));
                        }
                        if (reader.NextResult())
                        {
                            // load comment likes
                            LoadCommentLikes(reader, StoryMap, CommentMap);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Loads a story row.
        /// </summary>
        /// <param name="reader">The SQL reader to load the row from.</param>
        /// <returns>A story with details of the current row loaded.</returns>
        internal static Story LoadStory(SqlDataReader reader)
        {
            Story story = new Story();
            story.PostId = reader.GetInt32(0);
            story.CommentId = reader.GetInt32(1);
            story.UTCPublished = reader.GetDateTime(2);
            story.ToUserId = reader.GetInt32(3);
            story.ToUserName = reader.GetString(4);
            story.FromUserId = reader.GetInt32(5);
            story.FromUserName = reader.GetString(6);
            // A null application is stored as id 0 and an empty name, never null.
            story.ApplicationId = reader.IsDBNull(7) ? 0 : reader.GetInt32(7);
            story.ApplicationName = reader.IsDBNull(8) ? string.Empty : reader.GetString(8);
            story.IsPrivate = reader.GetBoolean(9);
            story.Importance = (Importance)reader.GetByte(10);
            story.Text = reader.GetString(11);
            story.Vars = reader.IsDBNull(12) ? null : reader.GetString(12);
            story.NumberComments = reader.GetInt32(13);
            story.NumberUpdates = reader.GetInt32(14);
            story.IsBookmarked = reader.GetBoolean(15);
            story.UTCLastActivity = reader.IsDBNull(16) == false ? reader.GetDateTime(16) : (DateTime?)null;
            story.UTCLastComment = reader.IsDBNull(17) == false ? reader.GetDateTime(17) : (DateTime?)null;
            story.UTCLastUpdate = reader.IsDBNull(18) == false ? reader.GetDateTime(18) : (DateTime?)null;
            story.FromImageId = reader.GetInt32(19);
            story.FromObjectType = (DirectoryObjectType)reader.GetByte(20);
            // Every loaded row is marked as a Story activity; the activity column is not read for
            // stories.
            story.Activity = ActivityType.Story;
            return story;
        }

        /// <summary>
        /// Loads a comment row.
        /// </summary>
        /// <param name="reader">The SQL reader to load the row from.</param>
        /// <returns>A story comment with details of the current row loaded.</returns>
        internal static StoryComment LoadComment(SqlDataReader reader)
        {
            return new StoryComment()
            {
                CommentId = reader.GetInt32(0),
                PostId = reader.GetInt32(1),
                UTCPublished = reader.GetDateTime(2),
                FromUserId = reader.GetInt32(3),
                FromUserName = reader.GetString(4),
                Importance = (Importance)reader.GetByte(5),
                Activity = (ActivityType)reader.GetByte(6),
                Text = reader.GetString(7),
                Vars = reader.IsDBNull(8) ? null : reader.GetString(8),
                FromImageId = reader.GetInt32(9),
                FromObjectType = (DirectoryObjectType)reader.GetByte(10)
            };
        }

        /// <summary>
        /// Main routine for loading followers into a collection of stories given a data reader.
        /// </summary>
        /// <param name="reader">The SqlDataReader</param>
        /// <param name="storyMap">Dictionary of posts to which followers are to be assigned</param>
        internal static void LoadPostFollowers(SqlDataReader reader, Dictionary<int, Story> storyMap)
        {
            Story story = null;
            while (reader.Read())
            {
                // A null key row is logged and skipped instead of failing the load.
                if (reader.IsDBNull(0))
                {
                    // The result set is returning a null value when there should not be a null value.
                    // Log details so support can work with the customer to isolate the problem sp.
                    Log.ErrorFormat("LoadPostFollowers first column is null - resultset.FieldCount={0}, storyMap.Count={1}",
                        reader.FieldCount, storyMap.Count);
                }
                else
                {
                    int postId = reader.GetInt32(0);
                    // The first column is the post id: matched against the cached story's PostId and
                    // then used as the key into storyMap.
                    if ((story != null && story.PostId == postId) || storyMap.TryGetValue(postId, out story))
                    {
                        story.AddFollower(reader.GetInt32(1));
                    }
                }
            }
        }

        /// <summary>
        /// Main routine to load comment likes into a collection of stories and comments given a data reader.
        /// </summary>
        /// <param name="reader">The SqlDataReader</param>
        /// <param name="storyMap">Optional dictionary of stories to partner comment likes with</param>
        /// <param name="commentMap">Dictionary of comments to which comment likes are to be assigned</param>
        internal static void LoadCommentLikes(SqlDataReader reader, Dictionary<int, Story> storyMap, Dictionary<int, StoryComment> commentMap)
        {
            Dictionary<int, Story> ActivityCommentMap = null;
            if (storyMap != null)
            {
                // This builds a second map, keyed by each story's own comment id, so likes on a
                // post's root comment reach the story object itself.
                ActivityCommentMap = new Dictionary<int, Story>(storyMap.Count);
                foreach (Story story in storyMap.Values)
                {
                    ActivityCommentMap.Add(story.CommentId, story);
                }
            }
            Story lastStory = null;
            StoryComment comment = null;

            while (reader.Read())
            {
                int id = reader.GetInt32(0);
                int fromId = reader.GetInt32(1);
                // A single like row can be applied to both a comment and a story when the id
                // appears in both maps.
                if ((comment != null && comment.CommentId == id) || commentMap.TryGetValue(id, out comment))
                {
                    comment.AddLike(fromId);
                }
                if (ActivityCommentMap != null)
                {
                    if ((lastStory != null && lastStory.CommentId == id) || ActivityCommentMap.TryGetValue(id, out lastStory))
                    {
                        if (lastStory.CommentId == id)
                        {
                            lastStory.AddLike(fromId);
                        }
                    }
                }
            }
        }
        #endregion

        #region Bookmarking APIs
        /// <summary>
        /// Gets the number of bookmarks a user currently has.
        /// </summary>
        /// <param name="userId">The id of the current user.</param>
        /// <returns>The count of bookmarks for the user.</returns>
        internal static int GetNumberBookmarks(int userId)
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetBookmarkCountProc);
            parms["@UserId"].Value = userId;
            return (int)ExecuteScalar(GetBookmarkCountProc, CommandType.StoredProcedure, parms);
        }
        #endregion Bookmarking APIs

        #region Notification APIs
        /// <summary>
        /// Get the list of tied, general and subscription notification configurations for a give user.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        internal static List<NotificationConfig> GetUserNotificationConfig(int? userId)
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetNotificationConfigProc);
            // A null user is sent as DBNull, so the procedure can return configurations for all
            // users.
            parms["@UserId"].Value = (userId != null) ? (object)userId.Value : DBNull.Value;

            List<NotificationConfig> notifconfigs = new List<NotificationConfig>();
            Dictionary<int, NotificationConfig> configmap = new Dictionary<int, NotificationConfig>();
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetNotificationConfigProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    NotificationConfig notif = new NotificationConfig();
                    notif.UserId = reader.GetInt32(0);
                    notif.Enabled = reader.GetBoolean(1);
                    notif.Format = (EmailFormat)reader.GetInt32(2);
                    notif.AcceptInvite = reader.GetBoolean(3);
                    notif.FollowUser = reader.GetBoolean(4);
                    notif.FollowOwnedAsset = reader.GetBoolean(5);
                    notif.PostWall = reader.GetBoolean(6);
                    notif.CommentWall = reader.GetBoolean(7);
                    notif.OwnedAssetPost = reader.GetBoolean(8);
                    notif.OwnedAssetComment = reader.GetBoolean(9);
                    notif.CommentOnYourPost = reader.GetBoolean(10);
                    notif.CommentAfter = reader.GetBoolean(11);
                    notif.CommentOnLikedStory = reader.GetBoolean(12);
                    notif.CommentOnBookmarkStory = reader.GetBoolean(13);
                    notif.Likes = reader.GetBoolean(14);
                    notif.Mentions = reader.GetBoolean(15);
                    notif.MentionsOwnedAsset = reader.GetBoolean(16);
                    notif.CommentsAfterMentions = reader.GetBoolean(17);
                    notif.OwnedAppUpdate = reader.GetBoolean(18);
                    notif.BookmarkedStoryAppUpdate = reader.GetBoolean(19);
                    notif.FollowingUserUpdates = reader.GetBoolean(20);
                    notif.FollowingAssetUpdates = reader.GetBoolean(21);
                    notif.PulseProductNews = reader.GetBoolean(22);
                    notifconfigs.Add(notif);
                    // Dictionary.Add throws if the procedure returns two configurations for the
                    // same user.
                    configmap.Add(notif.UserId, notif);
                }
                if (reader.NextResult())
                {
                    //handle ignored assets
                    NotificationConfig lasthit = null;
                    while (reader.Read())
                    {
                        int id = reader.GetInt32(0);
                        // Ignored-asset rows are matched to configurations by user id; rows for
                        // unknown users are dropped.
                        if ((lasthit != null && lasthit.UserId == id) || configmap.TryGetValue(id, out lasthit))
                        {
                            lasthit.IgnoredAssets.Add(reader.GetInt32(1));
                        }
                    }
                }
            }
            return notifconfigs;
        }

        /// <summary>
        /// Gets a set of notifications for a user in reverse chronological order.
        /// </summary>
        /// <param name="userId">The user to inform.</param>
        /// <param name="callerTimeZoneOffset">The caller's time zone offset from UTC.</param>
        /// <param name="start">On input indicates the start date - on output indicates the restart date</param>
        /// <param name="span">If the restart date is specified this param is used to specifies how far *prior to* the start param.</param>
        /// <returns>A list of notifications always in reverse chronological order.</returns>
        internal static List<NotificationSummaryGroup> GetNotifications(int userId, TimeSpan callerTimeZoneOffset, DateTime? start, TimeSpan? span)
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetNotificationListProc);
            parms["@RecipientId"].Value = userId;
            parms["@UTCStartTime"].Value = start != null ? (object)start.Value : DBNull.Value;
            // The span is sent in fractional hours. Example: 90 minutes is sent as 1.5.
            parms["@TotalHours"].Value = span != null ? (object)span.Value.TotalHours : DBNull.Value;

            SortedDictionary<DateTime, NotificationGroup> notifications = new SortedDictionary<DateTime, NotificationGroup>();
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetNotificationListProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    Notification notification = new Notification();
                    notification.Id = reader.GetInt32(0);
                    notification.ActivityTime = reader.GetDateTime(1);
                    reader.GetValue(2);
                    notification.Activity = (NotificationActivity)reader.GetByte(2);
                    notification.SourceId = reader.GetInt32(4);
                    notification.SourceType = (DirectoryObjectType)reader.GetByte(5);
                    notification.SourceName = reader.GetString(6);
                    if (!reader.IsDBNull(7))
                    {
                        notification.SourceEmail = reader.GetString(7);
                    }
                    notification.TargetId = reader.GetInt32(8);
                    notification.TargetType = (DirectoryObjectType)reader.GetByte(9);
                    notification.TargetName = reader.GetString(10);
                    notification.RecipientId = reader.GetInt32(11);
                    notification.RecipientName = reader.GetString(12);
                    notification.RecipientEmail = reader.GetString(13);
                    if (!reader.IsDBNull(14))
                    {
                        notification.WallId = reader.GetInt32(14);
                    }
                    if (!reader.IsDBNull(15))
                    {
                        notification.WallType = (DirectoryObjectType)reader.GetByte(15);
                    }
                    if (!reader.IsDBNull(16))
                    {
                        notification.WallName = reader.GetString(16);
                    }
                    if (!reader.IsDBNull(17))
                    {
                        notification.PostId = reader.GetInt32(17);
                    }
                    if (!reader.IsDBNull(18))
                    {
                        notification.CommentId = reader.GetInt32(18);
                    }
                    notification.Data = !reader.IsDBNull(19) ? reader.GetString(19) : string.Empty;

                    // Sorting bucket date based on caller timezone, so that Today = callers's notion of Today instead of always UTC
                    var bucketDate = (notification.ActivityTime + callerTimeZoneOffset).Date;
                    NotificationGroup ng;
                    if (!notifications.TryGetValue(bucketDate, out ng))
                    {
                        ng = new NotificationGroup(bucketDate);
                        notifications.Add(bucketDate, ng);
                    }
                    ng.AddNotification(notification);
                }
            }
            List<NotificationSummaryGroup> orderedResults = new List<NotificationSummaryGroup>();
            foreach (NotificationGroup g in notifications.Values)
            {
                // SortedDictionary iterates in ascending date order, so inserting at the front
                // yields newest-first groups.
                orderedResults.Insert(0, new NotificationSummaryGroup(g));
            }
            return orderedResults;
        }

        internal static List<Pair<bool, Notification>> GetOutstandingNotifications(int lastNotificationId)
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetNotificationEmailListProc);
            // At most three notifications are requested per call, starting after
            // lastNotificationId.
            parms["@Count"].Value = 3;
            parms["@RestartId"].Value = lastNotificationId;

            List<Pair<bool, Notification>> notifications = new List<Pair<bool, Notification>>();
            using (SqlDataReader reader = (SqlDataReader) ExecuteDataReader(GetNotificationEmailListProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    Notification notification = new Notification();
                    notification.Id = reader.GetInt32(0);
                    notification.ActivityTime = reader.GetDateTime(1);
                    reader.GetValue(2);
                    notification.Activity = (NotificationActivity)reader.GetByte(2);
                    notification.SourceId = reader.GetInt32(4);
                    notification.SourceType = (DirectoryObjectType) reader.GetByte(5);
                    notification.SourceName = reader.GetString(6);
                    if (!reader.IsDBNull(7))
                    {
                        notification.SourceEmail = reader.GetString(7);
                    }
                    notification.TargetId = reader.GetInt32(8);
                    notification.TargetType = (DirectoryObjectType) reader.GetByte(9);
                    notification.TargetName = reader.GetString(10);
                    notification.RecipientId = reader.GetInt32(11);
                    notification.RecipientName = reader.GetString(12);
                    notification.RecipientEmail = reader.GetString(13);
                    if (!reader.IsDBNull(14))
                    {
                        notification.WallId = reader.GetInt32(14);
                    }
                    if (!reader.IsDBNull(15))
                    {
                        notification.WallType = (DirectoryObjectType)reader.GetByte(15);
                    }
                    if (!reader.IsDBNull(16))
                    {
                        notification.WallName = reader.GetString(16);
                    }
                    if (!reader.IsDBNull(17))
                    {
                        notification.PostId = reader.GetInt32(17);
                    }
                    if (!reader.IsDBNull(18))
                    {
                        notification.CommentId = reader.GetInt32(18);
                    }
                    notification.Data = !reader.IsDBNull(19) ? reader.GetString(19) : string.Empty;
                    // Column 20 supplies the flag paired with each notification.
                    notifications.Add(new Pair<bool, Notification>(reader.GetBoolean(20), notification));
                }
            }
            return notifications;
        }

        #endregion Notification APIs

        #region Report APIs
        /// <summary>
        /// Gets the list of possible statuses according to a possibly supplied application.
        /// </summary>
        /// <param name="applicationId">An optional application filter.</param>
        /// <returns></returns>
        internal static List<ApplicationStatus> GetApplicationStatus(int? applicationId)
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetApplicationSummaryProc);
            parms["@Id"].Value = applicationId.HasValue ? (object)applicationId.Value : DBNull.Value;

            List<ApplicationStatus> statuses = new List<ApplicationStatus>();

            // The default port and the local machine name are used when no authentication provider
            // is configured.
            int providerPort = 5166;
            string providerHost = System.Environment.MachineName;

            System.Uri providerLocation = ((new Service.RemotingService.PulseConfigurationService()).GetAuthenticationProvider());
            if (providerLocation != null)
            {
                // A provider configured as localhost keeps the machine name, so it compares equal
                // to sites that name this host.
                if (!string.Equals(providerLocation.Host, "localhost", StringComparison.CurrentCultureIgnoreCase))
                {
                    providerHost = providerLocation.Host;
                }
                providerPort = providerLocation.Port;
            }

            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetApplicationSummaryProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    var sum = new ApplicationStatus();
                    sum.Application = new Application();
                    // The summary procedure shares the application layout for columns 0 to 9, and
                    // its own columns start at 10.
                    LoadApplication(sum.Application, reader);
                    CacheDirectoryObject(sum.Application);
                    sum.NumberPosts = reader.GetInt32(10);
                    if (!reader.IsDBNull(11))
                    {
                        sum.UTCLastPost = reader.GetDateTime(11);
                    }
                    sum.NumberAssets = reader.GetInt32(12);
                    sum.NumberFollowers = reader.GetInt32(13);
                    if (!reader.IsDBNull(14))
                    {
                        sum.OwnerName = reader.GetString(14);
                    }
                    statuses.Add(sum);

                    // set the IsAuthenticationProvider flag
                    System.Uri siteUri = sum.Application.EndPoint;
                    // Both sides map localhost to the machine name, so an application matches when
                    // its port and host both equal the provider's.
                    if (siteUri.Port == providerPort)
                    {
                        string sitehost = siteUri.Host.Equals("localhost", StringComparison.CurrentCultureIgnoreCase) ? System.Environment.MachineName : siteUri.Host;
                        if (providerHost.Equals(sitehost, StringComparison.CurrentCultureIgnoreCase))
                        {
                            sum.IsAuthenticationProvider = true;
                        }
                    }
                }
            }
            return statuses;
        }

        /// <summary>
        /// Gets the list of possible statuses according to a possibly supplied user.
        /// </summary>
        /// <param name="userId">An optional user filter.</param>
        /// <returns></returns>
        internal static List<UserStatus> GetUserStatus(int? userId)
        {
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetUserSummaryProc);
            parms["@UserId"].Value = userId.HasValue ? (object)userId.Value : DBNull.Value;

            List<UserStatus> statuses = new List<UserStatus>();

            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetUserSummaryProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    var sum = new UserStatus();
                    sum.UserId = reader.GetInt32(0);
                    sum.FirstName = reader.GetString(1);
                    sum.LastName = reader.GetString(2);
                    sum.Disabled = reader.GetBoolean(3);
                    sum.Deleted = reader.GetBoolean(4);
                    sum.Email = reader.GetString(5);
                    sum.TotalPosts = reader.GetInt32(7);
                    sum.TotalComments = reader.GetInt32(8);
                    sum.TotalLikes = reader.GetInt32(9);
                    if (!reader.IsDBNull(10))
                    {
                        sum.LastActivity = reader.GetDateTime(10);
                    }
                    sum.TotalFollowers = reader.GetInt32(11);
                    sum.TotalFollowing = reader.GetInt32(12);
                    statuses.Add(sum);
                }
            }
            return statuses;
        }
        #endregion Daily Summary and Status APIs

		/// <summary>
		/// Gets the invitations for an optional user and email address.
		/// </summary>
		/// <param name="userId">An optional user filter.</param>
		/// <param name="email">The email address of the invitation.</param>
		/// <returns></returns>
		internal static List<Melretro.Newsfeed.Shared.DataModel.Invitation> GetInvitations(int? userId, string email)
		{
			Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetInvitationsProc);
			// A null user is sent as DBNull; email is passed as given.
			parms["@UserId"].Value = userId.HasValue ? (object)userId.Value : DBNull.Value;
			parms["@Email"].Value = email;

			List<Melretro.Newsfeed.Shared.DataModel.Invitation> invites = new List<Melretro.Newsfeed.Shared.DataModel.Invitation>();
			using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetInvitationsProc, CommandType.StoredProcedure, parms))
			{
				while (reader.Read())
				{
					var invite = new Melretro.Newsfeed.Shared.DataModel.Invitation()
								 {
									 UserId = reader.GetInt32(0),
									 Email = reader.GetString(1),
								 };
					invites.Add(invite);
				}
			}
			return invites;
		}

        #region new Timeline APIs
        /// <summary>
        /// Gets an activity count by timeframe and activity types for use in populating a timline bar chart.
        /// Used currently for the main timeline (w/ personal filters), but not for landing page/user status timelines.
        /// </summary>
        /// <param name="userid">User id</param>
        /// <param name="objectid">Object id, in case the timeline is scoped to an object, or -1 for global</param>
        /// <param name="feedtype">Type of target feed</param>
        /// <param name="filter">Type of array to return</param>
        /// <param name="start">Start date for timeline</param>
        /// <param name="end">End date for timeline</param>
        /// <param name="numslices">Number of timeframe slices to generate</param>
        /// <param name="maxValue">Maximum datapoint in result array</param>
        /// <returns>An array of integers for each datapoint in the timeline</returns>
        internal static int[] GetActivityTimelineCounts(int userid,  int objectid, NewsFeedType feedtype, int filter, DateTime start, DateTime end, int numslices, out int maxValue)
        {
            //setup parameters
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetActivityTimelineProc);
            parms["@UserId"].Value = userid;
            parms["@ObjectId"].Value = objectid;
            parms["@FeedType"].Value = (int)feedtype;
            parms["@StartDate"].Value = start;
            parms["@EndDate"].Value = end;
            parms["@Slices"].Value = numslices;
            parms["@Filter"].Value = filter;

            // Slices missing from the results stay 0. Each slice index from the database must be
            // between 0 and numslices minus 1, or the array write throws.
            int[] result = new int[numslices];
            //load results into array
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetActivityTimelineProc, CommandType.StoredProcedure, parms))
            {
                int max = 0;
                while (reader.Read())
                {
                    //database returns number slice (0-indexed), stories, scoped stories, comments, and updates
                    int slice = reader.GetInt32(0);
                    int value = 0;

                    // Only the News feed with filter 1 reads column 5; every other case uses
                    // column 3.
                    if (feedtype == NewsFeedType.News)
                    {
                        if (filter == 1)
                        {
                            value = reader.GetInt32(5);
                        }
                        else
                        {
                            value = reader.GetInt32(3);
                        }
                    }
                    else
                    {
                        value = reader.GetInt32(3);
                    }

                    max = Math.Max(max, value);
                    result[slice] = value;
                }
                // maxValue is 0 when no rows come back or every value is 0.
                maxValue = max;
            }
            return result;
        }

        /// <summary>
        /// Gets news for a user within a time period.
        /// </summary>
        /// <param name="userId">User Id</param>
        /// <param name="start">The restart date, in reverse chronological order, the next story posted before this will be the first</param>
        /// <param name="end">The poll date, no stories should be included that were posted *after* this date</param>
        /// <param name="storyCount">The number of full text stories</param>
        /// <param name="storyCursorListSize">The number of post ids to gather</param>
        /// <param name="commentTailCount">The number of comments per story</param>
        /// <param name="filter">Post filter - see most recent</param>
        /// <param name="storyCursorList">Ordered list of post ids for the stories and additional views in infinite scroll</param>
        /// <param name="storyListRetrieved">Client sync time</param>
        /// <returns></returns>
        internal static List<Story> GetNewsTimeline(int userId, DateTime start, DateTime end, int storyCount, int storyCursorListSize,
            int commentTailCount, MostRecentFilter filter, out int[] storyCursorList, out  DateTime storyListRetrieved)
        {
            // This method uses the same five result-set layout as GetWall. Only the end date is
            // sent to the procedure.
            List<int> subjectIds = new List<int>(storyCursorListSize);
            List<Story> result = new List<Story>();
            Dictionary<int, Story> StoryMap = new Dictionary<int, Story>();
            Dictionary<int, StoryComment> CommentMap = new Dictionary<int, StoryComment>();
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetNewsForTimePeriodProc);
            parms["@UserId"].Value = userId;
            parms["@StoryCount"].Value = storyCount;
            parms["@StoryIdCount"].Value = storyCursorListSize;
            parms["@CommentCount"].Value = commentTailCount;
            parms["@Filter"].Value = (int)filter;
            parms["@EndDate"].Value = end;
            parms["@UTC"].Value = DBNull.Value;
            Story story = null;
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetNewsForTimePeriodProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    subjectIds.Add(reader.GetInt32(0));
                }
                Log.VerboseFormat("Loaded {0} post id(s).", subjectIds.Count);
                if (reader.NextResult())
                {
                    while (reader.Read())
                    {
                        story = LoadStory(reader);
                        result.Add(story);
                        StoryMap.Add(story.PostId, story);
                    }
                    Log.VerboseFormat("Loaded {0} posts(s).", StoryMap.Count);
                    if (reader.NextResult())
                    {
                        while (reader.Read())
                        {
                            if (reader.FieldCount == 1)
                            {
                                // This check is not necessary for this procedure,
                                //   but prevents a bug in the procedure, 
                                //   from causing a bug in the service.
                                //   The procedure appends a record that has one column with value of 0 to the
                                //   last record set.  Naughty appending of a record to other's results!!
                                break;
                            }

                            StoryComment comment = LoadComment(reader);
                            if ((story == null) || (story.PostId != comment.PostId))
                            {
                                if (StoryMap.TryGetValue(comment.PostId, out story))
                                {
                                    CommentMap.Add(comment.CommentId, comment);
                                    story.AddComment(comment);
                                }
                            }
                            else
                            {
                                CommentMap.Add(comment.CommentId, comment);
                                story.AddComment(comment);
                            }
                        }
                        if (reader.NextResult())
                        {
                            LoadPostFollowers(reader, StoryMap);
                            if (reader.NextResult())
                            {
                                LoadCommentLikes(reader, StoryMap, CommentMap);
                            }
                        }
                    }
                }
            }

            storyListRetrieved = (DateTime)parms["@UTC"].Value;

            foreach (Story s in result)
            {
                if (commentTailCount > 0)
                {
                    // sort comments in result list itself
                    s.SortComments(StoryComment.AscendingStoryCommentComparison);
                }
                // fix up comment links
                s.FixupComments();
            }

            storyCursorList = subjectIds.ToArray();

            return result;
        }
        
        /// <summary>
        /// Gets a wall for a directory object and a timeframe.
        /// </summary>
        /// <param name="userId">The current user.</param>
        /// <param name="directoryObject">The directory object (i.e. wall) requested.</param>
        /// <param name="start">The restart date, in reverse chronological order, the next story posted before this will be the first</param>
        /// <param name="end">The poll date, no stories should be included that were posted *after* this date</param>
        /// <param name="storyCount">The number of stories to return with full text.</param>
        /// <param name="storyCursorListSize">The number of stories to return with story ids only (for paging).</param>
        /// <param name="commentTailCount">The number of comments per story.</param>
        /// <param name="order">Ascending or descending order (chronological/reverse chronological).</param>
        /// <param name="filter">Bit flag filters (i.e. no asset news, etc.).</param>
        /// <param name="storyCursorList">Ordered list of post ids for the stories and additional views in infinite scroll</param>
        /// <param name="storyListRetrieved">Client sync time</param>
        /// <returns></returns>
        internal static List<Story> GetWallTimeline(int userId, int directoryObject, DateTime start, DateTime end, int storyCount, int storyCursorListSize,
            int commentTailCount, StoryOrder order, WallFilter filter, out int[] storyCursorList, out DateTime storyListRetrieved)
        {
            // This method uses the same five result-set layout as GetWall. Only the end date
            // bounds the period sent to the procedure.
            List<int> subjectIds = new List<int>(storyCursorListSize);
            List<Story> result = new List<Story>();
            Dictionary<int, Story> StoryMap = new Dictionary<int, Story>();
            Dictionary<int, StoryComment> CommentMap = new Dictionary<int, StoryComment>();
            Dictionary<string, IDataParameter> parms = GetSPParameterSet(GetWallForTimePeriodProc);
            parms["@UserId"].Value = userId;
            parms["@ObjectId"].Value = directoryObject;
            parms["@StoryCount"].Value = storyCount;
            parms["@StoryIdCount"].Value = storyCursorListSize;
            parms["@CommentCount"].Value = commentTailCount;
            parms["@Order"].Value = (int)order;
            parms["@Filter"].Value = (int)filter;
            parms["@EndDate"].Value = end;
            parms["@UTC"].Value = DBNull.Value;
            Story story = null;
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(GetWallForTimePeriodProc, CommandType.StoredProcedure, parms))
            {
                while (reader.Read())
                {
                    subjectIds.Add(reader.GetInt32(0));
                }
                Log.VerboseFormat("Loaded {0} post id(s).", subjectIds.Count);
                if (reader.NextResult())
                {
                    while (reader.Read())
                    {
                        story = LoadStory(reader);
                        result.Add(story);
                        StoryMap.Add(story.PostId, story);
                    }
                    Log.VerboseFormat("Loaded {0} posts(s).", StoryMap.Count);
                    if (reader.NextResult())
                    {
                        while (reader.Read())
                        {
                            if (reader.FieldCount == 1)
                            {
                                // This check is not necessary for this procedure,
                                //   but prevents a bug in the procedure, 
                                //   from causing a bug in the service.
                                //   The procedure appends a record that has one column with value of 0 to the
                                //   last record set.  Naughty appending of a record to other's results!!
                                break;
                            }

                            StoryComment comment = LoadComment(reader);
                            if ((story == null) || (story.PostId != comment.PostId))
                            {
                                if (StoryMap.TryGetValue(comment.PostId, out story))
                                {
                                    CommentMap.Add(comment.CommentId, comment);
                                    story.AddComment(comment);
                                }
                            }
                            else
                            {
                                CommentMap.Add(comment.CommentId, comment);
                                story.AddComment(comment);
                            }
                        }
                        if (reader.NextResult())
                        {
                            LoadPostFollowers(reader, StoryMap);
                            if (reader.NextResult())
                            {
                                LoadCommentLikes(reader, StoryMap, CommentMap);
                            }
                        }
                    }
                }
            }
            storyListRetrieved = (DateTime)parms["@UTC"].Value;
            //fix up links
            foreach (Story ss in result)
            {
                if (commentTailCount > 0)
                {
                    ss.SortComments(StoryComment.AscendingStoryCommentComparison);
                }
                ss.FixupComments();
            }

            storyCursorList = subjectIds.ToArray();
            return result;
        }
        #endregion

        /// <summary>
        /// Orders stories by the position of their post id in the requested id list.
        /// </summary>
        private class StorySummaryOrderer : IComparer<Story>
        {
            private readonly Dictionary<int, int> _order;

            internal StorySummaryOrderer(Dictionary<int, int> order)
            {
                _order = order;
            }

            /// <summary>
            /// An id missing from the map compares as position 0, the same as the first requested
            /// id.
            /// </summary>
            public int Compare(Story x, Story y)
            {
                int left = 0;
                int right = 0;
                _order.TryGetValue(x.PostId, out left);
                _order.TryGetValue(y.PostId, out right);
                return left.CompareTo(right);
            }
        }
	    }
    }
#pragma warning restore 1591
