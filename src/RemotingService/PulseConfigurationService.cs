using System;
using System.Configuration;
using System.Xml;
using Melretro.Newsfeed.Core.Database;
using Melretro.Newsfeed.Core.DataModel;
using Melretro.Newsfeed.Core.Interface;
using Melretro.Newsfeed.Core.Remoting;
using Melretro.Newsfeed.Service.Business;
using Melretro.Newsfeed.Service.Properties;
using Melretro.Newsfeed.Shared.Interface;
using TracerX;
using S = Melretro.Newsfeed.Shared.DataModel;

// ReSharper disable LocalizableElement
// ReSharper disable InconsistentNaming

namespace Melretro.Newsfeed.Service.RemotingService
{
    /// <summary>
    /// Remote endpoint for reading and changing service settings. Port and provider URL are stored
    /// in the exe config, the connection string in its connectionStrings section, and the rest
    /// through Process or the SMTP provider. Change events are static, so subscribers hear about
    /// changes no matter which instance handled the call.
    /// </summary>
    internal class PulseConfigurationService : ServiceBase<PulseConfigurationService>, IPulseConfigurationService
    {
        private static readonly Logger Log = Logger.GetLogger("PulseConfigurationService");

        public delegate void AnthenticationProviderChangedHandler(Uri newValue);
        public delegate void ConnectionStringChangedHandler(PulseConnectionString newValue);
        public delegate void PulseWebApplicationUriChangedHandler(string newValue);
        public delegate void ServicePortChangedHandler(int newPort);
        public delegate void SmtpConfigurationChangedHandler(SmtpConfiguration newValue);

        public static event ConnectionStringChangedHandler ConnectionStringChanged;
        public static event AnthenticationProviderChangedHandler AuthenticationProviderChanged;
        public static event ServicePortChangedHandler ServicePortChanged;
        public static event SmtpConfigurationChangedHandler SmtpConfigurationChanged;
        public static event PulseWebApplicationUriChangedHandler PulseWebApplicationChanged;

        /// <summary>
        /// Opens the exe-level config, not a per-user file, so saved changes apply to the whole
        /// service and Save needs write access to that file.
        /// </summary>
        private static Configuration GetConfiguration()
        {
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        }

        #region IPulseConfigurationService Members

        /// <summary>
        /// Gets the service port from Settings.
        /// </summary>
        /// <returns></returns>
        public int GetServicePort()
        {
            return Settings.Default.ServicePort;
        }

        /// <summary>
        /// Rewrites one application-scoped value in the exe's own config file and reloads it. The
        /// applicationSettings group and the section named after the Settings type's full name must
        /// already exist, or an ApplicationException is thrown before anything is written.
        /// </summary>
        private static void ChangeApplicationSetting(string key, string value)
        {
            Configuration cfg = GetConfiguration();

            // get the applicationSettings section group
            ApplicationSettingsGroup group = (ApplicationSettingsGroup)cfg.GetSectionGroup("applicationSettings");
            if (group == null)
            {
                throw new ApplicationException("Configuration group applicationSettings not found");
            }

            ClientSettingsSection appSettings = (ClientSettingsSection)group.Sections[Settings.Default.GetType().FullName];
            if (appSettings == null)
            {
                throw new ApplicationException(
                    "Configuration section " + Settings.Default.GetType().FullName + " not found");
            }

            // Any existing entry is removed before adding, so the key never appears twice, and the
            // new entry is always String-serialized, whatever it was before.
            SettingElement setting = appSettings.Settings.Get(key);
            if (setting != null)
            {
                appSettings.Settings.Remove(setting);
            }

            setting = new SettingElement(key, SettingsSerializeAs.String);
            appSettings.Settings.Add(setting);

            // The value goes in as a text node under a <value> element, so characters such as < or
            // & are escaped in the file rather than parsed as XML.
            XmlDocument doc = new XmlDocument();
            XmlNode node = doc.CreateElement("value");
            doc.AppendChild(node);
            XmlText textNode = doc.CreateTextNode(value);
            node.AppendChild(textNode);
            setting.Value.ValueXml = node;

            cfg.Save();

            // Saving only writes the file. Refreshing the section by its grouped path makes the next
            // read go back to disk, and Upgrade ends by reloading Settings.Default, so the new value
            // is visible without a restart.
            ConfigurationManager.RefreshSection(appSettings.SectionInformation.SectionName);
            Settings.Default.Upgrade();
        }

