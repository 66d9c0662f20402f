using System;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Text;

namespace Melretro.Newsfeed.Shared.Security
{
    /// <summary>An account signed in by the authentication provider application.</summary>
    [Serializable]
    public class SQLdmIdentity : IIdentity
    {
        public SQLdmIdentity(string name, bool isAdmin)
        {
            Name = name;
            IsSQLdmAdmin = isAdmin;
        }

        public string Name { get; private set; }

        public string AuthenticationType
        {
            get { return "AuthenticationProvider"; }
        }

        public bool IsAuthenticated
        {
            get { return true; }
        }

        /// <summary>True for an administrator of the provider application.</summary>
        public bool IsSQLdmAdmin { get; private set; }
    }

    /// <summary>The principal the authentication provider returns: its identity and the account's roles.</summary>
    [Serializable]
    public class SQLdmPrincipal : IPrincipal
    {
        private readonly SQLdmIdentity identity;
        private readonly string[] roles;

        public SQLdmPrincipal(SQLdmIdentity identity, string[] roles)
        {
            this.identity = identity;
            this.roles = roles ?? new string[0];
        }

        public IIdentity Identity
        {
            get { return identity; }
        }

        public bool IsInRole(string role)
        {
            return roles.Contains(role, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The roles as the SID XML p_UpdateApplicationUserSids shreds: &lt;Roles&gt;&lt;Role Sid="role" /&gt;...&lt;/Roles&gt;.
        /// </summary>
        public string GetRoleXml()
        {
            StringBuilder xml = new StringBuilder("<Roles>");
            foreach (string role in roles)
            {
                xml.Append("<Role Sid=\"").Append(SecurityElement.Escape(role)).Append("\" />");
            }
            return xml.Append("</Roles>").ToString();
        }
    }
}
