/*
 * Checks the remoting layer on real HTTP ports with two small test services derived from
 * ServiceBase. Each service is started on a port found by FreePort and reached through Connect,
 * whose URL path is the interface's full type name. Services are stopped in finally blocks, so
 * Stop runs even when an assertion fails. The tests cover two services sharing one port, moving
 * one of them to another port, both ports being free after the services stop, and a generic method
 * and an out parameter crossing the channel.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Melretro.Newsfeed.Core.Remoting;
using Xunit;

namespace Melretro.Newsfeed.Tests
{
    public interface IRemotingTestFirst
    {
        string Name();
        List<T> Repeat<T>(T item, int count);
        bool TryDouble(string text, out string doubled);
    }

    public interface IRemotingTestSecond
    {
        string Name();
    }

    public class RemotingTestFirst : ServiceBase<RemotingTestFirst>, IRemotingTestFirst
    {
        public string Name()
        {
            return "first";
        }

        public List<T> Repeat<T>(T item, int count)
        {
            List<T> result = new List<T>();
            for (int i = 0; i < count; i++)
                result.Add(item);
            return result;
        }

        public bool TryDouble(string text, out string doubled)
        {
            doubled = text + text;
            // doubled is set even for empty text, in which case the method returns false.
            return text.Length > 0;
        }
    }

    public class RemotingTestSecond : ServiceBase<RemotingTestSecond>, IRemotingTestSecond
    {
        public string Name()
        {
            return "second";
        }
    }

    public class RemotingTests
    {
        static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener stops at once, so the
            // port is merely likely to stay free until a service binds it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static bool PortIsFree(int port)
        {
            // Binding on every interface succeeds when nothing is listening on the port; a
            // SocketException means the port is taken.
            TcpListener listener = new TcpListener(IPAddress.Any, port);
            try
            {
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        static T Connect<T>(int port) where T : class
        {
            // The service is addressed by the interface's full type name as the URL path on the
            // given port.
            return Broker.GetServiceReference<T>(new Uri("http://127.0.0.1:" + port + "/" + typeof(T).FullName));
        }

        [Fact]
        public void ServicesShareOnePortMoveAndReleaseIt()
        {
            int port = FreePort();
            int newPort = FreePort();
            RemotingTestFirst.Start(ChannelScheme.Http, port);
            RemotingTestSecond.Start(ChannelScheme.Http, port);
            try
            {
                Assert.Equal("first", Connect<IRemotingTestFirst>(port).Name());
                Assert.Equal("second", Connect<IRemotingTestSecond>(port).Name());

                // The first service moves to another port; the second keeps listening on its own.
                RemotingTestFirst.Stop();
                RemotingTestFirst.Start(ChannelScheme.Http, newPort);
                Assert.Equal("first", Connect<IRemotingTestFirst>(newPort).Name());
                Assert.Equal("second", Connect<IRemotingTestSecond>(port).Name());
            }
            finally
            {
                RemotingTestFirst.Stop();
                RemotingTestSecond.Stop();
            }
            // Both ports are free again after the two Stop calls.
            Assert.True(PortIsFree(port));
            Assert.True(PortIsFree(newPort));
        }

        [Fact]
        public void GenericMethodAndOutParameterCrossTheChannel()
        {
            int port = FreePort();
            RemotingTestFirst.Start(ChannelScheme.Http, port);
            try
            {
                IRemotingTestFirst service = Connect<IRemotingTestFirst>(port);
                // DateTime.MinValue makes the round trip both as the generic argument and as each
                // list element.
                Assert.Equal(new List<DateTime> { DateTime.MinValue, DateTime.MinValue }, service.Repeat(DateTime.MinValue, 2));
                string doubled;
                Assert.True(service.TryDouble("ab", out doubled));
                Assert.Equal("abab", doubled);
            }
            finally
            {
                RemotingTestFirst.Stop();
            }
        }
    }
}
