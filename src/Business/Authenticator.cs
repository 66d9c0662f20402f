using System;
using System.Net;
using System.ServiceProcess;
using System.Security.Authentication;
using System.Security.Principal;
using TracerX;

using Melretro.Newsfeed.Core;
using Melretro.Newsfeed.Core.Remoting;
using Melretro.Newsfeed.Service.Properties;
using Melretro.Newsfeed.Shared;
using Melretro.Newsfeed.Shared.DataModel;
using Melretro.Newsfeed.Shared.Interface;
using Melretro.Newsfeed.Shared.Security;

namespace Melretro.Newsfeed.Service.Business
{
    static class Authenticator
    {
        private const int APPLICATIONID = -100;
        private const int USERID        = -100;
        private static Logger Log       = Logger.GetLogger("Authenticator");

        private static int? authenticationApplicationId = null;
        private static object ssync = new object();
        
        /// <summary>
        /// Lookup and cache the authorization provider application ID.
        /// </summary>
        /// <returns>The application ID.</returns>
        public static int GetAuthenticationApplicationId()
        {
            // One lock guards both the null check and the remote lookup, so concurrent first
            // callers make a single "get-applicationid" call. Later callers get the cached value
            // with no remote call.
            lock (ssync)
            {
                // The ID is cached only after a successful call. If the endpoint or the cast
                // throws, the field stays null and the next call tries again.
                if (authenticationApplicationId == null)
                {
                    Uri endpoint = new Uri(Settings.Default.AuthenticationProvider);
                    IApplicationExec appServ = Broker.GetServiceReference<IApplicationExec>(endpoint);
                    // The remote result is unboxed straight to int, so any other return type
                    // throws InvalidCastException.
                    authenticationApplicationId = (int)appServ.Execute(null, "get-applicationid");
                }
            }

            return authenticationApplicationId.Value;
        }

        /// <summary>
        /// Authenticates a PulseEnterprise user by email address and password.
        /// </summary>
        /// <param name="email">Email address identifying the user.</param>
        /// <param name="password">Password for the connection.</param>
        /// <returns>The authenticated principal.</returns>
        public static IPrincipal AuthenticateUser(string email, string password)
        {
            using (Log.InfoCall("AuthenticateUser"))
            {
                // Users are looked up under the authentication provider's application, not under
                // the application they came from.
                int authenticationApplicationId = GetAuthenticationApplicationId();
                ApplicationUser user = ProcessReadOnly.GetApplicationUser<ApplicationUser>(authenticationApplicationId, null, email);
                // A null email is shown as an empty string in the message rather than "null".
                if (user == null)
                    throw new ApplicationException(String.Format("A user matching email address '{0}' was not found.", email ?? string.Empty));

                IPrincipal principal = AuthenticateUser(authenticationApplicationId, user.UserName, password);
                // The principal is wrapped and role mapping is written only when validation
                // returned a principal. A null result is returned to the caller unmapped.
                if (principal != null)
                {
                    principal = new PulsePrincipal(principal, user.UserId, user.AppId, email);
                    // Persists admin status and role XML for this user, so the database matches
                    // the principal just returned.
                    Authorization.MapPulsePrincipal(user.UserId, user.AppId, principal);
                }

                return principal;
            }
        }

        /// <summary>
        /// Authenticates a PulseEnterprise user by email address and encrypted password.
        /// </summary>
        /// <param name="email">Email address identifying the user.</param>
        /// <param name="encpwd">Encrypted bytes for the user password.</param>
        /// <returns>The authenticated principal.</returns>
        public static IPrincipal AuthenticateUser(string email, byte[] encpwd)
        {
            // Decryption uses the service's own RSA key with OAEP padding. Bytes encrypted under
            // another key throw CryptographicException here.
            byte[] bpwd = RsaEncryption.Decrypt(encpwd);
            System.Text.Encoding.Default.GetString(bpwd);

            int authenticationApplicationId = GetAuthenticationApplicationId();
            ApplicationUser user = ProcessReadOnly.GetApplicationUser<ApplicationUser>(authenticationApplicationId, null, email);
            if (user == null)
                throw new ApplicationException(String.Format("A user matching email address '{0}' was not found.", email ?? string.Empty));

            IPrincipal principal = AuthenticateUser(authenticationApplicationId, user.UserName, encpwd);
            if (principal != null)
            {
                principal = new PulsePrincipal(principal, user.UserId, user.AppId, email);
                Authorization.MapPulsePrincipal(user.UserId, user.AppId, principal);
            }

            return principal;
        }
        
