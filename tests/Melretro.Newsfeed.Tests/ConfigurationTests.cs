/*
 * Drives the configuration API of a running service through Service.Config and checks each change
 * both through the API and in the XML config file the service saved. The helpers reload that file
 * from a fixed path relative to the test output directory on every call, so each assertion sees
 * what the service last wrote. The port, connection string and web application tests put the prior
 * value back in a finally block so later tests start from the same settings. The port and
 * connection string tests then assert that the restored value also reached the file.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Melretro.Newsfeed.Core.Database;
using Melretro.Newsfeed.Core.DataModel;
using Melretro.Newsfeed.Core.Interface;
using Melretro.Newsfeed.Core.Remoting;
using Melretro.Newsfeed.Shared.DataModel;
using Melretro.Newsfeed.Shared.Interface;
using Xunit;

namespace Melretro.Newsfeed.Tests
{
    /// <summary>
    /// The configuration API of the running service, called as a configuration tool calls it.
    /// </summary>
    public class ConfigurationTests
    {
        /// <summary>The service exe's own config file, as the service saved it.</summary>
        static XDocument SavedConfig()
        {
            // Five levels up leads from the test output directory to the repository root, then
            // into the service's Debug build output. The file is loaded anew on every call rather
            // than cached, so a save made by the service moments earlier is visible.
            return XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../../src/bin/Debug/net48/Melretro.Newsfeed.Service.exe.config"));
        }

        static string SavedSetting(string name)
        {
            // Single throws unless exactly one setting carries the name, so a missing or
            // duplicated setting fails the test rather than returning a wrong value. After
            // SetServicePort(50123), SavedSetting("ServicePort") returns the text "50123".
            return SavedConfig().Descendants("setting").Single(s => (string)s.Attribute("name") == name).Element("value").Value;
        }

        static string SavedConnectionString()
        {
            // Only the connectionString attribute of the one add entry with this settings name is
            // read. Casting a missing attribute to string yields null.
            return (string)SavedConfig().Descendants("connectionStrings").Elements("add")
                .Single(a => (string)a.Attribute("name") == "Melretro.Newsfeed.Service.Properties.Settings.PulseConnectionString")
                .Attribute("connectionString");
        }

        static int FreePort()
        {
            // Port 0 lets the operating system pick an unused loopback port. The listener is
            // stopped before returning so the service can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ServicePortIsSavedAndTheConfigurationEndpointMoves()
        {
            IPulseConfigurationService config = Service.Config;
            // The test expects the service to start on 5168, which is also the value the finally
            // block restores.
            Assert.Equal(5168, config.GetServicePort());
            int port = FreePort();
            try
            {
                // One call is expected both to persist the port and to re-host the configuration
                // endpoint on it.
                config.SetServicePort(port);
                Assert.Equal(port.ToString(), SavedSetting("ServicePort"));
                IPulseConfigurationService moved = Broker.GetServiceReference<IPulseConfigurationService>(
                    new Uri("http://127.0.0.1:" + port + "/" + typeof(IPulseConfigurationService).FullName));
                Assert.Equal(port, moved.GetServicePort());
            }
            finally
            {
                // Running in finally means a failed assertion above still leaves the service on
                // 5168 for the other tests.
                config.SetServicePort(5168);
            }
            Assert.Equal("5168", SavedSetting("ServicePort"));
            // Once the service is moved back, the original proxy reaches it again at 5168.
            Assert.Equal(5168, config.GetServicePort());
        }

        [Fact]
        public void ConnectionStringIsSavedRegistersTheServiceAndReachesTheDatabase()
        {
            IPulseConfigurationService config = Service.Config;
            PulseConnectionString original = config.GetConnectionString();
            Assert.Contains("Initial Catalog=MelretroNewsService", original.ConnectionString);
            // Appending a unique Application Name yields a string that differs from the original
            // but still names the same server and database. The change is then observable in the
            // saved file without breaking database access.
            PulseConnectionString changed = new PulseConnectionString(original.ConnectionString + ";Application Name=" + Service.Unique("cfg"));
            // The registration is removed first, so the assertions below show that
            // SetConnectionString wrote a fresh one.
            config.RemovePulseServiceRegistration();
            try
            {
                config.SetConnectionString(changed);
                Assert.Equal(changed.ConnectionString, config.GetConnectionString().ConnectionString);
                Assert.Equal(changed.ConnectionString, SavedConnectionString());
                // The registration records the machine the service runs on.
                Assert.Equal(Environment.MachineName, config.GetRegisteredPulseService());
                Assert.True(config.IsPulseServiceRegistered());

                Assert.Equal("1.0.0.1", config.GetDatabaseVersion(changed));
                // The returned map is keyed by database name. The test expects false for
                // MelretroNewsService and expects "postgres" to be among the keys.
                IDictionary<string, bool> databases = config.GetDatabases(changed);
                Assert.False(databases["MelretroNewsService"]);
                Assert.Contains("postgres", databases.Keys);
            }
            finally
            {
                // The original string goes back in finally, and the line after the block checks
                // that it was also saved.
                config.SetConnectionString(original);
            }
            Assert.Equal(original.ConnectionString, SavedConnectionString());
        }

        [Fact]
        public void BlankConnectionStringReadsEmptyAndMissingDatabaseThrowsSqlException()
        {
            IPulseConfigurationService config = Service.Config;
            PulseConnectionString original = config.GetConnectionString();
            try
            {
                // The blank string is saved and applied, so the registration written after it has no database.
                Assert.Throws<InvalidOperationException>(() => config.SetConnectionString(new PulseConnectionString(" ")));
                // The raw value is saved untrimmed even though the call threw.
                Assert.Equal(" ", SavedConnectionString());
                PulseConnectionString blank = config.GetConnectionString();
                Assert.NotNull(blank);
                // Reading back turns the whitespace-only value into an empty string, not null.
                Assert.Equal(string.Empty, blank.ConnectionString);
            }
            finally
            {
                config.SetConnectionString(original);
            }

            string missing = Service.Unique("NoSuchDatabase");
            // Only the catalog name is swapped, so the server is reachable but the database is
            // not. The remote call surfaces a SqlException whose message names the missing
            // database.
            SqlException error = Assert.Throws<SqlException>(() => config.GetDatabaseVersion(new PulseConnectionString(
                original.ConnectionString.Replace("Initial Catalog=MelretroNewsService", "Initial Catalog=" + missing))));
            Assert.Contains(missing, error.Message);
        }

        [Fact]
        public void AdminInfoIsStored()
        {
            IPulseConfigurationService config = Service.Config;
            string name = Service.Unique("Admin");
            // Mobile is left null to check that an unset field comes back as null rather than as
            // an empty string.
            config.SetPulseAdminInfo(new AdminInfo { Name = name, Email = name + "@example.com", Phone = "555-0100", Mobile = null });
            AdminInfo info = config.GetPulseAdminInfo();
            Assert.Equal(name, info.Name);
            Assert.Equal(name + "@example.com", info.Email);
            Assert.Equal("555-0100", info.Phone);
            Assert.Null(info.Mobile);
        }

        [Fact]
        public void GroomingInfoIsStoredAndFallsBackToDefaults()
        {
            IPulseConfigurationService config = Service.Config;
            config.SetGroomingInfo(new GroomingInfo { DaysToKeepActivity = 17, DaysToKeepDeletedObjects = 23 });
            GroomingInfo info = config.GetGroomingInfo();
            Assert.Equal(17, info.DaysToKeepActivity);
            Assert.Equal(23, info.DaysToKeepDeletedObjects);

            // Zero or negative days are not kept: 30 and 45 days apply.
            config.SetGroomingInfo(new GroomingInfo { DaysToKeepActivity = 0, DaysToKeepDeletedObjects = -1 });
            info = config.GetGroomingInfo();
            Assert.Equal(30, info.DaysToKeepActivity);
            Assert.Equal(45, info.DaysToKeepDeletedObjects);
        }

        [Fact]
        public void DirectoryObjectsAreListedDisabledEnabledDeletedAndSummarized()
        {
            IPulseRemotingService newsfeed = Service.Newsfeed;
            IPulseConfigurationService config = Service.Config;
            string name = Service.Unique("cfgdir");
            // The unique name prefix lets the GetDirectory name filter below match only this
            // test's user.
            Application app = newsfeed.RegisterApplication(new Application
            {
                Name = name + "App",
                EndPoint = new Uri("http://127.0.0.1:5999/" + name),
                ApplicationType = "Monitor"
            }, null);
            User user = newsfeed.ApplicationAddUser(app.Id, new User { Name = name + "@example.com", FirstName = "Ada", LastName = name }, name);

            User loaded = Assert.IsType<User>(config.GetDirectoryObject(user.Id, false));
            Assert.Equal(name + "@example.com", loaded.Name);
            Assert.Equal("Ada", loaded.FirstName);
            bool more;
            int pages;
            // Filtering on the unique name should match exactly one user, giving one page and no
            // more results.
            List<IDirectoryObject> listed = config.GetDirectory<DefaultDirectoryObjectFactory>(DirectoryType.User, name, null, null, out more, out pages);
            Assert.Equal(new[] { user.Id }, listed.Select(o => o.Id));
            Assert.False(more);
            Assert.Equal(1, pages);

            // Disabling must show both on the directory object and in the user status row.
            config.DisableDirectoryObject(user.Id);
            Assert.True(config.GetDirectoryObject(user.Id, false).IsDisabled);
            UserStatus status = config.GetUserStatus(user.Id).Single();
            Assert.Equal(name + "@example.com", status.Email);
            Assert.Equal(name, status.LastName);
            Assert.True(status.Disabled);
            Assert.False(status.Deleted);
            Assert.Equal(0, status.TotalPosts);

            config.EnableDirectoryObject(user.Id);
            Assert.False(config.GetDirectoryObject(user.Id, false).IsDisabled);
            // Deleting leaves the object loadable, flagged as deleted and also as disabled.
            config.DeleteDirectoryObject(user.Id);
            IDirectoryObject deleted = config.GetDirectoryObject(user.Id, false);
            Assert.True(deleted.IsDeleted);
            Assert.True(deleted.IsDisabled);

            // The application status carries the registered application back, along with its post
            // count and authentication provider flag.
            ApplicationStatus appStatus = config.GetApplicationStatus(app.Id).Single();
            Assert.Equal(app.Id, appStatus.Application.Id);
            Assert.Equal(name + "App", appStatus.Application.Name);
            Assert.Equal(new Uri("http://127.0.0.1:5999/" + name), appStatus.Application.EndPoint);
            Assert.Equal(0, appStatus.NumberPosts);
            Assert.False(appStatus.IsAuthenticationProvider);
        }

        [Fact]
        public void WebApplicationIsRegisteredAndServiceRegistrationRemoved()
        {
            IPulseConfigurationService config = Service.Config;
            // The current value is kept so the finally block can put it back whatever it was.
            string before = config.GetRegisteredPulseWebApplication();
            string url = "http://127.0.0.1:8080/" + Service.Unique("news") + "/";
            try
            {
                config.RegisterPulseWebApplication(url);
                Assert.Equal(url, config.GetRegisteredPulseWebApplication());
            }
            finally
            {
                config.RegisterPulseWebApplication(before);
            }

            // Once the registration is removed, the check reports false and the lookup returns
            // null.
            config.RemovePulseServiceRegistration();
            Assert.False(config.IsPulseServiceRegistered());
            Assert.Null(config.GetRegisteredPulseService());
        }
    }
}