        /// <summary>
        /// Sets the service port.
        /// </summary>
        /// <param name="newPort"></param>
        public void SetServicePort(int newPort)
        {
            using (Log.InfoCall("SetServicePort"))
            {
                ChangeApplicationSetting("ServicePort", newPort.ToString());
                // Only raised after the save succeeds. A throw from ChangeApplicationSetting skips
                // the notification.
                OnServicePortChanged(newPort);
            }
        }

        private static void OnServicePortChanged(int newValue)
        {
            if (ServicePortChanged == null)
            {
                return;
            }

            // A failing subscriber is logged and not rethrown, because the new port is already
            // saved. Handlers after the failing one in the invocation list are not called.
            try
            {
                ServicePortChanged(newValue);
            }
            catch (Exception x)
            {
                Log.Error("Exception broadcasting service port change: ", x);
            }
        }

        /// <summary>
        /// Gets the connection string from Settings.
        /// </summary>
        /// <returns></returns>
        public PulseConnectionString GetConnectionString()
        {
            using (Log.InfoCall("GetConnectionString"))
            {
                string cs = Settings.Default.PulseConnectionString;
                if (string.IsNullOrWhiteSpace(cs))
                {
                    // An empty or whitespace setting gives a default-constructed
                    // PulseConnectionString, never null.
                    return new PulseConnectionString();
                }

                return new PulseConnectionString(cs);
            }
        }

        /// <summary>
        /// Sets the connection string.
        /// </summary>
        /// <param name="value"></param>
        public void SetConnectionString(PulseConnectionString value)
        {
            using (Log.InfoCall("SetConnectionString"))
            {
                // A null value stores an empty string, but subscribers still receive null.
                string cs = string.Empty;
                if (value != null)
                {
                    cs = value.GetPersistentConnectionString();
                }
                
                Configuration cfg = GetConfiguration();

                ConnectionStringsSection section = cfg.ConnectionStrings;
                // Connection-string settings are read from the connectionStrings section under
                // "<Settings full name>.PulseConnectionString", so the entry must use exactly that
                // name to be picked up.
                ConnectionStringSettings setting = section.ConnectionStrings[typeof(Settings).FullName + ".PulseConnectionString"];
                if (setting == null)
                {
                    setting = new ConnectionStringSettings(typeof(Settings).FullName + ".PulseConnectionString", cs);
                    section.ConnectionStrings.Add(setting);
                }
                else
                {
                    setting.ConnectionString = cs;
                }
                cfg.Save();
                // Mono reads connection-string settings from the applicationSettings section.
                ChangeApplicationSetting("PulseConnectionString", cs);

                ConfigurationManager.RefreshSection(section.SectionInformation.Name);
                Settings.Default.Upgrade();
                // Same pattern as OnServicePortChanged. Subscriber errors are logged, and later
                // handlers in the list are skipped.
                OnConnectionStringChanged(value);

                // Set configinfo for host name here
                Process.SetConfigurationInfo("PulseService", Environment.MachineName);
            }
        }

        private static void OnConnectionStringChanged(PulseConnectionString newValue)
        {
            if (ConnectionStringChanged == null)
            {
                return;
            }

            // The connection string is already saved when this runs, so errors are logged, not
            // rethrown.
            try
            {
                ConnectionStringChanged(newValue);
            }
            catch (Exception x)
            {
                Log.Error("Exception broadcasting connection string change: ", x);
            }
        }

        /// <summary>
        /// Gets the version of a Pulse database.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        /// <example>2.0.1.109</example>
        public string GetDatabaseVersion(PulseConnectionString connectionString)
        {
            using (Log.InfoCall("GetDatabaseVersion"))
            {
                return ProcessReadOnly.GetDatabaseVersion(connectionString);
            }
        }

        /// <summary>
        /// Gets a list of the databases on a SQL Server instance that are potentially Pulse databases.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public System.Collections.Generic.IDictionary<string, bool> GetDatabases(PulseConnectionString connectionString)
        {
            using (Log.InfoCall("GetDatabases"))
            {
                return ProcessReadOnly.GetDatabases(connectionString);
            }
        }