        /// <summary>
        /// Authenticates a user with LDAP using a network credential.
        /// </summary>
        /// <param name="appId">Pulse application for authentication.</param>
        /// <param name="userName">User name, DOMAIN\user format.</param>
        /// <param name="password">Credential password.</param>
        /// <returns>An authenticated network principal is successful.</returns>
        private static IPrincipal AuthenticateUser(int appId, string userName, string password)
        {
            using (Log.InfoCall("AuthenticateUser"))
            {
                // The password text is turned into bytes with the machine's default ANSI code
                // page. Characters outside that code page do not survive the round trip.
                byte[] bpwd = System.Text.Encoding.Default.GetBytes(password);
                return AuthenticateUserInternal(appId, userName, bpwd);
            }
        }

        /// <summary>
        /// Authenticates a user with LDAP using a network credential.
        /// </summary>
        /// <param name="appId">Pulse application for authentication.</param>
        /// <param name="userName">User name, DOMAIN\user format.</param>
        /// <param name="encpwd">The encrypted bytes of the password.</param>
        /// <returns>An authenticated network principal is successful.</returns>
        public static IPrincipal AuthenticateUser(int appId, string userName, byte[] encpwd)
        {
            using (Log.InfoCall("AuthenticateUser"))
            {
                // The caller must have encrypted with the key from RsaEncryption.GetPublicKey.
                // That key is generated per process, so it changes whenever the service restarts.
                byte[] bpwd = RsaEncryption.Decrypt(encpwd);
                return AuthenticateUserInternal(appId, userName, bpwd);
            }
        }

        /// <summary>
        /// Verify that an LDAP user is a member of an application user.
        /// </summary>
        /// <param name="applicationId">Pulse application ID.</param>
        /// <param name="applicationUser">Application user, friendly name or NT:account name.</param>
        /// <param name="email">User email address.</param>
        /// <param name="uid">The user identifier.</param>
        /// <returns>The principal validated by the application.</returns>
        public static IPrincipal AuthenticateUser(int applicationId, string applicationUser, string email, out int uid)
        {
            // Confirms the email belongs to the application, then asks that application's endpoint
            // to validate the account name, which must be the account mapped to the email. No
            // password is checked here.
            using (Log.InfoCall("AuthenticateUser"))
            {
                IPrincipal principal = null;
                try
                {
                    Application application = ProcessReadOnly.GetApplication<Application>(applicationId, null, null);
                    if (application == null)
                        throw new ApplicationException("Application not found");

                    ApplicationUser user = ProcessReadOnly.GetApplicationUser<ApplicationUser>(applicationId, null, email);
                    if (user == null)
                        throw new AuthenticationException(String.Format("User with email '{0}' is not associated with application '{1}' user '{2}", email, application.Name, applicationUser));

                    // uid is set before the remote call, so a failure there still reaches the
                    // catch, which resets it to 0.
                    uid = user.UserId;
                    Uri endpoint = application.EndPoint;
                    IApplicationExec appServ = Broker.GetServiceReference<IApplicationExec>(endpoint);
                    principal = (IPrincipal)appServ.Execute(null, "validate-user", applicationUser);
                    if (!String.Equals(principal.Identity.Name, user.UserName, StringComparison.OrdinalIgnoreCase))
                        throw new AuthenticationException(String.Format("User with email '{0}' is not application user '{1}'", email, applicationUser));
                }
                catch (Exception ex)
                {
                    // An out parameter must be assigned on every path, including the path that
                    // rethrows.
                    uid = 0;
                    Log.ErrorFormat("Unable to authenticate user {0} for appId={1}. {2}", applicationUser, applicationId, ex);
                    // Every failure, including "application not found", reaches callers as
                    // AuthenticationException, with the original exception as the inner one.
                    throw new AuthenticationException("Authentication failed", ex);
                }

                return principal;
            }
        }

        /// <summary>
        /// The plain password bytes are re-encrypted with a public key fetched from the target
        /// application on every call. The remote side can then decrypt them with its own key.
        /// </summary>
        public static IPrincipal AuthenticateUserInternal(int appId, string userName, byte[] password)
        {
            IPrincipal principal = null;
            try
            {
                Application application = ProcessReadOnly.GetApplication<Application>(appId, null, null);
                // If the application is not found, this throws NullReferenceException, which the
                // catch below turns into AuthenticationException.
                Uri endpoint = application.EndPoint;
                IApplicationExec appServ = Broker.GetServiceReference<IApplicationExec>(endpoint);
                
                string pk = (string)appServ.Execute(null, "get-publickey");
                byte[] encpwd = ClientEncryption.Encrypt(pk, password);

                principal = (IPrincipal)appServ.Execute(null, "authenticate-user", userName, encpwd, userName.Contains(@"\"));
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Unable to authenticate user {0} for appId={1}. {2}", userName, appId, ex);
                throw new AuthenticationException("Authentication failed", ex);
            }

            return principal;
        }
    }
}
