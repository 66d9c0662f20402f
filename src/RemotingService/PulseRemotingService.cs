/*
 * Exposes the newsfeed service's remotely callable operations: sign-in, applications, users, posts
 * and comments, walls and news feeds, bookmarks, favorites, following, likes, directory objects,
 * images, notifications and activity timelines. Most methods open a logging scope named after the
 * call and forward their arguments to ProcessReadOnly for reads or Process for writes, returning
 * the result unchanged. A few do work here. The application-based AuthenticateUser overloads wrap
 * and register a PulsePrincipal through Authorization. ApplicationExecute relays a call to an
 * application's own endpoint through Broker. SearchStories builds a wildcard pattern, the id-array
 * lookups loop over single lookups, and TestNotification assembles a Notification for formatting.
 * The only state the class holds itself is the static logger shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Remoting.Messaging;
using System.ServiceProcess;
using System.Security.Authentication;
using System.Security.Principal;
using System.Threading;
using Melretro.Newsfeed.Core;
using System.Collections;
using Melretro.Newsfeed.Shared.Interface;
using Melretro.Newsfeed.Core.Remoting;
using Melretro.Newsfeed.Shared;
using Melretro.Newsfeed.Shared.DataModel;
using Melretro.Newsfeed.Service.Business;
using Melretro.Newsfeed.Shared.Security;
using Melretro.Newsfeed.Core.DataModel;
using TracerX;

namespace Melretro.Newsfeed.Service.RemotingService
{
    /// <summary>
    /// Implements the <see cref="IPulseRemotingService"/> interface.
    /// </summary>
    class PulseRemotingService : ServiceBase<PulseRemotingService>, IPulseRemotingService
    {
        #region Member variables
        /// <summary>
        /// Reference to the logger
        /// </summary>
        static Logger Log = Logger.GetLogger("PulseRemotingService");
        #endregion

        #region User Management Methods
        /// <summary>
        /// Authenticates a user using their username and password as standard Windows-style credentials. 
        /// </summary>
        /// <param name="user">The user to authenticate in standard forms [DOMAIN]\[ACCOUNT]</param>
        /// <param name="password">The password of the user.</param>
        /// <returns>An <see cref="IPrincipal"/> on success which can be used to map roles and permissions.</returns>
        /// <exception cref="AuthenticationException">Thrown when the requested user or password cannot be authenticated.</exception>
        public IPrincipal AuthenticateUser(string user, string password)
        {
            // The object returned by InfoCall is disposed when the using block exits, including
            // when the call throws, so the logged call scope is closed on both paths; the other
            // methods follow the same pattern.
            using (Log.InfoCall("AuthenticateUser"))
            {
                // Unlike the application-based overloads below, the principal from Authenticator
                // is returned as it is, with no PulsePrincipal wrapping or mapping.
                return Authenticator.AuthenticateUser(user, password);
            }
        }

        /// <summary>
        /// Authenticates a user using their username RSA encrypted password as standard Windows-style credentials. 
        /// </summary>
        /// <param name="user">The user to authenticate in standard forms [DOMAIN]\[ACCOUNT]</param>
        /// <param name="encryptedPassword">The RSA encrypted password of the user.</param>
        /// <returns>An <see cref="IPrincipal"/> on success which can be used to map roles and permissions.</returns>
        /// <exception cref="AuthenticationException">Thrown when the requested user or password cannot be authenticated.</exception>
        public IPrincipal AuthenticateUser(string user, byte[] encryptedPassword)
        {
            using (Log.InfoCall("AuthenticateUser"))
            {
                // The encrypted bytes are passed through untouched; nothing in this method
                // decrypts them, so the pairing with the service's public key is handled by
                // Authenticator.
                return Authenticator.AuthenticateUser(user, encryptedPassword);
            }
        }

        /// <summary>
        /// Authenticates a user within one application and makes sure the caller receives a
        /// PulsePrincipal that has been registered with Authorization for that user and
        /// application.
        /// </summary>
        public IPrincipal AuthenticateUser(int applicationId, string user, byte[] password)
        {
            using (Log.InfoCall("AuthenticateUser"))
            {
                var principal = Authenticator.AuthenticateUser(applicationId, user, password);

                // A principal that is already a PulsePrincipal is returned without being looked up
                // or mapped again, so mapping happens only when a plain principal comes back.
                if (!(principal is PulsePrincipal))
                {
                    // The user record supplies the id and name that the wrapper carries; it is
                    // read only on the wrapping path.
                    var pulseuser = ProcessReadOnly.GetUser<User>(applicationId, user);
                    // The wrapper keeps the authenticated principal inside it and adds the user
                    // id, application id and user name.
                    principal = new PulsePrincipal(principal, pulseuser.Id, applicationId, pulseuser.Name);
                    // Mapping is done after the wrapper is built so that the object registered
                    // with Authorization is the same instance that is returned.
                    Authorization.MapPulsePrincipal(pulseuser.Id, applicationId, principal);
                }

                return principal;
            }
        }

        /// <summary>
        /// Variant in which Authenticator resolves the user from the application, application user
        /// and email, and reports the user id through an out parameter instead of a separate user
        /// lookup.
        /// </summary>
        public IPrincipal AuthenticateUser(int applicationId, string applicationUser, string email)
        {
            using (Log.InfoCall("AuthenticateUser(appId, appUser, email)"))
            {
                int userId;
                // userId is set by Authenticator and is only read when the result still needs
                // wrapping.
                var principal = Authenticator.AuthenticateUser(applicationId, applicationUser, email, out userId);
                if (!(principal is PulsePrincipal))
                {
                    // The email takes the place that the password overload fills with the user's
                    // name.
                    principal = new PulsePrincipal(principal, userId, applicationId, email);
                    Authorization.MapPulsePrincipal(userId, applicationId, principal);
                }
                return principal;
            }
        }

        /// <summary>
        /// Accepts a principal the caller already holds and wraps it only after the application
        /// itself confirms the account, the email mapping exists and the principal's type is
        /// accepted.
        /// </summary>
        public IPrincipal AuthenticateUser(int applicationId, string applicationUser, string email, IPrincipal principal)
        {
            using (Log.InfoCall("AuthenticateUser(appId, appUser, email, identity)"))
            {
                // The application is looked up by id alone; the name and alias slots are left
                // null.
                var application = ProcessReadOnly.GetApplication<Shared.DataModel.Application>(applicationId, null, null);
                if (application == null)
                {
                    // An unknown application raises ApplicationException, not
                    // AuthenticationException, so callers that only catch the latter will not
                    // catch this case.
                    throw new ApplicationException("Application not found");
                }

                // The user mapping is found by application id and email only; applicationUser is
                // not part of this lookup and is used only in the error message and in the
                // validate-user call.
                var userInfo = ProcessReadOnly.GetApplicationUser<Shared.DataModel.ApplicationUser>(applicationId, null, email);
                if (userInfo == null)
                {
                    throw new AuthenticationException(
                        string.Format("User with email '{0}' is not associated with application '{1}' user '{2}",
                        email, application.Name, applicationUser));
                }

                // The Pulse user id comes from the mapping record, not from the principal.
                int userId = userInfo.UserId;

                // The type test runs before any remote call, so an unsupported principal is
                // refused without contacting the application.
                if (!(principal is SQLdmPrincipal))
                {
                    throw new AuthenticationException("Principal is not a supported type.");
                }

                // The application confirms the account: the principal must name the account that is mapped
                // to the email, and the application's own principal, not the caller's, is mapped.
                IApplicationExec appServ = Broker.GetServiceReference<IApplicationExec>(application.EndPoint);
                // Calls the application's endpoint with the function name "validate-user" and the
                // application user; the result is cast to IPrincipal, so a non-principal reply
                // ends in an InvalidCastException.
                IPrincipal validated = (IPrincipal)appServ.Execute(null, "validate-user", applicationUser);
                // Both names must equal the mapped user name under ordinal, case-insensitive
                // comparison, so "DOMAIN\Account" matches "domain\ACCOUNT"; a mismatch on either
                // side throws.
                if (!string.Equals(validated.Identity.Name, userInfo.UserName, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(principal.Identity.Name, userInfo.UserName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new AuthenticationException(string.Format("Principal is not the user of application '{0}' with email '{1}'.",
                        application.Name, email));
                }

                // Here a new PulsePrincipal is built and mapped on each successful call; there is
                // no early return for an existing PulsePrincipal as in the other two overloads.
                principal = new PulsePrincipal(validated, userId, applicationId, email);
                Authorization.MapPulsePrincipal(userId, applicationId, principal);

                return principal;
            }
        }
        #endregion

        #region Application Management
        /// <summary>
        /// Gets the service's public key. When passwords are sent to this service they need to be encrypted first
        /// using the public key of the service. <see cref="RsaEncryption.Encrypt"/>.
        /// </summary>
        /// <returns>The public key (XML properties string).</returns>
        public string GetServicePublicKey()
        {
            // No logging scope is opened here; the key string is returned directly from
            // RsaEncryption.
            return RsaEncryption.GetPublicKey();
        }

        /// <summary>
        /// Relays a named function and its arguments to the endpoint of the given application and
        /// returns that endpoint's result.
        /// </summary>
        public object ApplicationExecute(int applicationId, string function, params object[] args)
        {
            using (Log.InfoCall("ApplicationExecute"))
            {
                // Goes through this class's own GetApplication, so its log shows a nested
                // GetApplication scope inside this one.
                var application = GetApplication<Shared.DataModel.Application>(applicationId);
                if (application == null)
                {
                    // Stops before any remote call when the application id is not found.
                    throw new ApplicationException("Unable to read application configuration");
                }

                // The proxy is obtained from the endpoint stored in the application record;
                // nothing is cached between calls here.
                var applicationExec = Broker.GetServiceReference<IApplicationExec>(application.EndPoint);

                // The current thread's principal is stored in the call context under
                // "ThreadPrincipal" before Execute, so it is in place for that call; nothing here
                // removes it afterwards.
                var data = new LogicalCallContextData(Thread.CurrentPrincipal);
                CallContext.SetData("ThreadPrincipal", data);
                // The first argument is passed as null, and the function name and args go through
                // as the caller gave them.
                var returnResult = applicationExec.Execute(null, function, args);

                // DataTable and DataSet serialize as XML unless RemotingFormat is changed, so
                // switching to Binary changes how the returned table or set is serialized; other
                // result types are returned unchanged.
                if (returnResult is DataTable)
                {
                    var table = returnResult as DataTable;
                    table.RemotingFormat = SerializationFormat.Binary;
                }
                // This check is separate from the DataTable one, and a result matches at most one
                // of the two.
                if (returnResult is DataSet)
                {
                    var dataSet = returnResult as DataSet;
                    dataSet.RemotingFormat = SerializationFormat.Binary;
                }

                return returnResult;
            }
        }
        #endregion

        #region Application Management Methods
        /// <summary>
        /// Retrieves and returns a single <see cref="Application"/>
        /// </summary>
        /// <typeparam name="T">Type used to select the derived type of <see cref="Application"/> to return.</typeparam>
        /// <param name="id">The application's unique identifier.</param>
        /// <returns>Application instance; else null if not found.</returns>
        public Shared.DataModel.Application GetApplication<T>(int id) where T : Shared.DataModel.Application, new()
        {
            // The three GetApplication lookups share one ProcessReadOnly call that takes id, name
            // and alias, with exactly one of them supplied in each overload; this one supplies the
            // id.
            using (Log.InfoCall("GetApplication(id,null,null)"))
            {
                return ProcessReadOnly.GetApplication<T>(id, null, null);
            }
        }

        /// <summary>
        /// Retrieves and returns a single <see cref="Application"/>
        /// </summary>
        /// <typeparam name="T">Type used to select the derived type of <see cref="Application"/> to return.</typeparam>
        /// <param name="name">The application's name.</param>
        /// <returns>Application instance; else null if not found.</returns>
        public Shared.DataModel.Application GetApplication<T>(string name) where T : Shared.DataModel.Application, new()
        {
            using (Log.InfoCall("GetApplication(null,name,null"))
            {
                // Name lookup: the id and alias slots are null.
                return ProcessReadOnly.GetApplication<T>(null, name, null);
            }
        }

        /// <summary>
        /// Looks an application up by its alias, using the third slot of the shared lookup.
        /// </summary>
        public Shared.DataModel.Application GetApplicationByAlias<T>(string alias) where T : Shared.DataModel.Application, new()
        {
            using (Log.InfoCall("GetApplication(null,null,alias)"))
            {
                return ProcessReadOnly.GetApplication<T>(null, null, alias);
            }
        }

        /// <summary>
        /// Returns one page of applications matching the name and alias filters; a null pageSize is
        /// passed on as null.
        /// </summary>
        public List<T> GetApplications<T>(string nameFilter, string aliasFilter, int page, int? pageSize, out bool more)
            where T : Shared.DataModel.Application, new()
        {
            using (Log.InfoCall("GetApplications"))
            {
                // more is set by ProcessReadOnly and tells the caller whether another page
                // follows.
                var apps = ProcessReadOnly.GetApplications<T>(nameFilter, aliasFilter, page, pageSize, out more);
                return apps;
            }
        }

        /// <summary>
        /// Registers an application together with its image bytes in one Process call and returns
        /// the record Process gives back.
        /// </summary>
        public Shared.DataModel.Application RegisterApplication(Shared.DataModel.Application application, byte[] imageData)
        {
            using (Log.InfoCall("RegisterApplication"))
            {
                var result = Process.RegisterApplication(application, imageData);
                return result;
            }
        }

        public void UpdateObject(int userId, IDirectoryObject directoryObject)
        {
            using (Log.InfoCall("UpdateObject"))
            {
                // Update without an image; the overload below also carries image data.
                Process.UpdateObject(userId, directoryObject);
            }
        }

        public void UpdateObject(int userId, IDirectoryObject directoryObject, ImageType imageType, byte[] originalImage, byte[] scaledImage)
        {
            using (Log.InfoCall("UpdateObject"))
            {
                // The original and scaled images are passed separately, with the image type, to
                // Process.
                Process.UpdateObject(userId, directoryObject, imageType, originalImage, scaledImage);
            }
        }

        public void ApplicationSyncAssets(int applicationId, string assetDocument)
        {
            using (Log.InfoCall("ApplicationSyncAssets"))
            {
                // The whole asset document is written at verbose level, so the log entry grows
                // with the document.
                Log.VerboseFormat("Application id={0}. {1}", applicationId, assetDocument);
                Process.ApplicationSyncAssets(applicationId, assetDocument);
            }
        }

        /// <summary>
        /// Lists assets for one application; the second argument of the generic lookup is passed as
        /// null.
        /// </summary>
        public List<T> GetAssets<T>(int appId) where T : Shared.DataModel.Asset, new()
        {
            using (Log.InfoCall("GetAssets(appId)"))
            {
                var results = ProcessReadOnly.GetApplicationAssets<T>(appId, null);
                return results;
            }
        }

        public List<ApplicationAsset> GetApplicationAssets(int callerId, int? applicationId)
        {
            using (Log.InfoCall("GetApplicationAssets"))
            {
                // Non-generic lookup keyed by the caller's id, with the application id optional.
                return ProcessReadOnly.GetApplicationAssets(callerId, applicationId);
            }
        }

        #endregion

        #region User Management
        /// <summary>
        /// Retrieves and returns a single <see cref="User"/>, having selected it by email address.
        /// </summary>
        /// <typeparam name="T">Type used to select the derived type of <see cref="User"/> to return.</typeparam>
        /// <param name="email">The user's email address.</param>
        /// <returns>User instance; else null if not found.</returns>
        public Shared.DataModel.User GetUser<T>(string email) where T : Shared.DataModel.User, new()
        {
            using (Log.InfoCall("GetUser(email)"))
            {
                // Email lookup: the id slot is null.
                var result = ProcessReadOnly.GetUser<T>(null, email);
                return result;
            }
        }

        /// <summary>
        /// Retrieves and returns a single <see cref="User"/>, having selected it by its unique identifier.
        /// </summary>
        /// <typeparam name="T">Type used to select the derived type of <see cref="User"/> to return.</typeparam>
        /// <param name="userId">The unique user identifier.</param>
        /// <returns>User instance; else null if not found.</returns>
        public Shared.DataModel.User GetUser<T>(int userId) where T : Shared.DataModel.User, new()
        {
            using (Log.InfoCall("GetUser(userId)"))
            {
                // Id lookup: the email slot is null.
                var result = ProcessReadOnly.GetUser<T>(userId, null);
                return result;
            }
        }

        /// <summary>
        /// Retrieves and returns a list of <see cref="User"/> objects, having selected it by application identifier
        /// and application user.
        /// </summary>
        /// <typeparam name="T">Type used to select the derived type of <see cref="User"/> to return.</typeparam>
        /// <param name="applicationId">The unique application identifier.</param>
        /// <param name="applicationUser">The application user.</param>
        /// <returns>List of user objects. This will contain 0 or 1 objects.</returns>
        public List<Shared.DataModel.User> GetUsers<T>(int applicationId, string applicationUser) where T : Shared.DataModel.User, new()
        {
            using (Log.InfoCall("GetUser(appId,appUser)"))
            {
                // The application user is passed as given; the doc comment above describes at most
                // one user in the result.
                var result = ProcessReadOnly.GetUsers<T>(applicationId, applicationUser);
                return result;
            }
        }

        /// <summary>
        /// Retrieves and returns a paged list of <see cref="User"/> objects, matched against email address
        /// </summary>
        /// <typeparam name="T">Type used to select the derived type of <see cref="User"/> to return.</typeparam>
        /// <param name="emailFilter">Filter to apply to extract only users with matching email addresses.</param>
        /// <param name="startPage">Page offset. 0 for the first page, etc.</param>
        /// <param name="pageSize">The maximum number of objects to return.</param>
        /// <param name="returnedUsers">This is the total number of returned objects before pages are removed.</param>
        /// <returns>List of <see cref="User"/> objects matching against emailFilter for the given startPage and pageSize.</returns>
        public IEnumerable<T> GetUsers<T>(string emailFilter, int startPage, int pageSize, out int returnedUsers) where T : Shared.DataModel.User, new()
        {
            using (Log.InfoCall("GetUsers"))
            {
                // returnedUsers is set by ProcessReadOnly to the count before paging, so callers
                // can work out how many pages exist.
                var result = ProcessReadOnly.GetUsers<T>(emailFilter, startPage, pageSize, out returnedUsers);
                return result;
            }
        }

        public Shared.DataModel.User AddUser(Shared.DataModel.User user, string userName,
            byte[] encryptedPassword, out ApplicationUser appUser, out IPrincipal principal)
        {
            using (Log.InfoCall("AddUser"))
            {
                // appUser and principal are both filled by Process along with the returned user;
                // the password is passed still encrypted.
                var result = Process.AddUser(user, userName, encryptedPassword, out appUser, out principal);
                return result;
            }
        }

        public void UpdateUser(Shared.DataModel.User user)
        {
            using (Log.InfoCall("UpdateUser"))
            {
                // Update without images.
                Process.UpdateUser(user);
            }
        }

        public void UpdateUser(Shared.DataModel.User user, ImageType imageType, byte[] originalImage, byte[] scaledImage)
        {
            using (Log.InfoCall("UpdateUser"))
            {
                // Update with the image type and both image sizes.
                Process.UpdateUser(user, imageType, originalImage, scaledImage);
            }
        }

        public Shared.DataModel.User ApplicationAddUser(int applicationId, Shared.DataModel.User pulseUserInfo, string userName)
        {
            using (Log.InfoCall("ApplicationAddUser"))
            {
                // Links a user record to the given application under userName and returns the user
                // from Process.
                var result = Process.ApplicationAddUser(applicationId, pulseUserInfo, userName);
                return result;
            }
        }
        #endregion

        #region Wall Methods
        /// <summary>
        /// Short form of AddStatusPost for posts with no change of importance and no metric.
        /// </summary>
        public int AddStatusPost(int applicationId, int publisherType, string publisher, string correlationId,
            Importance importance, string text, string vardoc)
        {
            using (Log.InfoCall("AddStatusPost"))
            {
                // Forwards to the long overload with the same importance as both previous and new
                // and an empty metric, so the log shows two nested AddStatusPost scopes.
                return AddStatusPost(applicationId, publisherType, publisher, correlationId, importance, importance,
                    String.Empty, text, vardoc);
            }
        }

        public int AddStatusPost(int applicationId, int publisherType, string publisher,
            string correlationId, Importance prevImportance, Importance newImportance,
            string metric, string text, string vardoc)
        {
            using (Log.InfoCall("AddStatusPost"))
            {
                // Process returns a Comment; only its PostId is given back to the caller.
                Comment result = Process.AddStatusPost(applicationId, publisherType, publisher, correlationId,
                    prevImportance, newImportance, metric, text, vardoc);
                return result.PostId;
            }
        }

        public Story AddPost(Post post)
        {
            using (Log.InfoCall("AddPost"))
            {
                // The one-argument AddPost is the same call with demo mode off.
                var result = Process.AddPost(post, false);
                return result;
            }
        }

        public Story AddPost(Post post, bool isInDemoMode)
        {
            using (Log.InfoCall("AddPost"))
            {
                // The demo-mode flag is passed through to Process unchanged.
                var result = Process.AddPost(post, isInDemoMode);
                return result;
            }
        }

        public StoryComment AddComment(Comment comment)
        {
            using (Log.InfoCall("AddComment"))
            {
                // The one-argument AddComment is the same call with demo mode off.
                var result = Process.AddComment(comment, false);
                return result;
            }
        }

        public StoryComment AddComment(Comment comment, bool isInDemoMode)
        {
            using (Log.InfoCall("AddComment"))
            {
                var result = Process.AddComment(comment, isInDemoMode);
                return result;
            }
        }

        public void DeleteComment(int commentId)
        {
            using (Log.InfoCall("DeleteComment"))
            {
                // Deletes by comment id only; no user id is passed.
                Process.DeleteComment(commentId);
            }
        }

        public List<Shared.DataModel.Story> GetWall(int userId, int directoryObject, int storyCount, int storyCursorListSize,
            int commentTailCount, StoryOrder order, WallFilter filter, out int[] storyCursorList, out DateTime asof)
        {
            using (Log.InfoCall("GetWall"))
            {
                // storyCursorList and asof are filled by ProcessReadOnly; the story count and
                // cursor list size are passed as given.
                var result = ProcessReadOnly.GetWall(userId, directoryObject, storyCount, storyCursorListSize,
                    commentTailCount, order, filter, out storyCursorList, out asof);
                return result;
            }
        }

        public List<Story> GetMostRecentNews(int userId, int storyCount, int storyCursorListSize,
            int commentTailCount, MostRecentFilter filter, out int[] storyCursorList, out DateTime asof)
        {
            using (Log.InfoCall("GetMostRecentNews"))
            {
                // Same out values as GetWall, but for the news feed selected by the
                // MostRecentFilter.
                var result = ProcessReadOnly.GetMostRecentNews(userId, storyCount, storyCursorListSize,
                    commentTailCount, filter, out storyCursorList, out asof);
                return result;
            }
        }

        public List<Story> GetMostRecentNews(int userId, int storyCount, int storyCursorListSize,
            int commentTailCount, StoryOrder order, out int[] storyCursorList, out DateTime asof)
        {
            using (Log.InfoCall("GetMostRecentNews (deprecated)"))
            {
                // Converts by numeric value, the same as the StoryOrder overload of
                // GetNewsTimeline; C# enum casts do not check the value, so a StoryOrder value
                // with no matching filter member is passed on as an unnamed number.
                var filter = (MostRecentFilter)order;
                var result = ProcessReadOnly.GetMostRecentNews(userId, storyCount, storyCursorListSize,
                    commentTailCount, filter, out storyCursorList, out asof);
                return result;
            }
        }

        public List<Story> GetTopNews(int userId, int storyCount, int storyCursorListSize,
            int commentTailCount, out int[] storyCursorList)
        {
            using (Log.InfoCall("GetTopNews"))
            {
                // Unlike the other feed calls, this one has no asof output.
                var result = ProcessReadOnly.GetTopNews(userId, storyCount, storyCursorListSize,
                    commentTailCount, out storyCursorList);
                return result;
            }
        }

        public List<Story> SearchStories(int userId, string searchFilter, PostSearchFilter postFilter, FollowSearchFilter followFilter,
            int storyCount, int storyCursorListSize, int commentTailCount,
            out int[] storyCursorList, out DateTime asof)
        {
            using (Log.InfoCall("SearchStories"))
            {
                // A null filter becomes an empty string before the pattern is built.
                var search = searchFilter ?? string.Empty;
                // The filter is wrapped in % only when it neither starts nor ends with one: "news"
                // becomes "%news%", "news%" and "%news" stay as written, and an empty filter
                // becomes "%%".
                if (!search.StartsWith("%") && !search.EndsWith("%"))
                {
                    search = "%" + search + "%";
                }
                var result = ProcessReadOnly.SearchStories(userId, search, postFilter, followFilter, storyCount,
                   storyCursorListSize, commentTailCount, out storyCursorList, out asof);

                return result;
            }
        }

        public List<Story> GetBookmarkedStories(int userId, int storyCount, int storyCursorListSize,
            int commentTailCount, StoryOrder order, out int[] storyCursorList, out DateTime asof)
        {
            using (Log.InfoCall("GetBookmarkedStories"))
            {
                // Bookmarked stories use the StoryOrder directly; no cast to a filter is needed
                // here.
                var result = ProcessReadOnly.GetBookmarkedStories(userId, storyCount, storyCursorListSize,
                    commentTailCount, order, out storyCursorList, out asof);
                return result;
            }
        }

        public List<Story> GetStorySummaries(int userId, IEnumerable<int> summaryStoryIds,
            int commentTailCount, IEnumerable<int> completeStoryIds)
        {
            using (Log.InfoCall("GetStorySummaries"))
            {
                // Same as the overload below with a null asof.
                return ProcessReadOnly.GetStorySummaries(userId, summaryStoryIds, commentTailCount, completeStoryIds, null);
            }
        }

        public List<Story> GetStorySummaries(int userId, IEnumerable<int> summaryStoryIds,
            int commentTailCount, IEnumerable<int> completeStoryIds, DateTime? asof)
        {
            using (Log.InfoCall("GetStorySummaries"))
            {
                // summaryStoryIds and completeStoryIds are passed as separate lists, so the callee
                // can treat the two sets of ids differently.
                return ProcessReadOnly.GetStorySummaries(userId, summaryStoryIds, commentTailCount, completeStoryIds, asof);
            }
        }

        public Story GetStory(int userId, int postId)
        {
            using (Log.InfoCall("GetStory(userId,postId)"))
            {
                // Short form with no comment paging.
                return ProcessReadOnly.GetStory(userId, postId);
            }
        }

        public Story GetStory(int userId, int postId, int commentTailCount, ActivityFilter filter, out bool moreComments)
        {
            using (Log.InfoCall("GetStory(userId,postId,commentTailCount,cursorListSize)"))
            {
                // moreComments is set by ProcessReadOnly and tells whether older comments exist
                // beyond commentTailCount.
                return ProcessReadOnly.GetStory(userId, postId, commentTailCount, filter, out moreComments);
            }
        }

        public List<StoryComment> GetStoryComments(int restartCommentId, int numberComments, ActivityFilter filter, out bool moreComments)
        {
            using (Log.InfoCall("GetStoryComments"))
            {
                // Pages comments starting from restartCommentId; moreComments reports whether more
                // remain.
                var comments = ProcessReadOnly.GetStoryComments(restartCommentId, numberComments, filter, out moreComments);
                return comments;
            }
        }

        public List<StoryComment> GetStoryComments(int restartCommentId, int numberComments, bool includeRestartComment, 
            ActivityFilter filter, out bool moreComments)
        {
            using (Log.InfoCall("GetStoryComments"))
            {
                // The callee takes includeRestartComment after the filter, so the argument order
                // differs from this method's parameter order.
                var comments = ProcessReadOnly.GetStoryComments(restartCommentId, numberComments, filter, includeRestartComment, out moreComments);
                return comments;
            }
        }

        /// <summary>
        /// Gets a new <see cref="AdminInfo"/> instance based on the data stored in the database
        /// </summary>
        /// <typeparam name="T">Type of object to return</typeparam>
        public T GetPulseAdminInfo<T>() where T : AdminInfo, new()
        {
            using (Log.InfoCall("GetPulseAdminInfo"))
            {
                // T is chosen by the caller; the values come from the database through
                // ProcessReadOnly.
                return ProcessReadOnly.GetPulseAdminInfo<T>();
            }
        }
        /// <summary>
        /// Updates the <see cref="AdminInfo"/> instance data in the database.
        /// </summary>
        public void SetPulseAdminInfo(AdminInfo info)
        {
            using (Log.InfoCall("SetPulseAdminInfo"))
            {
                // Writes the admin settings through Process.
                Process.SetPulseAdminInfo(info);
            }
        }
        /// <summary>
        /// Gets a bool value indicating if SMTP for notifications is configured.
        /// </summary>
        public bool IsSmtpConfigured
        {
            get
            {
                // Checks the stored SMTP settings in order and returns false at the first missing
                // item.
                using (Log.InfoCall("IsSmtpConfigured"))
                {
                    // Configuration comes from the notification provider's single shared instance.
                    SmtpConfiguration config = SmtpNotificationProvider.Instance.GetConfiguration();

                    if (config == null)
                        return false;

                    // Whitespace-only values count as missing, the same as null or empty.
                    if (String.IsNullOrWhiteSpace(config.SmtpServer))
                        return false;

                    if (String.IsNullOrWhiteSpace(config.SenderAddress))
                        return false;

                    // User name and password are required only when authentication is switched on;
                    // for example a server, a sender and authentication off with no user name
                    // gives true.
                    if (config.RequiresAuthentication)
                    {
                        if (String.IsNullOrWhiteSpace(config.UserName))
                            return false;

                        if (String.IsNullOrWhiteSpace(config.Password))
                            return false;
                    }

                    return true;
                }
            }
        }
        #endregion

        #region Favorite and Following Management

        public void AddBookmark(int userId, int postId)
        {
            using (Log.InfoCall("AddBookmark"))
            {
                // Adds a bookmark on one post for one user.
                Process.AddBookmark(userId, postId);
            }
        }

        public void DeleteBookmark(int userId, int postId)
        {
            using (Log.InfoCall("DeleteBookmark"))
            {
                Process.DeleteBookmark(userId, postId);
            }
        }

        public int GetNumberBookmarks(int userId)
        {
            using (Log.InfoCall("GetNumberBookmarks"))
            {
                // Returns the count from ProcessReadOnly without changing it.
                var n = ProcessReadOnly.GetNumberBookmarks(userId);
                return n;
            }
        }

        public List<T> GetFavorites<T>(int? userId) where T : Favorite, new()
        {
            using (Log.InfoCall("GetFavorites"))
            {
                // A null userId is passed on as null.
                var result = ProcessReadOnly.GetFavorites<T>(userId);
                return result;
            }
        }

        public T AddFavorite<T>(int userId, int objectId) where T : Favorite, new()
        {
            using (Log.InfoCall("AddFavorite"))
            {
                // The new favorite is returned typed as T.
                var result = Process.AddFavorite<T>(userId, objectId);
                return result;
            }
        }

        public void DeleteFavorite(int userId, int objectId)
        {
            using (Log.InfoCall("DeleteFavorite"))
            {
                // Removes the favorite link between the user and the object.
                Process.DeleteFavorite(userId, objectId);
            }
        }

        public List<T> GetFollowings<T>(int? userId) where T : Following, new()
        {
            using (Log.InfoCall("GetFollowings"))
            {
                // A null userId is passed on unchanged, as with favorites.
                var result = ProcessReadOnly.GetFollowings<T>(userId);
                return result;
            }
        }

        public List<T> GetFollowers<T>(int? objectId) where T : Follower, new()
        {
            using (Log.InfoCall("GetFollowers"))
            {
                // Lists the followers of one object; a null objectId is passed on.
                var result = ProcessReadOnly.GetFollowers<T>(objectId);
                return result;
            }
        }

        public List<T> AddFollowing<T>(int userId, int objectId) where T : Follower, new()
        {
            using (Log.InfoCall("AddFollowing(userId, objectId)"))
            {
                // The single-object form is wrapped in a one-element array and sent to the list
                // overload, so demo mode is off and two log scopes are opened.
                var result = AddFollowing<T>(userId, new[] { objectId });
                return result;
            }
        }

        public List<T> AddFollowing<T>(int userId, int objectId, bool isInDemoMode) where T : Follower, new()
        {
            using (Log.InfoCall("AddFollowing(userId, objectId)"))
            {
                // Goes straight to Process with a one-element array and the caller's demo flag.
                var result = Process.AddFollowing<T>(userId, new[] { objectId }, isInDemoMode);
                return result;
            }
        }

        public List<T> AddFollowing<T>(int userId, IEnumerable<int> objects) where T : Follower, new()
        {
            using (Log.InfoCall("AddFollowing(userId, objects)"))
            {
                // The list overload without a flag runs with demo mode off.
                var result = Process.AddFollowing<T>(userId, objects, false);
                return result;
            }
        }

        public List<T> AddFollowing<T>(int userId, IEnumerable<int> objects, bool isInDemoMode) where T : Follower, new()
        {
            using (Log.InfoCall("AddFollowing(userId, objects)"))
            {
                var result = Process.AddFollowing<T>(userId, objects, isInDemoMode);
                return result;
            }
        }

        public List<T> DeleteFollowing<T>(int userId, int objectId) where T : Follower, new()
        {
            using (Log.InfoCall("DeleteFollowing"))
            {
                // The form without a flag runs with demo mode off.
                var result = Process.DeleteFollowing<T>(userId, objectId, false);
                return result;
            }
        }

        public List<T> DeleteFollowing<T>(int userId, int objectId, bool isInDemoMode) where T : Follower, new()
        {
            using (Log.InfoCall("DeleteFollowing"))
            {
                var result = Process.DeleteFollowing<T>(userId, objectId, isInDemoMode);
                return result;
            }
        }

        public int[] FollowStory(int userId, int postId)
        {
            using (Log.InfoCall("FollowStory"))
            {
                // SetFollowStory's third argument selects the action: true follows, false
                // unfollows and null resets; the fourth is demo mode.
                var result = Process.SetFollowStory(userId, postId, true, false);
                return result;
            }
        }

        public int[] FollowStory(int userId, int postId, bool isInDemoMode)
        {
            using (Log.InfoCall("FollowStory"))
            {
                var result = Process.SetFollowStory(userId, postId, true, isInDemoMode);
                return result;
            }
        }

        public int[] UnfollowStory(int userId, int postId)
        {
            using (Log.InfoCall("UnfollowStory"))
            {
                // false in the third argument unfollows.
                var result = Process.SetFollowStory(userId, postId, false, false);
                return result;
            }
        }

        public int[] UnfollowStory(int userId, int postId, bool isInDemoMode)
        {
            using (Log.InfoCall("UnfollowStory"))
            {
                var result = Process.SetFollowStory(userId, postId, false, isInDemoMode);
                return result;
            }
        }

        public int[] ResetFollowStory(int userId, int postId)
        {
            using (Log.InfoCall("ResetFollowStory"))
            {
                // null resets the follow state; the reset has no demo-mode overload and always
                // passes false.
                var result = Process.SetFollowStory(userId, postId, null, false);
                return result;
            }
        }

        public int[] LikeComment(int userId, int commentId)
        {
            using (Log.InfoCall("LikeComment"))
            {
                // SetLikeComment uses the same scheme: true likes, false unlikes, null resets,
                // with demo mode last.
                var result = Process.SetLikeComment(userId, commentId, true, false);
                return result;
            }
        }

        public int[] LikeComment(int userId, int commentId, bool isInDemoMode)
        {
            using (Log.InfoCall("LikeComment"))
            {
                var result = Process.SetLikeComment(userId, commentId, true, isInDemoMode);
                return result;
            }
        }

        public int[] UnLikeComment(int userId, int commentId)
        {
            using (Log.InfoCall("UnLikeComment"))
            {
                // false in the third argument removes the like.
                var result = Process.SetLikeComment(userId, commentId, false, false);
                return result;
            }
        }

        public int[] UnLikeComment(int userId, int commentId, bool isInDemoMode)
        {
            using (Log.InfoCall("UnLikeComment"))
            {
                var result = Process.SetLikeComment(userId, commentId, false, isInDemoMode);
                return result;
            }
        }

        public int[] ResetLikeComment(int userId, int commentId)
        {
            using (Log.InfoCall("ResetLikeComment"))
            {
                // null resets the like state, with demo mode off as in the story reset.
                var result = Process.SetLikeComment(userId, commentId, null, false);
                return result;
            }
        }
        #endregion

        #region Directory Object Methods
        public IDirectoryObject GetDirectoryObject(int id, bool useCache)
        {
            using (Log.InfoCall("GetDirectoryObject(id, useCache"))
            {
                // Single lookup by id; useCache is passed through to decide whether cached objects
                // may be returned.
                return ProcessReadOnly.GetDirectoryObject(id, useCache);
            }
        }

        public IDirectoryObject GetDirectoryObject(string name, bool useCache)
        {
            using (Log.InfoCall("GetDirectoryObject(name, useCache"))
            {
                // Lookup by name.
                return ProcessReadOnly.GetDirectoryObject(name, useCache);
            }
        }

        /// <summary>
        /// Only the parameter order, bool before string, separates this short-name lookup from the
        /// name lookup above, so swapping the arguments calls a different lookup.
        /// </summary>
        public IDirectoryObject GetDirectoryObject(bool useCache, string shortName)
        {
            using (Log.InfoCall("GetDirectoryObject(useCache, shortName"))
            {
                return ProcessReadOnly.GetDirectoryObjectShortName(shortName, useCache);
            }
        }

        public IDirectoryObject[] GetDirectoryObject(int[] ids, bool useCache)
        {
            using (Log.InfoCall("GetDirectoryObject(ids, useCache"))
            {
                // The result has the same length and order as ids, and each entry comes from a
                // separate single lookup with its own log scope; an empty array gives an empty
                // result.
                var result = new IDirectoryObject[ids.Length];
                for (int k = 0; k < ids.Length; k++)
                {
                    result[k] = GetDirectoryObject(ids[k], useCache);
                }
                return result;
            }
        }

        public IDirectoryObjectEx GetDirectoryObjectEx(int id, bool useCache)
        {
            using (Log.InfoCall("GetDirectoryObjectEx(id, useCache"))
            {
                // Extended form of the id lookup, returning IDirectoryObjectEx.
                return ProcessReadOnly.GetDirectoryObjectEx(id, useCache);
            }
        }

        public IDirectoryObjectEx GetDirectoryObjectEx(string name, bool useCache)
        {
            using (Log.InfoCall("GetDirectoryObjectEx(name, useCache"))
            {
                return ProcessReadOnly.GetDirectoryObjectEx(name, useCache);
            }
        }

        /// <summary>
        /// As with the plain lookup, bool before string selects the short-name lookup.
        /// </summary>
        public IDirectoryObjectEx GetDirectoryObjectEx(bool useCache, string shortName)
        {
            using (Log.InfoCall("GetDirectoryObjectEx(useCache, shortName"))
            {
                return ProcessReadOnly.GetDirectoryObjectShortNameEx(shortName, useCache);
            }
        }

        public IDirectoryObjectEx[] GetDirectoryObjectEx(int[] ids, bool useCache)
        {
            using (Log.InfoCall("GetDirectoryObjectEx(ids, useCache"))
            {
                // Same per-id loop as the plain array lookup, using the extended single lookup.
                var result = new IDirectoryObjectEx[ids.Length];
                for (var k = 0; k < ids.Length; k++)
                {
                    result[k] = GetDirectoryObjectEx(ids[k], useCache);
                }
                return result;
            }
        }

        public List<IDirectoryObject> GetDirectory<T>(int? callerId, DirectoryType? objectType, string nameFilter, 
            int? page, int? pageSize, out bool more) where T: IDirectoryObjectFactory, new()
        {
            // totalPages is computed and then dropped; no follow filter is applied.
            int totalPages;
            return GetDirectory<T>(callerId, objectType, FollowFilter.NoFilter, nameFilter, page, pageSize, out more, out totalPages);
        }

        public List<IDirectoryObject> GetDirectory<T>(int? callerId, DirectoryType? objectType, 
            string nameFilter, int? page, int? pageSize, out bool more, out int totalPages) where T : IDirectoryObjectFactory, new()
        {
            // Same as the fuller overload with FollowFilter.NoFilter.
            return GetDirectory<T>(callerId, objectType, FollowFilter.NoFilter, nameFilter, page, pageSize, out more, out totalPages);
        }

        public List<IDirectoryObject> GetDirectory<T>(int? callerId, DirectoryType? objectType, FollowFilter? followFilter,
            string nameFilter, int? page, int? pageSize, out bool more, out int totalPages) where T : IDirectoryObjectFactory, new()
        {
            using (Log.InfoCall("GetDirectory"))
            {
                // A new factory of type T is created on each call through the new() constraint and
                // passed to ProcessReadOnly.
                var factory = new T();
                // The callee takes the follow filter before the object type, so the argument order
                // differs from this method's parameter order.
                var result = ProcessReadOnly.GetDirectory(factory, callerId, followFilter, objectType, nameFilter, page, pageSize, out more, out totalPages);
                return result;
            }
        }

        public List<IDirectoryObject> GetDirectory<T>(int? callerId, DirectoryType? objectType, FavoriteFilter? favFilter,
            string nameFilter, int? page, int? pageSize, out bool more, out int totalPages) where T : IDirectoryObjectFactory, new()
        {
            using (Log.InfoCall("GetDirectory"))
            {
                var factory = new T();
                // The favorite variant passes FollowFilter.NoFilter together with the favorite
                // filter.
                var result = ProcessReadOnly.GetDirectory(factory, callerId, FollowFilter.NoFilter, favFilter, 
                                                          objectType, nameFilter, page, pageSize, out more, out totalPages);
                return result;
            }
        }

        public Int32 SetImage(int objectId, ImageData imageData)
        {
            using (Log.InfoCall("SetImage"))
            {
                // ImageData supplies the type and the original bytes, and the scaled image is
                // passed as null.
                var result = Process.SetImage(objectId, imageData.ImageType, imageData.Data, null);
                return result;
            }
        }

        public Int32 SetImage(int objectId, ImageType imageType, byte[] originalImage, byte[] scaledImage)
        {
            using (Log.InfoCall("SetImage(objectId,imageType,originalImage,scaledImage)"))
            {
                // Both the original and the scaled image come from the caller.
                var result = Process.SetImage(objectId, imageType, originalImage, scaledImage);
                return result;
            }
        }

        /// <summary>
        /// Gets the image data from the image table for the given objectId.
        /// </summary>
        /// <param name="objectId">The 'objectId' column to match against.</param>
        /// <param name="defaultImage">Indicates a default image was requested if the return value is null.</param>
        /// <returns>Image data bytes.</returns>
        public ImageData GetImage(int objectId, ref bool defaultImage)
        {
            using (Log.InfoCall("GetImage"))
            {
                // The shared GetImage takes the image id first and the object id second; this
                // overload fills only the object id.
                var result = ProcessReadOnly.GetImage(null, objectId, ref defaultImage);
                return result;
            }
        }

        /// <summary>
        /// Gets the image data from the image table for the given imageId.
        /// </summary>
        /// <param name="imageId">The 'imageId' column to match against.</param>
        /// <param name="defaultImage">Indicates a default image was requested if the return value is null.</param>
        /// <returns>Image data bytes.</returns>
        public ImageData GetImageId(int imageId, ref bool defaultImage)
        {
            using (Log.InfoCall("GetImageId"))
            {
                // Fills only the image id slot; defaultImage is passed by ref, so ProcessReadOnly
                // can set it for the caller.
                var result = ProcessReadOnly.GetImage(imageId, null, ref defaultImage);
                return result;
            }
        }

        public ImageData GetDefaultImage(DirectoryObjectType objectType)
        {
            using (Log.InfoCall("GetDefaultImage"))
            {
                // Returns the default image stored for the given object type.
                var result = ProcessReadOnly.GetDefaultImage(objectType);
                return result;
            }
        }

        public NotificationConfig GetUserNotificationConfig(int userId)
        {
            using (Log.InfoCall("GetUserNotificationConfig"))
            {
                // Only the first configuration is returned, and an empty list gives null; any
                // further entries are ignored.
                var notifications = ProcessReadOnly.GetUserNotificationConfig(userId);
                if (notifications.Count == 0)
                    return null;

                return notifications[0];
            }
        }

        public void SetUserNotificationConfig(int userId, NotificationConfig config)
        {
            using (Log.InfoCall("SetUserNotificationConfig"))
            {
                // Writes the user's notification settings through Process.
                Process.SetUserNotificationConfig(userId, config);
            }
        }

        public List<Invitation> AddInvitation(int userId, IEnumerable<string> email, string message)
        {
            using (Log.InfoCall("AddInvitation"))
            {
                // Creates invitations for all the given email addresses with one message and
                // returns the resulting records.
                var result = Process.AddInvitation(userId, email, message);
                return result;
            }
        }

        public List<Invitation> GetInvitations(int? userId, string email)
        {
            using (Log.InfoCall("GetInvitations"))
            {
                // Either argument may narrow the search; a null userId is passed on as null.
                var result = ProcessReadOnly.GetInvitations(userId, email);
                return result;
            }
        }

        public void DeleteInvitation(int userId, IEnumerable<string> email)
        {
            using (Log.InfoCall("DeleteInvitation"))
            {
                // Removes the user's invitations for the listed addresses.
                Process.DeleteInvitation(userId, email);
            }
        }

        public List<NotificationSummaryGroup> GetNotifications(int userId, TimeSpan callerTimeZoneOffset, DateTime? start, TimeSpan? span)
        {
            using (Log.InfoCall("GetNotifications"))
            {
                // The caller's time zone offset, start and span are passed on so ProcessReadOnly
                // can group the notifications.
                var result = ProcessReadOnly.GetNotifications(userId, callerTimeZoneOffset, start, span);
                return result;
            }
        }

        public void TestNotification(int sourceId, int targetId, int recipientId, ActivityType activity, int? postId, int? commentId)
        {
            using (Log.InfoCall("TestNotification"))
            {
                // Built as the mail loop reads a row (the target is the wall). Id 0 matches no stored
                // notification, so the status reported for it changes nothing.
                Func<int, IDirectoryObject> get = id => ProcessReadOnly.GetDirectoryObject(id, true);
                // Display names use the Alias and fall back to the Name when the Alias is null or
                // empty.
                Func<IDirectoryObject, string> name = o => string.IsNullOrEmpty(o.Alias) ? o.Name : o.Alias;
                // Three lookups with caching allowed; the target supplies both the target and the
                // wall fields below.
                IDirectoryObject source = get(sourceId), target = get(targetId), recipient = get(recipientId);
                // Story maps to PostOnYourWall, Comment to CommentOnYourPost, and any other
                // activity to AppUpdateStatus; the recipient's Name becomes RecipientEmail, and
                // the value FormatNotification returns is not used here.
                NotificationManager.Instance.FormatNotification(new Notification
                {
                    Activity = activity == ActivityType.Story ? NotificationActivity.PostOnYourWall
                        : activity == ActivityType.Comment ? NotificationActivity.CommentOnYourPost : NotificationActivity.AppUpdateStatus,
                    SourceId = sourceId, SourceName = name(source),
                    TargetId = targetId, TargetName = name(target), WallId = targetId, WallName = name(target),
                    RecipientId = recipientId, RecipientName = name(recipient), RecipientEmail = recipient.Name,
                    PostId = postId, CommentId = commentId
                });
            }
        }

        public int[] GetActivityTimelineCounts(int userid, int objectid, NewsFeedType feedtype, ActivityFilter activitytype, 
            DateTime start, DateTime end, int numslices, out int maxValue)
        {
            using (Log.InfoCall("GetActivityTimelineCounts"))
            {
                // The activity filter is passed as its integer value together with the caller's
                // feed type.
                var result = ProcessReadOnly.GetActivityTimelineCounts(userid, objectid, feedtype, (int)activitytype, start, end, numslices, out maxValue);
                return result;
            }
        }

        public int[] GetNewsTimelineCounts(int userid, int objectid, MostRecentFilter filter, 
            DateTime start, DateTime end, int numslices, out int maxValue)
        {
            using (Log.InfoCall("GetNewsTimelineCounts"))
            {
                // The news variant uses the same counter with NewsFeedType.NewsFeed and the
                // MostRecentFilter value as the integer filter.
                var result = ProcessReadOnly.GetActivityTimelineCounts(userid, objectid, NewsFeedType.NewsFeed, (int)filter, start, end, numslices, out maxValue);
                return result;
            }
        }

        public int[] GetWallTimelineCounts(int userid, int objectid, WallFilter filter,
            DateTime start, DateTime end, int numslices, out int maxValue)
        {
            using (Log.InfoCall("GetWallTimelineCounts"))
            {
                // The wall variant uses NewsFeedType.Wall and the WallFilter value, so the three
                // timeline counters differ only in feed type and in the enum that supplies the
                // filter.
                var result = ProcessReadOnly.GetActivityTimelineCounts(userid, objectid, NewsFeedType.Wall, (int)filter, start, end, numslices, out maxValue);
                return result;
            }
        }

        public  List<Story> GetNewsTimeline(int objectid, DateTime start, DateTime end, int storyCount, 
            int storyListCursorSize, int tailCommentCount, MostRecentFilter filter, out int[] cursorCursorList, out DateTime asof)
        {
            using (Log.InfoCall("GetNewsTimeline"))
            {
                // cursorCursorList and asof are filled by ProcessReadOnly.
                var result = ProcessReadOnly.GetNewsTimeline(objectid, start, end, storyCount, storyListCursorSize, tailCommentCount, filter, out cursorCursorList, out asof);
                return result;
            }
        }

        public List<Story> GetNewsTimeline(int objectid, DateTime start, DateTime end, int storyCount, 
            int storyListCursorSize, int tailCommentCount, StoryOrder order, out int[] cursorCursorList, out DateTime asof)
        {
            using (Log.InfoCall("GetNewsTimeline"))
            {
                // Serializing in framework 2.0 does not support the undelying type of enumerated types
                // Since StoryOrder and MostRecentFilter are identical we cast one to the other
                var filter = (MostRecentFilter)order;
                // After the cast this overload behaves exactly like the MostRecentFilter overload
                // above.
                var result = ProcessReadOnly.GetNewsTimeline(objectid, start, end, storyCount, storyListCursorSize, tailCommentCount, filter, out cursorCursorList, out asof);
                return result;
            }
        }

        public List<Story> GetWallTimeline(int userId, int directoryObject, DateTime start, DateTime end, int storyCount, 
            int storyListCursorSize, int tailCommentCount, StoryOrder order, WallFilter filter,
            out int[] cursorCursorList, out DateTime asof)
        {
            using (Log.InfoCall("GetWallTimeline"))
            {
                // The wall timeline takes both the story order and the wall filter, with no cast
                // between them.
                var result = ProcessReadOnly.GetWallTimeline(userId, directoryObject, start, end, storyCount, storyListCursorSize, tailCommentCount, order, filter, out cursorCursorList, out asof);
                return result;
            }
        }

        #endregion
    }
}
