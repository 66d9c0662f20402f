/*
 * Runs the service's sign-in paths through its remoting client and checks what each path stores.
 * Each sign-in test first ensures a newsfeed user is mapped to a provider account with Mapped,
 * which reuses an existing mapping across runs. It then hands a sign-in lambda to AssertSignsIn,
 * which plants an asset permission and the opposite admin flag before calling the lambda, so every
 * check shows something the sign-in rewrote. The remaining tests cover refused sign-ins, the
 * provider's ping and the configured provider address, which is put back in a finally block.
 */
using System;
using System.Linq;
using System.Security.Authentication;
using System.Security.Principal;
using System.Text;

using Melretro.Newsfeed.Shared.DataModel;
using Melretro.Newsfeed.Shared.Security;
using Xunit;

namespace Melretro.Newsfeed.Tests
{
    /// <summary>
    /// Sign-in jobs against the running service and the authentication-provider stand-in, whose accounts
    /// (stubs/AuthProvider/accounts.txt) are admin@example.com/admin-pass (administrator) and
    /// user@example.com/user-pass (role Newsfeed-Operators).
    /// </summary>
    public class SignInTests
    {
        const string Admin = "admin@example.com";
        const string Member = "user@example.com";
        const string MemberRole = "Newsfeed-Operators";

        /// <summary>The application under which the provider registered itself (on the service's first sign-in).</summary>
        static Application Provider()
        {
            // Looked up by name on every call rather than cached; Mapped allows the result to be
            // null.
            return Service.Newsfeed.GetApplication<Application>("Authentication Provider");
        }

        /// <summary>
        /// The first newsfeed user mapped to a provider account (the one a sign-in by account name finds), added under
        /// a unique e-mail address only when no test has mapped the account yet.
        /// </summary>
        static User Mapped(string account, string password)
        {
            Application app = Provider();
            // When the provider application is not found, no user lookup is made and a new user is
            // added instead.
            User user = app == null ? null : Service.Newsfeed.GetUsers<User>(app.Id, account).FirstOrDefault();
            if (user != null)
                return user;
            ApplicationUser appUser;
            IPrincipal principal;
            // The unique prefix keeps the new e-mail address from colliding with users from
            // earlier runs; the out values are not used.
            return Service.Newsfeed.AddUser(new User { Name = Service.Unique("signin") + "@example.com", FirstName = "Sign", LastName = "In" },
                account, Encrypt(password), out appUser, out principal);
        }

        static byte[] Encrypt(string password)
        {
            // The service's public key is fetched on every call, and the password's bytes come
            // from the platform's default encoding.
            return ClientEncryption.Encrypt(Service.Newsfeed.GetServicePublicKey(), Encoding.Default.GetBytes(password));
        }

        /// <summary>
        /// Stores the opposite admin flag first, signs the account's user in, then checks the principal and what the
        /// sign-in stored: the rights on an asset granted to the member's role (-1 for an administrator, else the role's 3).
        /// </summary>
        static void AssertSignsIn(string account, string password, bool admin, Func<User, IPrincipal> signIn)
        {
            // app is dereferenced below without a null check, so the provider application must
            // exist by this point.
            User user = Mapped(account, password);
            Application app = Provider();
            string asset = Service.Unique("signin-asset");
            // A fresh asset name per call lets the Single lookup at the end find exactly this
            // asset, even when other calls have synced assets into the same application; the
            // member role is given rights 3 on it.
            Service.Newsfeed.ApplicationSyncAssets(app.Id, "<Assets><Asset Name=\"" + asset + "\"><Permission Sid=\"" + MemberRole + "\" Rights=\"3\" /></Asset></Assets>");
            // MapPulsePrincipal runs in this test process rather than in the service, so its
            // database connection must be set first.
            Service.UseDatabase();
            // Storing !admin means a sign-in that left the flag alone fails the check below: for
            // the administrator a non-admin identity is stored, and the sign-in must turn it back
            // to admin.
            Melretro.Newsfeed.Service.Business.Authorization.MapPulsePrincipal(user.Id, app.Id, new SQLdmPrincipal(new SQLdmIdentity(account, !admin), null));

            PulsePrincipal principal = Assert.IsType<PulsePrincipal>(signIn(user));
            Assert.Equal(user.Id, principal.UserId);
            Assert.Equal(app.Id, principal.ApplicationId);
            Assert.Equal(admin, Assert.IsType<SQLdmIdentity>(principal.AuthenticatedPrincipal.Identity).IsSQLdmAdmin);
            ApplicationAsset stored = Service.Newsfeed.GetApplicationAssets(user.Id, app.Id).Single(a => a.AssetName == asset);
            // An administrator reads -1 regardless of the role's permission, while the member
            // reads the 3 granted to its role above.
            Assert.Equal(admin ? -1 : 3, (int)stored.Rights);
        }

        [Fact]
        public void AuthenticateUser_ByEmailAndPassword_ReturnsPrincipalAndStoresAdminFlagAndRoles()
        {
            // Running both accounts in one test flips the stored flag once in each direction.
            AssertSignsIn(Admin, "admin-pass", true, u => Service.Newsfeed.AuthenticateUser(u.Name, "admin-pass"));
            AssertSignsIn(Member, "user-pass", false, u => Service.Newsfeed.AuthenticateUser(u.Name, "user-pass"));
        }

