/*
 * Hosts remoting services and lets services on the same scheme and port share a server channel.
 * Start first takes a reference on the channel for the scheme and port. Then, on the first start
 * of T only, it registers T as a SingleCall well-known type under the full name of its contract
 * interface. Stop gives the channel reference back, and the last service to leave a channel
 * unregisters it. Static state is per closed generic type, so each T can be started only once at a
 * time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;

namespace Melretro.Newsfeed.Core.Remoting
{
    /// <summary>
    /// Hosts T as a SingleCall remoting service whose object URI is the full name of the
    /// interface T implements. Services on the same scheme and port share one channel.
    /// </summary>
    public abstract class ServiceBase<T> : MarshalByRefObject where T : ServiceBase<T>
    {
        static readonly object sync = new object();
        static string channelKey;
        /// <summary>
        /// Stays true after Stop: the type registration is never undone, so a restart only takes a
        /// channel again.
        /// </summary>
        static bool registered;

        public static void Start(ChannelScheme scheme, int port)
        {
            lock (sync)
            {
                if (channelKey != null)
                    throw new InvalidOperationException(typeof(T).Name + " is already started.");
                // Taken before registration and given back if registration throws, so a failed
                // Start leaves the use count unchanged.
                string key = ServiceChannels.Acquire(scheme, port);
                try
                {
                    if (!registered)
                    {
                        // Off lets every remote caller receive full exception information instead
                        // of a generic message.
                        RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
                        RemotingConfiguration.RegisterWellKnownServiceType(typeof(T), GetObjectUri(), WellKnownObjectMode.SingleCall);
                        registered = true;
                    }
                }
                catch
                {
                    ServiceChannels.Release(key);
                    throw;
                }
                channelKey = key;
            }
        }

        public static void Stop()
        {
            lock (sync)
            {
                if (channelKey == null)
                    return;
                ServiceChannels.Release(channelKey);
                channelKey = null;
            }
        }

        /// <summary>
        /// The full name of the interface T implements (the most derived one, if several).
        /// </summary>
        static string GetObjectUri()
        {
            Type[] own = typeof(T).GetInterfaces().Except(typeof(ServiceBase<T>).GetInterfaces()).ToArray();
            // Keeps an interface that no other own interface extends: for T implementing IB : IA,
            // IA is assignable from IB and drops out, leaving IB. With two unrelated interfaces,
            // the first one GetInterfaces returns wins.
            Type contract = own.FirstOrDefault(i => !own.Any(j => j != i && i.IsAssignableFrom(j)));
            if (contract == null)
                throw new InvalidOperationException(typeof(T).FullName + " implements no service interface.");
            return contract.FullName;
        }
    }

    /// <summary>
    /// Server channels by scheme and port, with the number of services using each.
    /// </summary>
    internal static class ServiceChannels
    {
        static readonly object sync = new object();
        static readonly Dictionary<string, IChannel> channels = new Dictionary<string, IChannel>();
        static readonly Dictionary<string, int> users = new Dictionary<string, int>();

        public static string Acquire(ChannelScheme scheme, int port)
        {
            // The scheme in lower case plus the port, e.g. Tcp on 8080 gives "tcp:8080", which is
            // also the channel name.
            string key = scheme.ToString().ToLowerInvariant() + ":" + port;
            lock (sync)
            {
                if (channels.ContainsKey(key))
                {
                    users[key]++;
                    return key;
                }
                Hashtable properties = new Hashtable();
                properties["name"] = key;
                properties["port"] = port;
                BinaryServerFormatterSinkProvider server = new BinaryServerFormatterSinkProvider();
                // Full lets the server formatter deserialize every type, not only the Low level's
                // default set.
                server.TypeFilterLevel = TypeFilterLevel.Full;
                IChannel channel;
                // The HTTP channel also sends through Broker's client chain, so outgoing calls on
                // it get the response-closing sink too.
                if (scheme == ChannelScheme.Http)
                    channel = new HttpChannel(properties, Broker.HttpClientProvider(), server);
                else
                    channel = new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), server);
                ChannelServices.RegisterChannel(channel, false);
                channels[key] = channel;
                users[key] = 1;
                return key;
            }
        }

        public static void Release(string key)
        {
            lock (sync)
            {
                // Decrements the use count; only the last release unregisters and forgets the
                // channel.
                if (--users[key] > 0)
                    return;
                ChannelServices.UnregisterChannel(channels[key]);
                channels.Remove(key);
                users.Remove(key);
            }
        }
    }
}