        /// <summary>
        /// Gets the authentication provider from Settings.
        /// </summary>
        /// <returns>Returns the service endpoint, if it is configured.</returns>
        public Uri GetAuthenticationProvider()
        {
            using (Log.InfoCall("GetAuthenticationProvider"))
            {
                string url = Settings.Default.AuthenticationProvider;
                // A blank or malformed stored URL yields null instead of an exception, so callers
                // must handle null.
                if (!string.IsNullOrWhiteSpace(url))
                {
                    try
                    {
                        return new Uri(url);
                    }
                    catch
                    {
                        // Return null below.
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Sets the authentication provider.
        /// </summary>
        /// <param name="endpoint"></param>
        public void SetAuthenticationProvider(Uri endpoint)
        {
            using (Log.InfoCall("SetAuthenticationProvider"))
            {
                // endpoint must be a non-null absolute Uri. AbsoluteUri is read before anything is
                // saved, so an invalid argument leaves the config untouched.
                ChangeApplicationSetting("AuthenticationProvider", endpoint.AbsoluteUri);
                OnAuthenticationProviderChanged(endpoint);
            }
        }

        private static void OnAuthenticationProviderChanged(Uri newValue)
        {
            // The provider is told first. If that fails, including when no endpoint is configured,
            // the error is logged and subscribers are still notified.
            try
            {
                NotifyAuthenticationProviderSet(newValue);
            }
            catch (Exception x)
            {
                Log.Error("Exception configuring the authentication provider: ", x);
            }

            if (AuthenticationProviderChanged == null)
            {
                return;
            }

            // The setting is already saved, so a subscriber error only gets logged.
            try
            {
                AuthenticationProviderChanged(newValue);
            }
            catch (Exception x)
            {
                Log.Error("Exception broadcasting authentication provider change: ", x);
            }
        }

        /// <summary>
        /// Pings the authentication provider.
        /// </summary>
        /// <param name="endpoint"></param>
        /// <returns>1 if the provider answered, otherwise 0.</returns>
        public int TestAuthenticationProvider(Uri endpoint)
        {
            using (Log.InfoCall("TestAuthenticationProvider"))
            {
                // With no endpoint, the stored setting is used. A blank or malformed setting makes
                // the Uri constructor throw. Exceptions from the remote call are not caught here.
                if (endpoint == null)
                {
                    endpoint = new Uri(Settings.Default.AuthenticationProvider);
                }

                IApplicationExec service = Broker.GetServiceReference<IApplicationExec>(endpoint);
                string result = (string)service.Execute(null, "ping");
                // Any non-blank reply counts as success. The reply must be a string, or the cast
                // throws.
                return string.IsNullOrWhiteSpace(result) ? 0 : 1;
            }
        }

        /// <summary>
        /// Asks the authentication provider for the Pulse name configured for it.
        /// </summary>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        public string GetAuthenticationProviderConfig(Uri endpoint)
        {
            // Same fallback to the stored setting as TestAuthenticationProvider, and a blank or
            // malformed setting throws the same way.
            if (endpoint == null)
            {
                endpoint = new Uri(Settings.Default.AuthenticationProvider);
            }

            IApplicationExec service = Broker.GetServiceReference<IApplicationExec>(endpoint);
            string pulseName = (string)service.Execute(null, "get-pulsename");
            return pulseName;
        }

        private static void NotifyAuthenticationProviderSet(Uri endpoint)
        {
            using (Log.InfoCall("TestAuthenticationProvider"))
            {
                // Falls back to the stored setting only when it is not blank. Otherwise, with no
                // endpoint, the exception below is thrown, and OnAuthenticationProviderChanged
                // catches it.
                if (endpoint == null && !string.IsNullOrWhiteSpace(Settings.Default.AuthenticationProvider))
                {
                    endpoint = new Uri(Settings.Default.AuthenticationProvider);
                }

                if (endpoint == null)
                {
                    throw new ConfigurationErrorsException("Authentication provider url is not configured");
                }

                IApplicationExec service = Broker.GetServiceReference<IApplicationExec>(endpoint);
                service.Execute(null, "configure-authprovider", Environment.MachineName);
            }
        }


        /// <summary>
        /// Gets the SMTP configuration.
        /// </summary>
        /// <returns></returns>
        public SmtpConfiguration GetSmtpConfiguration()
        {
            using (Log.InfoCall("GetSmtpConfiguration"))
            {
                return SmtpNotificationProvider.Instance.GetConfiguration();
            }
        }

        /// <summary>
        /// Sets the SMTP configuration.
        /// </summary>
        /// <returns></returns>
        public void SetSmtpConfiguration(SmtpConfiguration config)
        {
            using (Log.InfoCall("SetSmtpConfiguration"))
            {
                SmtpNotificationProvider.Instance.SetConfiguration(config);
                // Raised only if SetConfiguration returns without throwing.
                OnSmtpConfigurationChanged(config);
            }
        }

        /// <summary>
        /// Sends a test email message using the specified configuration.
        /// </summary>
        /// <returns></returns>
        public void TestSmtpConfiguration(SmtpConfiguration config, string to, string subject, string body)
        {
            using (Log.InfoCall("TestSmtpConfiguration"))
            {
                // Sends with the given configuration without storing it or raising
                // SmtpConfigurationChanged.
                SmtpNotificationProvider.SendTest(config, to, subject, body);
            }
        }

        private static void OnSmtpConfigurationChanged(SmtpConfiguration newValue)
        {
            if (SmtpConfigurationChanged == null)
            {
                return;
            }

            // Subscriber errors are logged so the already stored SMTP configuration is not
            // reported as a failed call.
            try
            {
                SmtpConfigurationChanged(newValue);
            }
            catch (Exception x)
            {
                Log.Error("Exception broadcasting smtp configuration change: ", x);
            }
        }


        /// <summary>
        /// Gets the service configuration info stored in the database.
        /// </summary>
        /// <returns></returns>
        public S.AdminInfo GetPulseAdminInfo()
        {
            using (Log.InfoCall("GetPulseAdminInfo"))
            {
                return ProcessReadOnly.GetPulseAdminInfo<S.AdminInfo>();
            }
        }

        /// <summary>
        /// Sets the service configuration info stored in the database.
        /// </summary>
        /// <param name="info"></param>
        public void SetPulseAdminInfo(S.AdminInfo info)
        {
            using (Log.InfoCall("SetPulseAdminInfo"))
            {
                Process.SetPulseAdminInfo(info);
            }
        }


        /// <summary>
        /// Gets the service configuration info stored in the database.
        /// </summary>
        /// <returns></returns>
        public S.GroomingInfo GetGroomingInfo()
        {
            using (Log.InfoCall("GetGroomingInfo"))
            {
                return ProcessReadOnly.GetGroomingInfo();
            }
        }

        /// <summary>
        /// Sets the service configuration info stored in the database.
        /// </summary>
        /// <param name="info"></param>
        public void SetGroomingInfo(S.GroomingInfo info)
        {
            using (Log.InfoCall("SetGroomingInfo"))
            {
                Process.SetGroomingInfo(info);
            }
        }


        /// <summary>
        /// Gets a directory object record from the database.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="useCache">Use the object from the cache if it is there.</param>
        /// <returns></returns>
        public S.IDirectoryObject GetDirectoryObject(int id, bool useCache)
        {
            using (Log.InfoCall("GetDirectoryObject(id, useCache"))
            {
                return ProcessReadOnly.GetDirectoryObject(id, useCache);
            }
        }

        /// <summary>
        /// Gets the directory.
        /// </summary>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="nameFilter">The name filter. The * wildcard is supported.</param>
        /// <param name="page">The page.</param>
        /// <param name="pageSize">Size of the page.</param>
        /// <param name="more">The more.</param>
        /// <returns></returns>
        public System.Collections.Generic.List<S.IDirectoryObject> GetDirectory<T>(S.DirectoryType? objectType, string nameFilter,
            int? page, int? pageSize, out bool more) where T : S.IDirectoryObjectFactory, new()
        {
            // This overload discards the total page count. The other overload returns it.
            int notUsed;

            using (Log.InfoCall("GetDirectory"))
            {
                T factory = new T();
                return ProcessReadOnly.GetDirectory(factory, null, null, objectType, nameFilter, page, pageSize,
                    out more, out notUsed);
            }
        }

        /// <summary>
        /// Gets the directory.
        /// </summary>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="nameFilter">The name filter. The * wildcard is supported.</param>
        /// <param name="page">The page.</param>
        /// <param name="pageSize">Size of the page.</param>
        /// <param name="more">The more.</param>
        /// <param name="totalPages">The total pages.</param>
        /// <returns></returns>
        public System.Collections.Generic.List<S.IDirectoryObject> GetDirectory<T>(S.DirectoryType? objectType, string nameFilter,
            int? page, int? pageSize, out bool more, out int totalPages) where T : S.IDirectoryObjectFactory, new()
        {
            using (Log.InfoCall("GetDirectory"))
            {
                T factory = new T();
                return ProcessReadOnly.GetDirectory(factory, null, null, objectType, nameFilter, page, pageSize,
                    out more, out totalPages);
            }
        }

        /// <summary>
        /// Enables a directory object so the system will know about it.
        /// </summary>
        /// <param name="id"></param>
        public void EnableDirectoryObject(int id)
        {
            using (Log.InfoCall("EnableDirectoryObject"))
            {
                Process.EnableDirectoryObject(id);
            }
        }

        /// <summary>
        /// Disables a directory object so the system will ignore it.
        /// </summary>
        /// <param name="id"></param>
        public void DisableDirectoryObject(int id)
        {
            using (Log.InfoCall("DisableDirectoryObject"))
            {
                Process.DisableDirectoryObject(id);
            }
        }

        /// <summary>
        /// Permanently deletes a directory object from the system.
        /// </summary>
        /// <param name="id"></param>
        public void DeleteDirectoryObject(int id)
        {
            using (Log.InfoCall("DeleteDirectoryObject"))
            {
                Process.DeleteDirectoryObject(id);
            }
        }

        /// <summary>
        /// Gets ApplicationStatus items.
        /// </summary>
        /// <param name="applicationId">Null for all.</param>
        /// <returns></returns>
        public System.Collections.Generic.List<ApplicationStatus> GetApplicationStatus(int? applicationId)
        {
            using (Log.InfoCall("GetApplicationStatus"))
            {
                return ProcessReadOnly.GetApplicationStatus(applicationId);
            }
        }

        /// <summary>
        /// Gets UserStatus items.
        /// </summary>
        /// <param name="userId">Null for all.</param>
        /// <returns></returns>
        public System.Collections.Generic.List<UserStatus> GetUserStatus(int? userId)
        {
            using (Log.InfoCall("GetUserStatus"))
            {
                return ProcessReadOnly.GetUserStatus(userId);
            }
        }

        /// <summary>
        /// Unregisters the pulse service by removing its name from configinfo.
        /// </summary>
        public void RemovePulseServiceRegistration()
        {
            using (Log.InfoCall("RemovePulseServiceRegistration"))
            {
                // Clears the registration by writing null, whichever machine was registered.
                Process.SetConfigurationInfo("PulseService", null);
            }
        }

        /// <summary>
        /// Determines whether this instance of the pulse service is the one that is currently registered.
        /// </summary>
        /// <returns></returns>
        public bool IsPulseServiceRegistered()
        {
            using (Log.InfoCall("IsPulseServiceRegistered"))
            {
                // Case-insensitive match of the registered name against this machine's name. If no
                // name is registered, the comparison is non-zero and the result is false.
                return string.Compare(ProcessReadOnly.GetConfigInfo("PulseService"), Environment.MachineName, true) == 0;
            }
        }

        /// <summary>
        /// Gets the registered pulse service.
        /// (Local server name)
        /// </summary>
        /// <returns></returns>
        public string GetRegisteredPulseService()
        {
            using (Log.InfoCall("GetRegisteredPulseService"))
            {
                return ProcessReadOnly.GetConfigInfo("PulseService");
            }
        }

        /// <summary>
        /// Registers the Pulse web application uri.
        /// </summary>
        /// <param name="url"></param>
        public void RegisterPulseWebApplication(string url)
        {
            using (Log.InfoCall("RegisterPulseWebApplication"))
            {
                // The URL is stored as given, with no validation here, and subscribers are
                // notified after the write.
                Process.SetConfigurationInfo("PulseWebAddress", url);
                OnPulseWebApplicationUriChanged(url);
            }
        }

        /// <summary>
        /// Gets the current registered Pulse web application uri.
        /// </summary>
        /// <returns></returns>
        public string GetRegisteredPulseWebApplication()
        {
            using (Log.InfoCall("GetRegisteredPulseWebApplication"))
            {
                return ProcessReadOnly.GetConfigInfo("PulseWebAddress");
            }
        }

        private static void OnPulseWebApplicationUriChanged(string newValue)
        {
            if (PulseWebApplicationChanged == null)
            {
                return;
            }

            // Subscriber errors are logged, not rethrown, since the address is already stored.
            try
            {
                PulseWebApplicationChanged(newValue);
            }
            catch (Exception x)
            {
                Log.Error("Exception broadcasting Newsfeed Web Application Uri change: ", x);
            }
        }

        #endregion
    }
}
