using System;
using System.Threading;

using Melretro.Newsfeed.Core;
using Melretro.Newsfeed.Core.Database;
using Melretro.Newsfeed.Core.Interface;
using Melretro.Newsfeed.Core.Remoting;
using Melretro.Newsfeed.Shared.Interface;

namespace Melretro.Newsfeed.Tests
{
    /// <summary>
    /// The running service (started the README's way before the tests), reached as a remoting
    /// client on this machine, as the web application and the configuration tool reach it.
    /// </summary>
    static class Service
    {
        const string Root = "http://127.0.0.1:5168/";
        static bool ready;

        public static IPulseRemotingService Newsfeed
        {
            get
            {
                IPulseRemotingService service = Broker.GetServiceReference<IPulseRemotingService>(new Uri(Root + typeof(IPulseRemotingService).FullName));
                // The newsfeed endpoint is registered once the database is reached: wait for it.
                for (int i = 0; !ready; i++)
                {
                    try
                    {
                        service.GetDirectoryObject(-1, false);
                        ready = true;
                    }
                    catch (Exception) when (i < 90)
                    {
                        Thread.Sleep(1000);
                    }
                }
                return service;
            }
        }

        public static IPulseConfigurationService Config
        {
            get { return Broker.GetServiceReference<IPulseConfigurationService>(new Uri(Root + typeof(IPulseConfigurationService).FullName)); }
        }

        /// <summary>Points this process's own database access (lib's ProcessBase) at the service's database.</summary>
        public static void UseDatabase()
        {
            ProcessBase.SetDbConnection(new PulseConnectionString("Data Source=127.0.0.1,1433;Initial Catalog=MelretroNewsService;User ID=newsfeed;Password=newsfeed"),
                DatabaseConnectionType.Pooled);
        }

        /// <summary>A name no other test run uses.</summary>
        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }
    }
}
