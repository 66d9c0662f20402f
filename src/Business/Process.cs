/*
 * Runs the write side of the newsfeed service through stored procedures. Most methods fetch a
 * named parameter set with GetSPParameterSet, fill in its values, execute the procedure, and read
 * output parameters or result rows back into model objects. Lists of ids, emails or notification
 * states are first written as small XML strings and sent as a single parameter. Post and comment
 * text goes through FixupBracketedMentions, then FixupFreeFormMentions, and GetMentionsInternal
 * merges the ids they collect into the mention XML. Several writes run inside NewTransactionScope
 * and, in demo mode, skip Complete while still returning what they read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Transactions;
using System.Xml;
using System.Xml.Serialization;
using TracerX;
using Melretro.Newsfeed.Core;
using Melretro.Newsfeed.Core.DataModel;
using Melretro.Newsfeed.Shared.DataModel;
using Melretro.Newsfeed.Shared.Security;
using Wintellect.PowerCollections.Pulse;

namespace Melretro.Newsfeed.Service.Business
{
    /// <summary>
    /// Every member here is static. The data helpers it calls (GetSPParameterSet, ExecuteNonQuery,
    /// ExecuteDataReader, NewTransactionScope) are not declared in this class and come through
    /// ProcessBase.
    /// </summary>
    internal class Process : ProcessBase
    {
        /// <summary>
        /// Used only by ApplicationAddUser, to record a failure before the exception is rethrown.
        /// </summary>
        private static readonly Logger Log = Logger.GetLogger("Process");
        /// <summary>
        /// Stored procedure names. Each method passes the same constant to GetSPParameterSet and to
        /// the execute call. Every key set on the returned dictionary must exist in that
        /// procedure's parameter set, or the Dictionary indexer throws KeyNotFoundException.
        /// </summary>
        const string AddApplicationProc = "p_AddApplication";
        const string UpdateObjectProc = "p_UpdateObject";
        const string SyncApplicationAssetsProc = "p_SyncApplicationAssetMappings";

        const string AddUserProc = "p_AddUser";
        const string MapUserProc = "p_MapUser";
        const string UpdateUserProc = "p_UpdateUser";


        const string AddStatusPostProc = "p_AddStatusPost";
        const string AddUserPostProc = "p_AddUserPost";
        const string AddUserCommentProc = "p_AddUserComment";
        const string DeleteCommentProc = "p_DeleteComment";
        
        const string SetPulseAdminInfoProc = "p_SetPulseAdminInfo";

        const string AddFavoriteProc = "p_AddFavorite";
        const string DeleteFavoriteProc = "p_DeleteFavorite";
        const string AddFollowingProc = "p_AddFollower";
        const string DeleteFollowingProc = "p_DeleteFollower";

        const string SetConfigInfoProc = "p_SetConfigInfo";
        const string SetImageProc = "p_SetImage";
        const string AddMentionsProc = "p_AddMentions";
        const string SetFollowStoryProc = "p_SetFollowStory";
        const string SetLikeCommentProc = "p_SetLikeComment";
        const string AddBookmarkProc = "p_AddBookmark";
        const string DeleteBookmarkProc = "p_DeleteBookmark";
        const string SetObjectStatusProc = "p_SetObjectStatus";
        const string SetNotificationConfigProc = "p_SetNotification";
        const string AddInvitationProc = "p_AddInvitation";
        const string DeleteInvitationProc = "p_Deleteinvitation";
        const string SetNotificationStatusProc = "p_SetNotificationStatus";

        /// <summary>
        /// Inserts an application and returns the same instance, with Id and ImageId filled from
        /// the procedure's output parameters.
        /// </summary>
        public static Application RegisterApplication(Application application, Byte[] imageData)
        {
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(AddApplicationProc);
            parameters["@Name"].Value = application.Name;
            parameters["@Alias"].Value = application.Alias;
            parameters["@Owner"].Value = application.OwnerId;
            // AbsoluteUri throws InvalidOperationException for a relative Uri, so EndPoint must be
            // a non-null absolute address.
            parameters["@Endpoint"].Value = application.EndPoint.AbsoluteUri;
            parameters["@ApplicationType"].Value = application.ApplicationType;
            // When imageData is null, @LargeImage keeps whatever value GetSPParameterSet returned
            // for it.
            if (imageData != null)
            {
                parameters["@LargeImage"].Value = imageData;
            }
            // Both output parameters are reset before the call and read after it. The int casts
            // below throw InvalidCastException if the procedure leaves either one as DBNull.
            parameters["@Id"].Value = DBNull.Value;
            parameters["@ImageId"].Value = DBNull.Value;


            ExecuteNonQuery(AddApplicationProc, CommandType.StoredProcedure, parameters);
            application.Id = (int)parameters["@Id"].Value;
            application.ImageId = (int)parameters["@ImageId"].Value;
            // Comes after the ids are read back, because ClearCache is keyed by the new Id.
            ProcessReadOnly.ClearCache(application.Id);
            return application;
        }

        /// <summary>
        /// Updates an object with no image change, so the change description gets no picture line.
        /// </summary>
        public static void UpdateObject(int userId, IDirectoryObject directoryObject)
        {
            UpdateObject(userId, directoryObject, false);
        }

        /// <summary>
        /// A non-null original stores the image through SetImage first, so the change description
        /// then includes 'Profile picture was changed'. When original is null, scaled is ignored
        /// and no image is written.
        /// </summary>
        public static void UpdateObject(int userId, IDirectoryObject directoryObject, ImageType imageType, byte[] original, byte[] scaled)
        {
            if (original != null)
            {
                SetImage(directoryObject.Id, imageType, original, scaled);
                UpdateObject(userId, directoryObject, true);
            }
            else
            {
                UpdateObject(userId, directoryObject, false);
            }
        }

        private static void UpdateObject(int userId, IDirectoryObject directoryObject, bool imageChanged)
        {
            // Must be read before the update runs, otherwise the comparison would see the new
            // values. The only difference from the read after the write is the second argument,
            // true here and false there.
            IDirectoryObject oldObject = ProcessReadOnly.GetDirectoryObject(directoryObject.Id, true);

            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(UpdateObjectProc);
            parameters["@UserId"].Value = userId;
            parameters["@Id"].Value = directoryObject.Id;
            parameters["@Name"].Value = directoryObject.Name;
            parameters["@ShortName"].Value = directoryObject.ShortName;
            parameters["@Alias"].Value = directoryObject.Alias;
            // OwnerId is nullable. A missing owner is sent as DBNull, because ADO.NET treats a
            // parameter whose Value is null as not supplied.
            if (directoryObject.OwnerId != null)
            {
                parameters["@Owner"].Value = (int)directoryObject.OwnerId;
            }
            else
            {
                parameters["@Owner"].Value = DBNull.Value;
            }
            // The description is null when the object could not be loaded, or an empty string when
            // no tracked field changed.
            parameters["@ChangeDesc"].Value = GetDirectoryObjectChangeDescription(oldObject, directoryObject, imageChanged);

            // Complete is reached only if the procedure returns without throwing.
            using (DatabaseTransactionScope scope = NewTransactionScope(TransactionScopeOption.Required))
            {
                ExecuteNonQuery(UpdateObjectProc, CommandType.StoredProcedure, parameters);
                scope.Complete();
            }

            // Reads the object again, passing false as the second argument. The returned value is
            // discarded.
            ProcessReadOnly.GetDirectoryObject(directoryObject.Id, false);
        }

        /// <summary>
        /// Builds newline-separated text for the tracked changes: owner, alias, short name, picture
        /// and, for users, title and phones. Example: same owner, Alias 'Ops' changed to 'Ops Team'
        /// and imageChanged true gives 'Name changed to Ops Team\nProfile picture was changed'.
        /// </summary>
        private static object GetDirectoryObjectChangeDescription(IDirectoryObject oldObject, IDirectoryObject directoryObject, bool imageChanged)
        {
            StringBuilder change = new StringBuilder();

            // A null old object is loaded again here. If that also returns null, the whole
            // description is null and no change text is built.
            if (oldObject == null)
            {
                oldObject = ProcessReadOnly.GetDirectoryObject(directoryObject.Id, true);
                if (oldObject == null)
                {
                    return null;
                }
            }
            // There are four owner cases. An unchanged owner adds nothing, a changed owner names
            // both aliases, a removed owner writes 'No owner' on the new side, and an added owner
            // writes it on the old side. oldOwner is loaded even when the owner is unchanged.
            if (oldObject.OwnerId != null)
            {
                var oldOwner = ProcessReadOnly.GetDirectoryObject((int)oldObject.OwnerId, true);
                if (directoryObject.OwnerId != null)
                {
                    if (oldObject.OwnerId != directoryObject.OwnerId)
                    {
                        var newOwner = ProcessReadOnly.GetDirectoryObject((int)directoryObject.OwnerId, true);
                        change.AppendFormat("Owner changed from {0} to {1}\n", oldOwner.Alias, newOwner.Alias);
                    }
                }
                else
                {
                    change.AppendFormat("Owner changed from {0} to 'No owner'\n", oldOwner.Alias);
                }
            }
            else
            {
                if (directoryObject.OwnerId != null)
                {
                    var newOwner = ProcessReadOnly.GetDirectoryObject((int)directoryObject.OwnerId, true);
                    change.AppendFormat("Owner changed from 'No owner' to {0}\n", newOwner.Alias);
                }
            }

            // The instance string Equals is ordinal and case-sensitive, so a change only in letter
            // case counts as a change. The old Alias and ShortName must be non-null for Equals to
            // be called on them.
            if (!oldObject.Alias.Equals(directoryObject.Alias))
            {
                change.AppendFormat("Name changed to {0}\n", directoryObject.Alias);
            }
            if (!oldObject.ShortName.Equals(directoryObject.ShortName))
            {
                change.AppendFormat("Profile name changed to {0}\n", directoryObject.ShortName);
            }
            if (imageChanged)
            {
                change.Append("Profile picture was changed\n");
            }

            // Title and phone changes are reported only when both the old and the new object are
            // User instances. Any other directory object type skips this block.
            var oldUser = oldObject as User;
            var newUser = directoryObject as User;
            if (oldUser != null && newUser != null)
            {
                string t;
                t = TestValueChange(oldUser.Title, newUser.Title, "Title changed to {0}\n");
                if (t != null)
                {
                    change.Append(t);
                }
                t = TestValueChange(oldUser.WorkPhone, newUser.WorkPhone, "Work phone changed to {0}\n");
                if (t != null)
                {
                    change.Append(t);
                }
                t = TestValueChange(oldUser.MobilePhone, newUser.MobilePhone, "Mobile phone changed to {0}\n");
                if (t != null)
                {
                    change.Append(t);
                }
            }

            // Every appended line ends in a newline. Dropping the last character leaves the lines
            // joined by single newlines, with none at the end.
            if (change.Length > 0)
            {
                change.Remove(change.Length - 1, 1);
            }
            // Caps the text at 1024 characters. For example, a 1500-character description is cut
            // to 1021 characters and '...' is appended, giving exactly 1024.
            if (change.Length > 1024)
            {
                change.Length = 1021;
                change.Append("...");
            }
            return change.ToString();
        }

        /// <summary>
        /// Returns the formatted line for a changed value, or null when the value is unchanged.
        /// Nulls count as empty, and a new value that is empty or whitespace is reported as
        /// 'blanks'. Example: old '555-1000' and new null give 'Work phone changed to blanks'. Old
        /// null and new '' give null.
        /// </summary>
        private static string TestValueChange(string oldValue, string newValue, string template)
        {
            if (oldValue == null) oldValue = string.Empty;
            if (newValue == null) newValue = string.Empty;
            if (!string.IsNullOrWhiteSpace(newValue))
            {
                // string.Equals is ordinal here, so a difference only in case or inner spacing
                // produces a line.
                if (!string.Equals(oldValue, newValue))
                {
                    return string.Format(template, newValue);
                }
            }
            else if (!string.Equals(oldValue, newValue))
            {
                return string.Format(template, "blanks");
            }
            return null;
        }

        /// <summary>
        /// Creates a newsfeed user for a login that already has credentials in the authentication
        /// application. It maps that login to the new user and returns the principal and the
        /// mapping through the out parameters. The required-field checks run before any credential
        /// check.
        /// </summary>
        public static User AddUser(User user, string userName, byte[] encryptedPassword, out ApplicationUser appUser, out IPrincipal principal)
        {
            if (String.IsNullOrWhiteSpace(user.Name))
            {
                throw new ArgumentException("User email address must be provided.");
            }
            if (String.IsNullOrWhiteSpace(user.FirstName))
            {
                throw new ArgumentException("User first name must be provided.");
            }
            if (String.IsNullOrWhiteSpace(user.LastName))
            {
                throw new ArgumentException("User last name must be provided.");
            }

            // Credentials are checked before anything is written. A null principal stops the call
            // with ApplicationException, and no user row is added.
            int appId = Authenticator.GetAuthenticationApplicationId();
            principal = Authenticator.AuthenticateUser(appId, userName, encryptedPassword);
            if (principal == null)
            {
                throw new ApplicationException("Unable to verify users credentials.");
            }
            // ApplicationAddUser sets user.Id on the object passed in, which is why the mapping
            // below reads user.Id.
            User newUser = ApplicationAddUser(appId, user, userName);
            appUser = new ApplicationUser();
            appUser.AppId = appId;
            appUser.UserId = user.Id;
            appUser.UserName = userName;
            // A principal that is already a PulsePrincipal is kept as it is. Any other kind is
            // wrapped with the new user id, the application id and the stored Name of the reloaded
            // user.
            if (!(principal is PulsePrincipal))
            {
                principal = new PulsePrincipal(principal, user.Id, appId, newUser.Name);
            }
            Authorization.MapPulsePrincipal(appUser.UserId, appUser.AppId, principal);
            // Returns the caller's object, whose Id is now set, not the newUser read back from the
            // database.
            return user;
        }

        /// <summary>
        /// Updates a user with no image change.
        /// </summary>
        internal static void UpdateUser(User newUser)
        {
            UpdateUser(newUser, false);
        }

        /// <summary>
        /// When original is non-null, stores the image first so the change description notes the
        /// new picture. Otherwise both byte arrays are ignored.
        /// </summary>
        internal static void UpdateUser(User newUser, ImageType imageType, byte[] original, byte[] scaled)
        {
            if (original != null)
            {
                SetImage(newUser.Id, imageType, original, scaled);
                UpdateUser(newUser, true);
            }
            else
            {
                UpdateUser(newUser, false);
            }
        }

        /// <summary>
        /// Uses the same required-field checks as AddUser. The old user is read before the write to
        /// build the change description, and the user is read again after it.
        /// </summary>
        private static void UpdateUser(User newUser, bool imageChanged)
        {
            if (String.IsNullOrWhiteSpace(newUser.Name))
            {
                throw new ArgumentException("User email address must be provided.");
            }
            if (String.IsNullOrWhiteSpace(newUser.FirstName))
            {
                throw new ArgumentException("User first name must be provided.");
            }
            if (String.IsNullOrWhiteSpace(newUser.LastName))
            {
                throw new ArgumentException("User last name must be provided.");
            }

            // The cast gives null if the id does not belong to a User, and
            // GetDirectoryObjectChangeDescription then loads the object itself.
            var oldUser = ProcessReadOnly.GetDirectoryObject(newUser.Id, true) as User;

            // Name carries the email address and is sent as @Email. No transaction scope is opened
            // in this method.
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(UpdateUserProc);
            parameters["@Id"].Value = newUser.Id;
            parameters["@ShortName"].Value = newUser.ShortName;
            parameters["@Email"].Value = newUser.Name;
            parameters["@FirstName"].Value = newUser.FirstName;
            parameters["@LastName"].Value = newUser.LastName;
            parameters["@Title"].Value = newUser.Title;
            parameters["@WorkPhone"].Value = newUser.WorkPhone;
            parameters["@MobilePhone"].Value = newUser.MobilePhone;
            parameters["@ChangeDesc"].Value = GetDirectoryObjectChangeDescription(oldUser, newUser, imageChanged);

            ExecuteNonQuery(UpdateUserProc, CommandType.StoredProcedure, parameters);
            // Second read with false as the second argument. The result is discarded, as at the
            // end of UpdateObject.
            ProcessReadOnly.GetDirectoryObject(newUser.Id, false);
        }

        /// <summary>
        /// Inserts a user, maps the given application login to it, then reloads the user by id.
        /// Fails if any user already has the same email, which is held in Name.
        /// </summary>
        internal static User ApplicationAddUser(int applicationId, User user, string userName)
        {
            if (String.IsNullOrWhiteSpace(user.Name))
            {
                throw new ArgumentException("User email address must be provided.");
            }
            if (String.IsNullOrWhiteSpace(user.FirstName))
            {
                throw new ArgumentException("User first name must be provided.");
            }
            if (String.IsNullOrWhiteSpace(user.LastName))
            {
                throw new ArgumentException("User last name must be provided.");
            }
            // A missing short name is built as first.last, with spaces, apostrophes and periods
            // removed. For example, FirstName ' Mary Ann ' and LastName "O'Neil" give
            // 'MaryAnn.ONeil'.
            if (String.IsNullOrWhiteSpace(user.ShortName))
            {
                user.ShortName = NormalizeName(user.FirstName.Trim()) + "." + NormalizeName(user.LastName.Trim());
            }

            User newUser;
            try
            {
                // Looks up by email only, with the id passed as null. A match throws, and the
                // catch below logs and rethrows it like any other failure.
                newUser = ProcessReadOnly.GetUser<User>(null, user.Name);
                if (newUser != null)
                {
                    throw new ApplicationException(String.Format("A user with a matching email address ({0}) already exists", user.Name));
                }
                Dictionary<string, IDataParameter> addUserParameters = GetSPParameterSet(AddUserProc);
                addUserParameters["@Email"].Value = user.Name;
                addUserParameters["@ShortName"].Value = user.ShortName;
                addUserParameters["@FirstName"].Value = user.FirstName;
                addUserParameters["@LastName"].Value = user.LastName;
                addUserParameters["@Title"].Value = user.Title;
                addUserParameters["@WorkPhone"].Value = user.WorkPhone;
                addUserParameters["@MobilePhone"].Value = user.MobilePhone;
                addUserParameters["@Id"].Value = DBNull.Value;
                // @UserId is filled only after the insert returns the new id, inside the scope.
                Dictionary<string, IDataParameter> mapUserParameters = GetSPParameterSet(MapUserProc);
                mapUserParameters["@AppId"].Value = applicationId;
                mapUserParameters["@AppUser"].Value = userName;
                // Both procedures run before Complete, so an exception from either one skips it.
                using (DatabaseTransactionScope transactionScope = NewTransactionScope(TransactionScopeOption.Required))
                {
                    // The reader is disposed without being read so that the output @Id can be
                    // used. SqlClient fills output parameters only after the reader is closed.
                    using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(AddUserProc, CommandType.StoredProcedure, addUserParameters, CommandBehavior.Default))
                    {
                        //do nothing
                    }
                    user.Id = (int)addUserParameters["@Id"].Value;
                    mapUserParameters["@UserId"].Value = user.Id;
                    ExecuteNonQuery(MapUserProc, CommandType.StoredProcedure, mapUserParameters);
                    transactionScope.Complete();
                }
                // Reloaded by id after the scope ends, so the returned object comes from the
                // database rather than the input.
                newUser = ProcessReadOnly.GetUser<User>(user.Id, null);
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original stack trace for the caller.
                Log.Error("Error adding user: ", ex);
                throw;
            }
            return newUser;
        }


        /// <summary>
        /// Removes only space, apostrophe and period characters, so tabs, hyphens and other
        /// punctuation stay. Example: "D'Arcy J. Lee" gives 'DArcyJLee'.
        /// </summary>
        public static string NormalizeName(string name)
        {
            StringBuilder shortName = new StringBuilder(name);
            shortName.Replace(" ", "");
            shortName.Replace("'", "");
            shortName.Replace(".", "");
            return shortName.ToString();
        }

        /// <summary>
        /// Maps a Newsfeed user to an application user.
        /// </summary>
        public static ApplicationUser MapUserToApplication(int pulseUserId, int applicationId, string applicationUserName, byte[] applicationPassword)
        {
            // The checks run in the order user name, application id, newsfeed user id, so only the
            // first missing value is reported. Zero counts as missing for both ids.
            if (string.IsNullOrWhiteSpace(applicationUserName))
            {
                throw new System.ArgumentException("Application user must be provided.");
            }
            else if (applicationId == 0)
            {
                throw new System.ArgumentException("Application id must be provided.");
            }
            else if (pulseUserId == 0)
            {
                throw new System.ArgumentException("Newsfeed user id must be provided.");
            }

            // Credentials are checked against the target application, not the authentication
            // application that AddUser uses.
            IPrincipal principal = Authenticator.AuthenticateUser(applicationId, applicationUserName, applicationPassword);

            if (principal == null)
            {
                throw new ApplicationException("Unable to verify users credentials.");
            }

            // The mapping runs without a scope of its own. The returned ApplicationUser is built
            // from the inputs, not read back from the database.
            Dictionary<string, IDataParameter> mapUserParameters = GetSPParameterSet(MapUserProc);
            mapUserParameters["@AppId"].Value = applicationId;
            mapUserParameters["@AppUser"].Value = applicationUserName;
            mapUserParameters["@UserId"].Value = pulseUserId;
            ExecuteNonQuery(MapUserProc, CommandType.StoredProcedure, mapUserParameters);
            ApplicationUser appUser = new ApplicationUser();
            appUser.AppId = applicationId;
            appUser.UserName = applicationUserName;
            appUser.UserId = pulseUserId;
            return appUser;
        }

        /// <summary>
        /// Builds a sentence about an importance change, then posts it through the other overload.
        /// Returns null without posting when the application id resolves to nothing. Example: alias
        /// 'Billing', metric 'cpu', a higher previous importance and text 'Check disk' give the
        /// emphasized alias, ' lowered @[$Metric:cpu] from ', the two emphasized importances joined
        /// by ' to ', then '.  Check disk.'.
        /// </summary>
        internal static Comment AddStatusPost(int applicationId, int publisherType, string publisher, string correlationId, Importance prevImportance, Importance newImportance, string metric, string text, string vardoc)
        {
            var app = ProcessReadOnly.GetDirectoryObject(applicationId, true);
            if (app == null) return null;
            var sb = new StringBuilder();
            sb.Append(Emphasize(app.Alias)).Append(" ");
            // Importance values compare by their underlying numbers, so a larger previous value is
            // reported as lowered.
            if (prevImportance != newImportance)
            {
                if (prevImportance > newImportance)
                {
                    sb.AppendFormat("lowered @[$Metric:{0}] from {1} to {2}.", metric, Emphasize(prevImportance), Emphasize(newImportance));
                }
                else if (prevImportance < newImportance)
                {
                    sb.AppendFormat("raised @[$Metric:{0}] from {1} to {2}.", metric, Emphasize(prevImportance), Emphasize(newImportance));
                }
                else
                {
                    sb.AppendFormat("reported @[$Metric:{0}] is now {1}.", metric, Emphasize(newImportance));
                }
            }
            else
            {
                // Equal importances still produce a post, worded with 'is still'.
                sb.AppendFormat("reported @[$Metric:{0}] is still {1}.", metric, Emphasize(newImportance));
            }
            // The text follows after two spaces and gets a final period if it lacks one. 'Check
            // disk' becomes '  Check disk.'.
            if (!string.IsNullOrWhiteSpace(text))
            {
                sb.Append("  ").Append(text);
                if (!text.EndsWith(".")) sb.Append(".");
            }
            return AddStatusPost(applicationId, publisherType, publisher, correlationId, newImportance, sb.ToString(), vardoc);
        }

        /// <summary>
        /// Wraps a value in an emphasize span, and a null shows as 'N/A'. string.Format uses
        /// ToString, so enum values appear by their names.
        /// </summary>
        internal static string Emphasize(object value)
        {
            return string.Format("<span class=\"emphasize\">{0}</span>", (value ?? "N/A"));
        }

        internal static Comment AddStatusPost(int applicationId, int publisherType, string publisher, string correlationId, Importance importance, string text, string vardoc)
        {
            // Stop adding posts if the dirobj is deleted or disabled
            IDirectoryObject dirObj = ProcessReadOnly.GetDirectoryObject(applicationId, true);
            // An id that resolves to nothing is not rejected here, and the procedure is still
            // called.
            if (dirObj != null)
            {
                // Deleted is checked before disabled, so an object that is both fails with
                // NotFound rather than AccessDenied.
                if (dirObj.IsDeleted)
                {
                    throw new ProcessException(ProcessExceptionType.NotFound, String.Format("Add status post failed because application {0} has been deleted.", dirObj.Name));
                }
                if (dirObj.IsDisabled)
                {
                    throw new ProcessException(ProcessExceptionType.AccessDenied, String.Format("Add status post failed because application {0} is disabled.", dirObj.Name));
                }
            }

            List<int> bracketed;
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(AddStatusPostProc);
            parameters["@ApplicationId"].Value = applicationId;
            parameters["@PublisherType"].Value = publisherType;
            parameters["@Publisher"].Value = publisher;
            parameters["@CorrelationId"].Value = correlationId;
            parameters["@Importance"].Value = (byte)importance;
            // Only bracketed mentions are resolved for status posts. Free-form @names are left as
            // they were typed.
            text = FixupBracketedMentions(text, out bracketed);
            parameters["@Text"].Value = text;
            parameters["@Vars"].Value = vardoc;
            parameters["@MentionXML"].Value = GetMentionsInternal(bracketed, null);
            // These output parameters are reset to DBNull and read back below. Each cast throws if
            // the procedure leaves its value empty.
            parameters["@PostId"].Value = DBNull.Value;
            parameters["@CommentId"].Value = DBNull.Value;
            parameters["@Timestamp"].Value = DBNull.Value;
            parameters["@PublisherId"].Value = DBNull.Value;
            parameters["@IsComment"].Value = DBNull.Value;

            using (DatabaseTransactionScope transactionScope = NewTransactionScope(TransactionScopeOption.Required))
            {
                ExecuteNonQuery(AddStatusPostProc, CommandType.StoredProcedure, parameters);
                // The output values are read inside the scope, before Complete.
                bool isComment = (bool)parameters["@IsComment"].Value;
                Comment commentInfo = isComment ? new Comment() : new Post();
                commentInfo.PostId = (int)parameters["@PostId"].Value;
                commentInfo.CommentId = (int)parameters["@CommentId"].Value;
                commentInfo.UTCPublished = (DateTime)parameters["@Timestamp"].Value;
                commentInfo.FromUserId = (int)parameters["@PublisherId"].Value;
                commentInfo.Text = text;
                commentInfo.Vars = vardoc;

                // For a Post, both author and target are the publisher id that the procedure
                // returned.
                if (commentInfo is Post)
                {
                    Post post = (Post)commentInfo;
                    post.ToUserId = post.FromUserId;
                    post.ApplicationId = applicationId;
                    post.CorrelationId = correlationId;
                }
                transactionScope.Complete();
                return commentInfo;
            }
        }

        /// <summary>
        /// Rewrites each '@[*:name]' whose name resolves into '@[id:name]' and collects the ids.
        /// Unresolved matches lose their '@[*:' and ']' and remain as plain names. Example: 'see
        /// @[*:Ops] and @[*:Nobody]', with Ops as id 12, gives 'see @[12:Ops] and Nobody' and
        /// mentions [12]. mentions is null when nothing resolves and may hold repeats.
        /// </summary>
        private static string FixupBracketedMentions(string text, out List<int> mentions)
        {
            StringBuilder sb = null;
            List<int> l = null;
            // A match with no ']' after it is left unchanged, and the scan resumes from i + 1.
            for (int i = text.IndexOf("@[*:"); i >= 0; i = text.IndexOf("@[*:", i + 1))
            {
                int j = text.IndexOf("]", i);
                if (j > i)
                {
                    int start = i + 4;
                    int len = j - start;
                    string name = text.Substring(i + 4, len);
                    int? id = GetDirectoryObjectId(name);
                    if (id != null)
                    {
                        if (l == null) l = new List<int>();
                        l.Add((int)id);
                        if (sb == null) sb = new StringBuilder(text);
                        // The Replace is limited to the four characters at i, so only this match's
                        // '*' changes. A '*' elsewhere in the text is left alone.
                        sb.Replace("*", ((int)id).ToString(), i, 4);
                    }
                    else
                    {
                        if (sb == null) sb = new StringBuilder(text);
                        // The ']' at j is removed before the four characters at i. Removing the
                        // later text first keeps index i valid.
                        sb.Remove(j, 1);
                        sb.Remove(i, 4);
                    }
                    // The next search runs on the rewritten text, as in FixupFreeFormMentions.
                    text = sb.ToString();
                }
            }
            mentions = l;
            if (sb == null) return text;
            return sb.ToString();
        }

        private static string FixupFreeFormMentions(string text, out List<int> mentions)
        {
            StringBuilder sb = null;
            List<int> l = null;
            // The loop stops at an '@' that is the last character, because there is nothing after
            // it to read.
            for (int i = text.IndexOf("@"); i >= 0 && i + 1 < text.Length; i = text.IndexOf("@", i + 1))
            {
                if (text[i + 1] == '[')
                {
                    continue;
                }
                // The name ends at the first space, comma, period, newline, colon, semicolon or
                // exclamation mark after the '@', or at the end of the text. For example, '@a.b'
                // yields the name 'a'.
                int j = text.IndexOfAny(" ,.\n:;!".ToCharArray(), i);
                if (j == -1) j = text.Length;
                if (j > i)
                {
                    int start = i + 1;
                    // Trims trailing punctuation from the name. '@bob?)' at the end of the text
                    // yields 'bob'.
                    while (j > start)
                    {
                        char c = text[j - 1];
                        if (!(Char.IsPunctuation(c) || " ,.\n:;!".Contains(c.ToString())))
                        {
                            break;
                        }
                        j--;
                    }
                    int len = j - start;
                    // An '@' followed directly by a delimiter gives a length of zero and is
                    // skipped.
                    if (len > 0)
                    {
                        string name = text.Substring(start, len);
                        GetDirectoryObjectIdWithShortName(name);
                        // A short name that resolves to nothing leaves the text unchanged.
                        IDirectoryObject dirObject = ProcessReadOnly.GetDirectoryObjectShortName(name, true);
                        if (dirObject != null)
                        {
                            if (l == null) l = new List<int>();
                            l.Add(dirObject.Id);
                            if (sb == null) sb = new StringBuilder(text);
                            sb.Remove(start, len);
                            name = dirObject.Alias;
                            // The rewritten text is copied back into text, so the next IndexOf
                            // searches from i + 1 on the new string, past the inserted bracket.
                            sb.Insert(start, string.Format("[{0}:{1}]", dirObject.Id, name));
                            text = sb.ToString();
                        }
                    }
                }
            }
            mentions = l;
            if (sb == null) return text;
            return sb.ToString();
        }

        /// <summary>
        /// Resolves a bracketed mention name with GetDirectoryObject's name lookup, returning null
        /// when nothing is found.
        /// </summary>
        private static int? GetDirectoryObjectId(string name)
        {
            IDirectoryObject dirObject = ProcessReadOnly.GetDirectoryObject(name, true);
            return dirObject != null ? (int?)dirObject.Id : null;
        }

        /// <summary>
        /// Same lookup, but through the short-name search.
        /// </summary>
        private static int? GetDirectoryObjectIdWithShortName(string name)
        {
            IDirectoryObject dirObject = ProcessReadOnly.GetDirectoryObjectShortName(name, true);
            return dirObject != null ? (int?)dirObject.Id : null;
        }

        /// <summary>
        /// Creates a Post to a user's story.
        /// </summary>
        /// <param name="post">Post to create.</param>
        /// <returns>The update story</returns>
        internal static Story AddPost(Post post, bool isInDemoMode = false)
        {
            // Mentions are resolved in two passes, bracketed first. The free-form pass then sees
            // the rewritten '@[id:' forms and skips them.
            List<int> bracketed;
            List<int> freeForm;
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(AddUserPostProc);
            string text = FixupBracketedMentions(post.Text, out bracketed);
            text = FixupFreeFormMentions(text, out freeForm);
            // List.Remove drops one occurrence of the author's id from each list, and of the
            // target's id when it differs, before the XML is built.
            if (bracketed != null)
            {
                bracketed.Remove(post.FromUserId);
                if (post.FromUserId != post.ToUserId) bracketed.Remove(post.ToUserId);
            }
            if (freeForm != null)
            {
                freeForm.Remove(post.FromUserId);
                if (post.FromUserId != post.ToUserId)
                {
                    freeForm.Remove(post.ToUserId);
                }
            }

            parameters["@TargetId"].Value = post.ToUserId;
            parameters["@SourceId"].Value = post.FromUserId;
            // User posts are sent with no application id.
            parameters["@AppId"].Value = DBNull.Value;
            parameters["@Private"].Value = post.IsPrivate;
            parameters["@Importance"].Value = (byte)post.Importance;
            parameters["@Text"].Value = text;
            parameters["@Vars"].Value = post.Vars;
            parameters["@MentionXML"].Value = GetMentionsInternal(bracketed, freeForm);

            Story story = null;

            using (DatabaseTransactionScope transactionScope = NewTransactionScope(TransactionScopeOption.Required))
            {
                using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(AddUserPostProc, CommandType.StoredProcedure, parameters, CommandBehavior.Default))
                {
                    // LoadFullStory reads the reader while it is still open inside the scope.
                    story = ProcessReadOnly.LoadFullStory(reader);
                }
                // In demo mode Complete is skipped, but the story already loaded is still
                // returned.
                if (!isInDemoMode)
                {
                    transactionScope.Complete();
                }
            }
            story.FixupComments();
            return story;
        }

        /// <summary>
        /// Merges both id lists, keeping first-seen order and dropping repeats, then writes them as
        /// XML. Returns null when both lists are null or empty. Example: [12, 5, 12] and [5, 7]
        /// give a List of Id elements 12, 5, 7 after an XML declaration.
        /// </summary>
        private static string GetMentionsInternal(IEnumerable<int> bracketedMentions, IEnumerable<int> freeFormMentions)
        {
            List<int> allMentions = null;
            if (bracketedMentions != null)
            {
                foreach (int n in bracketedMentions)
                {
                    if (allMentions == null)
                    {
                        allMentions = new List<int>() { n };
                    }
                    else if (!allMentions.Contains(n))
                    {
                        allMentions.Add(n);
                    }
                }
            }
            if (freeFormMentions != null)
            {
                foreach (int n in freeFormMentions)
                {
                    if (allMentions == null)
                    {
                        allMentions = new List<int>() { n };
                    }
                    else if (!allMentions.Contains(n))
                    {
                        allMentions.Add(n);
                    }
                }
            }
            if (allMentions == null) return null;
            StringBuilder sb = new StringBuilder();
            // Writing through a StringWriter makes the XML declaration name utf-16 as its
            // encoding.
            TextWriter sw = new StringWriter(sb);
            using (XmlTextWriter xml = new XmlTextWriter(sw))
            {
                xml.WriteStartDocument();
                xml.WriteStartElement("List");
                foreach (int n in allMentions)
                {
                    xml.WriteStartElement("Id");
                    xml.WriteValue(n);
                    xml.WriteEndElement();
                }
                // WriteEndDocument closes the List element that is still open.
                xml.WriteEndDocument();
                xml.Close();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Creates a Post as a comment on a user's story.
        /// </summary>
        /// <param name="comment">Comment to create.</param>
        /// <returns>The update comment with updated Id and timestamps.</returns>
        internal static StoryComment AddComment(Comment comment, bool isInDemoMode = false)
        {
            // Uses the same two-pass mention handling as AddPost, but only the author's id is
            // removed from the lists.
            List<int> bracketed;
            List<int> freeForm;
            string text = FixupBracketedMentions(comment.Text, out bracketed);
            text = FixupFreeFormMentions(text, out freeForm);
            if (bracketed != null) bracketed.Remove(comment.FromUserId);
            if (freeForm != null) freeForm.Remove(comment.FromUserId);
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(AddUserCommentProc);
            parameters["@PostId"].Value = comment.PostId;
            parameters["@SourceId"].Value = comment.FromUserId;
            parameters["@Importance"].Value = (byte)comment.Importance;
            parameters["@Text"].Value = text;
            parameters["@Vars"].Value = comment.Vars;
            parameters["@MentionXML"].Value = GetMentionsInternal(bracketed, freeForm);

            StoryComment newComment = null;

            using (DatabaseTransactionScope transactionScope = NewTransactionScope(TransactionScopeOption.Required))
            {
                using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(AddUserCommentProc, CommandType.StoredProcedure, parameters, CommandBehavior.Default))
                {
                    // Only the first row is read. If the procedure returns no row, the method
                    // returns null.
                    if (reader.Read())
                    {
                        newComment = ProcessReadOnly.LoadComment(reader);
                    }
                }
                // Demo mode skips Complete but still returns the comment that was read.
                if (!isInDemoMode)
                {
                    transactionScope.Complete();
                }
            }
            return newComment;
        }

        /// <summary>
        /// Runs without a scope of its own.
        /// </summary>
        internal static void DeleteComment(int commentId)
        {
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(DeleteCommentProc);
            parameters["@CommentId"].Value = commentId;
            ExecuteNonQuery(DeleteCommentProc, CommandType.StoredProcedure, parameters);
        }

        /// <summary>
        /// Clears both flags, so a deleted object comes back as neither deleted nor disabled. The
        /// flags are changed in place on the object returned by GetDirectoryObject, then written.
        /// </summary>
        internal static void EnableDirectoryObject(int id)
        {
            IDirectoryObject dirobj = ProcessReadOnly.GetDirectoryObject(id, true);
            if (dirobj != null)
            {
                dirobj.IsDisabled = false;
                dirobj.IsDeleted = false;
            }

            UpdateObjectStatus(dirobj);
        }

        /// <summary>
        /// Sets only the disabled flag, and IsDeleted keeps its loaded value.
        /// </summary>
        internal static void DisableDirectoryObject(int id)
        {
            IDirectoryObject dirobj = ProcessReadOnly.GetDirectoryObject(id, true);
            if (dirobj != null)
            {
                dirobj.IsDisabled = true;
            }

            UpdateObjectStatus(dirobj);
        }
        /// <summary>
        /// Deleting also sets the disabled flag.
        /// </summary>
        internal static void DeleteDirectoryObject(int id)
        {
            IDirectoryObject dirobj = ProcessReadOnly.GetDirectoryObject(id, true);
            if (dirobj != null)
            {
                dirobj.IsDisabled = true;
                dirobj.IsDeleted = true;
            }

            UpdateObjectStatus(dirobj);
        }
        /// <summary>
        /// Writes the object's current IsDisabled and IsDeleted values for its Id in a single call.
        /// </summary>
        internal static void UpdateObjectStatus(IDirectoryObject dirobj)
        {
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(SetObjectStatusProc);
            parameters["@ObjectId"].Value = dirobj.Id;
            parameters["@Disabled"].Value = dirobj.IsDisabled;
            parameters["@Deleted"].Value = dirobj.IsDeleted;
            ExecuteNonQuery(SetObjectStatusProc, CommandType.StoredProcedure, parameters);
        }

        /// <summary>
        /// Passes assetDocument to the procedure unchanged.
        /// </summary>
        internal static void ApplicationSyncAssets(int applicationId, string assetDocument)
        {
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(SyncApplicationAssetsProc);
            parameters["@ApplicationId"].Value = applicationId;
            parameters["@AssetXML"].Value = assetDocument;

            ExecuteNonQuery(SyncApplicationAssetsProc, CommandType.StoredProcedure, parameters);
        }

        /// <summary>
        /// Writes the four contact fields in a single call.
        /// </summary>
        internal static void SetPulseAdminInfo(AdminInfo info)
        {
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(SetPulseAdminInfoProc);
            parameters["@Name"].Value = info.Name;
            parameters["@Email"].Value = info.Email;
            parameters["@Phone"].Value = info.Phone;
            parameters["@Mobile"].Value = info.Mobile;

            ExecuteNonQuery(SetPulseAdminInfoProc, CommandType.StoredProcedure, parameters);
        }

        /// <summary>
        /// Serializes the configuration to XML and stores it under the key 'SmtpConfiguration'.
        /// XmlWriter.Create over a StringBuilder writes a declaration naming utf-16.
        /// </summary>
        internal static void SetSmtpConfiguration(SmtpConfiguration configuration)
        {
            XmlSerializer serializer = XmlSerializerFactory.GetSerializer(typeof(SmtpConfiguration));
            StringBuilder builder = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(builder))
            {
                serializer.Serialize(writer, configuration);
                writer.Flush();
            }
            SetConfigurationInfo("SmtpConfiguration", builder.ToString());
        }

        /// <summary>
        /// Stores two integer settings as strings under their own keys. They are written by two
        /// separate calls, and no scope is opened here.
        /// </summary>
        internal static void SetGroomingInfo(Newsfeed.Shared.DataModel.GroomingInfo configuration)
        {
            SetConfigurationInfo("DaysToKeepActivity", configuration.DaysToKeepActivity.ToString());
            SetConfigurationInfo("DaysToKeepDeletedObjects", configuration.DaysToKeepDeletedObjects.ToString());
        }

        /// <summary>
        /// Writes one name/value pair. The SMTP and grooming setters in this class both go through
        /// it.
        /// </summary>
        internal static void SetConfigurationInfo(string key, string value)
        {
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(SetConfigInfoProc);
            parameters["@Name"].Value = key;
            parameters["@Value"].Value = value;

            ExecuteNonQuery(SetConfigInfoProc, CommandType.StoredProcedure, parameters);
        }

        /// <summary>
        /// Adds a favorite and builds T from the first returned row. Columns 0 to 5 are user id,
        /// object id, name, alias, type and image id. Returns null when no row comes back.
        /// </summary>
        internal static T AddFavorite<T>(int userId, int objectId) where T : Favorite, new()
        {
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(AddFavoriteProc);
            parameters["@UserId"].Value = userId;
            parameters["@ObjectId"].Value = objectId;

            T newFavorite = null;

            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(AddFavoriteProc, CommandType.StoredProcedure, parameters))
            {
                if (reader.Read())
                {
                    newFavorite = new T
                    {
                        UserId = reader.GetInt32(0),
                        ObjectId = reader.GetInt32(1),
                        ObjectName = reader.GetString(2),
                    };
                    // Only the alias column is checked for DBNull. The other Get calls throw on a
                    // DBNull value.
                    if (!reader.IsDBNull(3))
                    {
                        newFavorite.ObjectAlias = reader.GetString(3);
                    }
                    newFavorite.ObjectType = reader.GetString(4);
                    newFavorite.ObjectImageId = reader.GetInt32(5);
                }
                // ClearCache runs for the user whether or not a row came back.
                ProcessReadOnly.ClearCache(userId);
            }
            return newFavorite;
        }

        internal static void DeleteFavorite(int userId, int objectId)
        {
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(DeleteFavoriteProc);
            parameters["@UserId"].Value = userId;
            parameters["@ObjectId"].Value = objectId;
            ExecuteNonQuery(DeleteFavoriteProc, CommandType.StoredProcedure, parameters);

            // Called after the delete, with the user's id rather than the object's.
            ProcessReadOnly.ClearCache(userId);
        }

        /// <summary>
        /// Sends all object ids in one XML document, for example '&lt;List&gt;&lt;O Id="3"
        /// /&gt;&lt;O Id="8" /&gt;&lt;/List&gt;' for objects 3 and 8. Returns one T per row the
        /// procedure returns. An empty sequence sends a List element with no children.
        /// </summary>
        internal static List<T> AddFollowing<T>(int userId, IEnumerable<int> objects, bool isInDemoMode = false) where T : Follower, new()
        {
            StringBuilder sb = new StringBuilder();
            using (XmlTextWriter writer = new XmlTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("List");
                foreach (int objectId in objects)
                {
                    writer.WriteStartElement("O");
                    writer.WriteAttributeString("Id", objectId.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndDocument();
                writer.Close();
            }

            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(AddFollowingProc);
            parameters["@UserId"].Value = userId;
            parameters["@ObjectXML"].Value = sb.ToString();

            List<T> newFollowers = new List<T>();

            using (DatabaseTransactionScope transactionScope = NewTransactionScope(TransactionScopeOption.Required))
            {
                using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(AddFollowingProc, CommandType.StoredProcedure, parameters))
                {
                    while (reader.Read())
                    {
                        // The row columns are object id, user id, user name, user alias and user
                        // image id, and none of them may be DBNull.
                        T newFollower = new T
                        {
                            ObjectId = reader.GetInt32(0),
                            UserId = reader.GetInt32(1),
                            UserName = reader.GetString(2),
                            UserAlias = reader.GetString(3),
                            UserImageId = reader.GetInt32(4)
                        };
                        newFollowers.Add(newFollower);
                    }
                }
                // Demo mode leaves the scope uncompleted and still returns the rows that were
                // read.
                if (!isInDemoMode)
                {
                    transactionScope.Complete();
                }
            }
            return newFollowers;
        }

        /// <summary>
        /// Removes a follow for one object and returns the rows the procedure reports, in the same
        /// column layout as AddFollowing.
        /// </summary>
        internal static List<T> DeleteFollowing<T>(int userId, int objectId, bool isInDemoMode = false) where T : Follower, new()
        {
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(DeleteFollowingProc);
            parameters["@UserId"].Value = userId;
            parameters["@ObjectId"].Value = objectId;

            List<T> deletedFollowers = new List<T>();

            using (DatabaseTransactionScope transactionScope = NewTransactionScope(TransactionScopeOption.Required))
            {
                using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(DeleteFollowingProc, CommandType.StoredProcedure, parameters))
                {
                    while (reader.Read())
                    {
                        T follower = new T
                        {
                            ObjectId = reader.GetInt32(0),
                            UserId = reader.GetInt32(1),
                            UserName = reader.GetString(2),
                            UserAlias = reader.GetString(3),
                            UserImageId = reader.GetInt32(4)
                        };
                        deletedFollowers.Add(follower);
                    }
                }
                if (!isInDemoMode)
                {
                    transactionScope.Complete();
                }
            }
            return deletedFollowers;
        }

        /// <summary>
        /// Saves an image
        /// </summary>
        /// <param name="objectId">Object for which to save image</param>
        /// <param name="imageType">Type of image to save</param>
        /// <param name="imageData">The image to save</param>
        internal static int SetImage(int objectId, ImageType imageType, byte[] imageData, byte[] scaledImageData)
        {
            // Sends the original and scaled bytes in a single call. The new image id comes back
            // through the @ImageId output parameter.
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(SetImageProc);
            parameters["@ObjectId"].Value = objectId;
            parameters["@Type"].Value = imageType;
            parameters["@Image"].Value = imageData;
            parameters["@ScaledImage"].Value = scaledImageData;
            parameters["@ImageId"].Value = DBNull.Value;
            using (DatabaseTransactionScope transactionScope = NewTransactionScope(TransactionScopeOption.Required))
            {
                ExecuteNonQuery(SetImageProc, CommandType.StoredProcedure, parameters);
                transactionScope.Complete();
            }
            // ClearCache runs after the scope is disposed. The output is read last, and the cast
            // throws if the procedure left it as DBNull.
            ProcessReadOnly.ClearCache(objectId);
            return (int)parameters["@ImageId"].Value;
        }

        internal static int[] SetFollowStory(int userId, int postId, bool? newValue, bool isInDemoMode = false)
        {
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(SetFollowStoryProc);
            parameters["@PostId"].Value = postId;
            parameters["@UserId"].Value = userId;
            if (newValue.HasValue)
            {
                parameters["@Follow"].Value = newValue.Value;
            }
            else
            {
                parameters["@Follow"].Value = DBNull.Value;
            }
            parameters["@Select"].Value = true;

            List<int> impacted = new List<int>();
            using (DatabaseTransactionScope transactionScope = NewTransactionScope(TransactionScopeOption.Required))
            {
                using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(SetFollowStoryProc, CommandType.StoredProcedure, parameters))
                {
                    while (reader.Read())
                    {
                        impacted.Add(reader.GetInt32(0));
                    }
                }
                if (!isInDemoMode)
                {
                    transactionScope.Complete();
                }
            }
            return impacted.ToArray();
        }

        internal static int[] SetLikeComment(int userId, int commentId, bool? newValue, bool isInDemoMode = false)
        {
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(SetLikeCommentProc);
            parameters["@CommentId"].Value = commentId;
            parameters["@UserId"].Value = userId;
            if (newValue.HasValue)
            {
                parameters["@Like"].Value = newValue.Value;
            }
            else
            {
                parameters["@Like"].Value = DBNull.Value;
            }
            parameters["@PostId"].Value = DBNull.Value;

            List<int> impacted = new List<int>();
            using (DatabaseTransactionScope transactionScope = NewTransactionScope(TransactionScopeOption.Required))
            {
                using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(SetLikeCommentProc, CommandType.StoredProcedure, parameters))
                {
                    while (reader.Read())
                    {
                        impacted.Add(reader.GetInt32(0));
                    }
                }
                if (!isInDemoMode)
                {
                    transactionScope.Complete();
                }
            }
            return impacted.ToArray();
        }

        /// <summary>
        /// Single call, with no scope opened here.
        /// </summary>
        internal static void AddBookmark(int userId, int postId)
        {
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(AddBookmarkProc);
            parameters["@UserId"].Value = userId;
            parameters["@PostId"].Value = postId;
            ExecuteNonQuery(AddBookmarkProc, CommandType.StoredProcedure, parameters);
        }


        internal static void DeleteBookmark(int userId, int postId)
        {
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(DeleteBookmarkProc);
            parameters["@UserId"].Value = userId;
            parameters["@PostId"].Value = postId;
            ExecuteNonQuery(DeleteBookmarkProc, CommandType.StoredProcedure, parameters);
        }

        /// <summary>
        /// Writes ignored application ids as '&lt;List&gt;&lt;App id="4" /&gt;&lt;/List&gt;' and
        /// sends every flag in one call. The XML is built even when the list is empty, but DBNull
        /// is sent in that case. IgnoredAssets must be non-null.
        /// </summary>
        internal static void SetUserNotificationConfig(int userId, NotificationConfig config)
        {
            StringBuilder sb = new StringBuilder();
            using (XmlTextWriter writer = new XmlTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("List");
                foreach (int appId in config.IgnoredAssets)
                {
                    writer.WriteStartElement("App");
                    writer.WriteAttributeString("id", appId.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndDocument();
                writer.Close();
            }

            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(SetNotificationConfigProc);
            parameters["@UserId"].Value = userId;
            parameters["@Enabled"].Value = config.Enabled;
            // The format enum is sent as its integer value.
            parameters["@Format"].Value = (int)config.Format;
            parameters["@AcceptInvite"].Value = config.AcceptInvite;
            parameters["@FollowYou"].Value = config.FollowUser;
            parameters["@FollowAsset"].Value = config.FollowOwnedAsset;
            parameters["@PostWall"].Value = config.PostWall;
            parameters["@CommentWall"].Value = config.CommentWall;
            parameters["@PostAssetWall"].Value = config.OwnedAssetPost;
            parameters["@CommentAssetWall"].Value = config.OwnedAssetComment;
            parameters["@CommentPost"].Value = config.CommentOnYourPost;
            parameters["@CommentAfter"].Value = config.CommentAfter;
            parameters["@CommentLikedPost"].Value = config.CommentOnLikedStory;
            parameters["@CommentBookmarkedPost"].Value = config.CommentOnBookmarkStory;
            parameters["@LikesComment"].Value = config.Likes;
            parameters["@Mentions"].Value = config.Mentions;
            parameters["@MentionsAsset"].Value = config.MentionsOwnedAsset;
            parameters["@CommentMentionedStory"].Value = config.CommentsAfterMentions;
            parameters["@UpdateAsset"].Value = config.OwnedAppUpdate;
            parameters["@UpdateBookmarkedStory"].Value = config.BookmarkedStoryAppUpdate;
            parameters["@FollowedUserChanges"].Value = config.FollowingUserUpdates;
            parameters["@FollowedAppChanges"].Value = config.FollowingAssetUpdates;
            parameters["@PulseNews"].Value = config.PulseProductNews;
            parameters["@AppXML"].Value = config.IgnoredAssets.Count > 0 ? (object)sb.ToString() : DBNull.Value;
            using (DatabaseTransactionScope transactionScope = NewTransactionScope(TransactionScopeOption.Required))
            {
                ExecuteNonQuery(SetNotificationConfigProc, CommandType.StoredProcedure, parameters);
                transactionScope.Complete();
            }
        }

        /// <summary>
        /// Skips null or blank addresses when building '&lt;List&gt;&lt;E a="x"
        /// /&gt;&lt;/List&gt;'. Then collects one Invitation per address the procedure returns,
        /// each carrying the caller's userId.
        /// </summary>
        internal static List<Invitation> AddInvitation(int userId, IEnumerable<string> email, string message)
        {
            StringBuilder sb = new StringBuilder();
            using (XmlTextWriter writer = new XmlTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("List");
                foreach (string e in email)
                {
                    if (!String.IsNullOrWhiteSpace(e))
                    {
                        writer.WriteStartElement("E");
                        writer.WriteAttributeString("a", e);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndDocument();
                writer.Close();
            }

            List<Invitation> invitations = new List<Invitation>();
            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(AddInvitationProc);
            parameters["@UserId"].Value = userId;
            parameters["@EmailXML"].Value = sb.ToString();
            // The reader stays open while the notifications are queued below.
            using (SqlDataReader reader = (SqlDataReader)ExecuteDataReader(AddInvitationProc, CommandType.StoredProcedure, parameters))
            {
                while (reader.Read())
                {
                    invitations.Add(new Invitation
                    {
                        UserId = userId,
                        Email = reader.GetString(0)
                    });
                }
                // Notifications are queued only if at least one invitation was stored, and only for the
                // addresses that were stored.
                if (invitations.Count > 0)
                {
                    NotificationManager.Instance.EnqueueInvitations(userId, invitations.ConvertAll(i => i.Email), message);
                }
                return invitations;
            }
        }

        /// <summary>
        /// Unlike AddInvitation, writes every address without filtering out blank entries.
        /// </summary>
        internal static void DeleteInvitation(int userId, IEnumerable<string> email)
        {
            StringBuilder sb = new StringBuilder();
            using (XmlTextWriter writer = new XmlTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("List");
                foreach (string e in email)
                {
                    writer.WriteStartElement("E");
                    writer.WriteAttributeString("a", e);
                    writer.WriteEndElement();
                }
                writer.WriteEndDocument();
                writer.Close();
            }

            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(DeleteInvitationProc);
            parameters["@UserId"].Value = userId;
            parameters["@EmailXML"].Value = sb.ToString();
            ExecuteNonQuery(DeleteInvitationProc, CommandType.StoredProcedure, parameters);
        }

        /// <summary>
        /// Sends all status changes in one document, with one N element per pair. Each element
        /// carries the notification's Id and the pair's int as Status, and an empty list sends an
        /// empty List.
        /// </summary>
        internal static void UpdateNotificationStatus(List<Pair<Notification, int>> notificationUpdates)
        {
            StringBuilder sb = new StringBuilder();
            using (XmlTextWriter writer = new XmlTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("List");
                foreach (var item in notificationUpdates)
                {
                    writer.WriteStartElement("N");
                    writer.WriteAttributeString("Id", item.First.Id.ToString());
                    writer.WriteAttributeString("Status", item.Second.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndDocument();
                writer.Close();
            }

            Dictionary<string, IDataParameter> parameters = GetSPParameterSet(SetNotificationStatusProc);
            parameters["@StatusXML"].Value = sb.ToString();

            ExecuteNonQuery(SetNotificationStatusProc, CommandType.StoredProcedure, parameters);
        }
    }
}
