using System;
using System.Security.Principal;

namespace Melretro.Newsfeed.Shared.Security
{
    /// <summary>
    /// The principal the service hands out: the principal an application authenticated, with the
    /// newsfeed user, the application and the user's name (e-mail address).
    /// </summary>
    [Serializable]
    public class PulsePrincipal : IPrincipal
    {
        private readonly IPrincipal authenticatedPrincipal;
        private readonly GenericIdentity identity;

        public PulsePrincipal(IPrincipal authenticatedPrincipal, int userId, int applicationId, string name)
        {
            this.authenticatedPrincipal = authenticatedPrincipal;
            UserId = userId;
            ApplicationId = applicationId;
            identity = new GenericIdentity(name ?? string.Empty, "Newsfeed");
        }

        public IPrincipal AuthenticatedPrincipal
        {
            get { return authenticatedPrincipal; }
        }

        public int UserId { get; private set; }

        public int ApplicationId { get; private set; }

        public IIdentity Identity
        {
            get { return identity; }
        }

        public bool IsInRole(string role)
        {
            return authenticatedPrincipal != null && authenticatedPrincipal.IsInRole(role);
        }
    }
}
