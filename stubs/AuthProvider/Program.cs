// Stands in for the authentication provider application: the sign-in application the newsfeed service reaches over
// .NET Remoting (tcp://127.0.0.1:5166/Melretro.Newsfeed.Shared.Interface.IApplicationExec). Accounts come from
// accounts.txt beside the program. Usage: mono AuthProvider.exe [newsfeed service port, default 5168]
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Melretro.Newsfeed.Core.Remoting;
using Melretro.Newsfeed.Shared.DataModel;
using Melretro.Newsfeed.Shared.Interface;
using Melretro.Newsfeed.Shared.Security;

namespace AuthProviderStandIn
{
    static class Program
    {
        public const int Port = 5166;

        static void Main(string[] args)
        {
            int servicePort = args.Length > 0 ? int.Parse(args[0]) : 5168;
            ApplicationExec exec = new ApplicationExec(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt"), servicePort);

            Hashtable properties = new Hashtable();
            properties["port"] = Port;
            properties["bindTo"] = "127.0.0.1";
            BinaryServerFormatterSinkProvider server = new BinaryServerFormatterSinkProvider();
            server.TypeFilterLevel = TypeFilterLevel.Full;
            ChannelServices.RegisterChannel(new TcpServerChannel(properties, server), false);
            RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
            RemotingServices.Marshal(exec, typeof(IApplicationExec).FullName);

            Console.WriteLine("AuthProvider: listening on tcp://127.0.0.1:{0}/{1}", Port, typeof(IApplicationExec).FullName);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>The provider's remoting entry point (one instance for all callers).</summary>
    class ApplicationExec : MarshalByRefObject, IApplicationExec
    {
        const string ApplicationName = "Authentication Provider";

        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
        readonly object sync = new object();
        readonly int servicePort;
        string pulseName;
        int? applicationId;

        public ApplicationExec(string accountsFile, int servicePort)
        {
            this.servicePort = servicePort;
            foreach (string line in File.ReadAllLines(accountsFile))
            {
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length >= 3 && !fields[0].StartsWith("#"))
                    accounts[fields[0]] = new Account { Password = fields[1], IsAdmin = bool.Parse(fields[2]), Roles = fields.Length > 3 ? fields[3].Split(',') : null };
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public object Execute(object context, string function, params object[] args)
        {
            Console.WriteLine("AuthProvider: {0}", function);
            switch (function)
            {
                case "ping":
                    return "pong";
                case "get-pulsename":
                    return pulseName;
                case "configure-authprovider":
                    pulseName = (string)args[0];
                    return null;
                case "get-applicationid":
                    return GetApplicationId();
                case "get-publickey":
                    return rsa.ToXmlString(false);
                case "authenticate-user":
                    // args: account name, password encrypted with get-publickey's key (OAEP), domain-account flag
                    string password = Encoding.Default.GetString(rsa.Decrypt((byte[])args[1], true));
                    return GetPrincipal((string)args[0], password);
                case "validate-user":
                    return GetPrincipal((string)args[0], null);
                default:
                    throw new NotSupportedException("Unknown function: " + function);
            }
        }

        /// <summary>The principal of a known account (with the right password when one is given).</summary>
        SQLdmPrincipal GetPrincipal(string name, string password)
        {
            Account account;
            if (name == null || !accounts.TryGetValue(name, out account) || (password != null && password != account.Password))
                throw new AuthenticationException("Unknown account or wrong password: " + name);
            return new SQLdmPrincipal(new SQLdmIdentity(name, account.IsAdmin), account.Roles);
        }

        /// <summary>
        /// The id under which this provider is registered with the newsfeed service: registers itself on the first
        /// call (the service keeps one application per name, so a restart gets the same id).
        /// </summary>
        int GetApplicationId()
        {
            lock (sync)
            {
                if (applicationId == null)
                {
                    IPulseRemotingService service = Broker.GetServiceReference<IPulseRemotingService>(
                        new Uri("http://127.0.0.1:" + servicePort + "/" + typeof(IPulseRemotingService).FullName));
                    Application application = new Application
                    {
                        Name = ApplicationName,
                        EndPoint = new Uri("tcp://127.0.0.1:" + Program.Port + "/" + typeof(IApplicationExec).FullName),
                        ApplicationType = "AuthenticationProvider"
                    };
                    applicationId = service.RegisterApplication(application, null).Id;
                }
                return applicationId.Value;
            }
        }

        class Account
        {
            public string Password;
            public bool IsAdmin;
            public string[] Roles;
        }
    }
}
