using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;

namespace Melretro.Newsfeed.Core.Remoting
{
    /// <summary>
    /// Gives proxies of remote services.
    /// </summary>
    public static class Broker
    {
        static readonly object sync = new object();
        static readonly HashSet<string> schemes = new HashSet<string>();

        /// <summary>
        /// A proxy for the well-known object at endpoint. The first call for a scheme (tcp or
        /// http) registers a client channel with the binary formatter.
        /// </summary>
        public static T GetServiceReference<T>(Uri endpoint) where T : class
        {
            lock (sync)
            {
                if (!schemes.Contains(endpoint.Scheme))
                {
                    Hashtable properties = new Hashtable();
                    properties["name"] = "broker-" + endpoint.Scheme;
                    IChannel channel;
                    if (endpoint.Scheme == Uri.UriSchemeHttp)
                        channel = new HttpClientChannel(properties, HttpClientProvider());
                    else if (endpoint.Scheme == "tcp")
                        channel = new TcpClientChannel(properties, new BinaryClientFormatterSinkProvider());
                    else
                        throw new NotSupportedException("Unsupported remoting scheme: " + endpoint.Scheme);
                    ChannelServices.RegisterChannel(channel, false);
                    schemes.Add(endpoint.Scheme);
                }
            }
            return (T)Activator.GetObject(typeof(T), endpoint.AbsoluteUri);
        }

        /// <summary>
        /// The binary formatter for HTTP client channels, followed by a sink that reads and closes
        /// each response.
        /// </summary>
        internal static IClientChannelSinkProvider HttpClientProvider()
        {
            BinaryClientFormatterSinkProvider provider = new BinaryClientFormatterSinkProvider();
            provider.Next = new ResponseClosingSinkProvider();
            return provider;
        }
    }

    /// <summary>
    /// Mono's binary client formatter never closes the HTTP response stream, so each call keeps
    /// its connection and the third call to a host waits for a free one until it times out. This
    /// sink copies the response into memory and closes it.
    /// </summary>
    internal class ResponseClosingSinkProvider : IClientChannelSinkProvider
    {
        public IClientChannelSinkProvider Next { get; set; }

        public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
        {
            return new ResponseClosingSink(Next.CreateSink(channel, url, remoteChannelData));
        }

        class ResponseClosingSink : IClientChannelSink
        {
            readonly IClientChannelSink next;

            public ResponseClosingSink(IClientChannelSink next)
            {
                this.next = next;
            }

            public IClientChannelSink NextChannelSink
            {
                get { return next; }
            }

            public IDictionary Properties
            {
                get { return next.Properties; }
            }

            public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
            {
                Stream response;
                next.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out response);
                MemoryStream copy = new MemoryStream();
                using (response)
                    response.CopyTo(copy);
                copy.Position = 0;
                responseStream = copy;
            }

            public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
            {
                next.AsyncProcessRequest(sinkStack, msg, headers, stream);
            }

            public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
            {
                sinkStack.AsyncProcessResponse(headers, stream);
            }

            public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
            {
                return next.GetRequestStream(msg, headers);
            }
        }
    }
}