        [Fact]
        public void AuthenticateUser_ByEmailAndPasswordEncryptedWithServicePublicKey()
        {
            // The same call as above, but with the password bytes encrypted by the service's
            // public key.
            AssertSignsIn(Member, "user-pass", false, u => Service.Newsfeed.AuthenticateUser(u.Name, Encrypt("user-pass")));
        }

        [Fact]
        public void AuthenticateUser_ByApplicationAccountAndEncryptedPassword()
        {
            // Signs in by the provider application and its account name instead of the user's
            // e-mail address.
            AssertSignsIn(Member, "user-pass", false, u => Service.Newsfeed.AuthenticateUser(Provider().Id, Member, Encrypt("user-pass")));
        }

        [Fact]
        public void AuthenticateUser_ByApplicationUserAndEmail_ValidatesWithTheApplication()
        {
            // No password is passed here, only the mapped user's e-mail address as the third
            // argument.
            AssertSignsIn(Member, "user-pass", false, u => Service.Newsfeed.AuthenticateUser(Provider().Id, Member, u.Name));
        }

        [Fact]
        public void AuthenticateUser_WithPrincipalTheProviderReturned()
        {
            Mapped(Member, "user-pass");
            int appId = Provider().Id;
            // The principal comes from the provider's "validate-user" command and is then handed
            // to the overload that accepts a principal.
            IPrincipal fromProvider = (IPrincipal)Service.Newsfeed.ApplicationExecute(appId, "validate-user", Member);
            AssertSignsIn(Member, "user-pass", false, u => Service.Newsfeed.AuthenticateUser(appId, Member, u.Name, fromProvider));
        }

        [Fact]
        public void AuthenticateUser_RefusesAnAccountThatIsNotTheEmailsUser()
        {
            User admin = Mapped(Admin, "admin-pass");
            Mapped(Member, "user-pass");
            int appId = Provider().Id;
            IPrincipal member = (IPrincipal)Service.Newsfeed.ApplicationExecute(appId, "validate-user", Member);
            // The member's account paired with the administrator's e-mail address is refused, both
            // with the provider's principal and without one.
            Assert.Throws<AuthenticationException>(() => Service.Newsfeed.AuthenticateUser(appId, Member, admin.Name, member));
            Assert.Throws<AuthenticationException>(() => Service.Newsfeed.AuthenticateUser(appId, Member, admin.Name));
        }

        [Fact]
        public void AuthenticateUser_Mistakes_WrongPasswordAndUnknownEmail()
        {
            User user = Mapped(Member, "user-pass");
            Assert.Throws<AuthenticationException>(() => Service.Newsfeed.AuthenticateUser(user.Name, "wrong-pass"));
            string unknown = Service.Unique("nobody") + "@example.com";
            // A wrong password and an unknown address fail with different exception types, and the
            // unknown address also fails with this exact message.
            ApplicationException ex = Assert.Throws<ApplicationException>(() => Service.Newsfeed.AuthenticateUser(unknown, "user-pass"));
            Assert.Equal("A user matching email address '" + unknown + "' was not found.", ex.Message);
        }

        [Fact]
        public void ApplicationExecute_PingsTheRegisteredApplication()
        {
            Mapped(Member, "user-pass");
            Assert.Equal("pong", Service.Newsfeed.ApplicationExecute(Provider().Id, "ping"));
        }

        [Fact]
        public void SetAuthenticationProvider_SavesItAndConfiguresTheProvider()
        {
            Uri original = Service.Config.GetAuthenticationProvider();
            // The test restores this address at the end, so it depends on the service starting
            // with it.
            Assert.Equal("tcp://127.0.0.1:5166/Melretro.Newsfeed.Shared.Interface.IApplicationExec", original.AbsoluteUri);
            Uri other = new Uri("tcp://localhost:5166/Melretro.Newsfeed.Shared.Interface.IApplicationExec");
            Mapped(Member, "user-pass");
            // The provider is first set to a value other than this machine's name, so the later
            // check for Environment.MachineName shows that SetAuthenticationProvider reconfigured
            // it.
            Service.Newsfeed.ApplicationExecute(Provider().Id, "configure-authprovider", "not-this-machine");
            // The address stays in the running service, so the finally block puts it back even
            // when an assertion fails; other tests reach the provider through it.
            try
            {
                Service.Config.SetAuthenticationProvider(other);
                Assert.Equal(other, Service.Config.GetAuthenticationProvider());
                Assert.Equal(Environment.MachineName, Service.Config.GetAuthenticationProviderConfig(null));
            }
            finally
            {
                Service.Config.SetAuthenticationProvider(original);
            }
            Assert.Equal(original, Service.Config.GetAuthenticationProvider());
        }

        [Fact]
        public void TestAuthenticationProvider_AnswersOneWhenThePingIsAnswered()
        {
            // A null argument and the stored address are each expected to give 1.
            Assert.Equal(1, Service.Config.TestAuthenticationProvider(null));
            Assert.Equal(1, Service.Config.TestAuthenticationProvider(Service.Config.GetAuthenticationProvider()));
        }
    }
}
