/*
 * Declares the configuration operations of the service: reading and storing the port, connection
 * string, authentication provider endpoint, SMTP settings and admin and grooming info; listing and
 * changing directory objects; reporting application and user status; and managing service and web
 * application registration.
 */
using System;

namespace Melretro.Newsfeed.Core.Interface
{
    using Melretro.Newsfeed.Core.Database;
    using Melretro.Newsfeed.Core.DataModel;
    using S = Melretro.Newsfeed.Shared.DataModel;

    public interface IPulseConfigurationService
    {
        int GetServicePort();
        void SetServicePort(int newPort);
        PulseConnectionString GetConnectionString();
        void SetConnectionString(PulseConnectionString value);
        /// <summary>
        /// Takes the connection string as an argument, so it can be given one other than the one
        /// GetConnectionString returns.
        /// </summary>
        string GetDatabaseVersion(PulseConnectionString connectionString);
        System.Collections.Generic.IDictionary<string, bool> GetDatabases(PulseConnectionString connectionString);
        Uri GetAuthenticationProvider();
        void SetAuthenticationProvider(Uri endpoint);
        int TestAuthenticationProvider(Uri endpoint);
        string GetAuthenticationProviderConfig(Uri endpoint);
        SmtpConfiguration GetSmtpConfiguration();
        void SetSmtpConfiguration(SmtpConfiguration config);
        void TestSmtpConfiguration(SmtpConfiguration config, string to, string subject, string body);
        S.AdminInfo GetPulseAdminInfo();
        void SetPulseAdminInfo(S.AdminInfo info);
        S.GroomingInfo GetGroomingInfo();
        void SetGroomingInfo(S.GroomingInfo info);
        S.IDirectoryObject GetDirectoryObject(int id, bool useCache);
        /// <summary>
        /// T needs a public parameterless constructor, so an implementation can create the factory
        /// with new T(). The factory's classes, plain or Ex, decide what each listed object can
        /// carry.
        /// </summary>
        System.Collections.Generic.List<S.IDirectoryObject> GetDirectory<T>(S.DirectoryType? objectType, string nameFilter, int? page, int? pageSize, out bool more) where T : S.IDirectoryObjectFactory, new();
        /// <summary>
        /// Same parameters as the overload above, plus a second out value, totalPages.
        /// </summary>
        System.Collections.Generic.List<S.IDirectoryObject> GetDirectory<T>(S.DirectoryType? objectType, string nameFilter, int? page, int? pageSize, out bool more, out int totalPages) where T : S.IDirectoryObjectFactory, new();
        void EnableDirectoryObject(int id);
        void DisableDirectoryObject(int id);
        void DeleteDirectoryObject(int id);
        System.Collections.Generic.List<ApplicationStatus> GetApplicationStatus(int? applicationId);
        System.Collections.Generic.List<UserStatus> GetUserStatus(int? userId);
        void RemovePulseServiceRegistration();
        bool IsPulseServiceRegistered();
        string GetRegisteredPulseService();
        void RegisterPulseWebApplication(string url);
        string GetRegisteredPulseWebApplication();
    }
}
