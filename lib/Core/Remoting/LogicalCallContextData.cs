using System;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;

namespace Melretro.Newsfeed.Core.Remoting
{
    /// <summary>
    /// Call context data that travels with remoting calls to the remote application
    /// (stored under the name "ThreadPrincipal").
    /// </summary>
    [Serializable]
    public class LogicalCallContextData : ILogicalThreadAffinative
    {
        public LogicalCallContextData(IPrincipal principal)
        {
            Principal = principal;
        }

        /// <summary>
        /// The caller's principal.
        /// </summary>
        public IPrincipal Principal { get; private set; }
    }
}
