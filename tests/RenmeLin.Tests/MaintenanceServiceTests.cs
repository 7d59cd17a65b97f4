/*
 * Exercises MaintenanceService from outside. One test hosts it over net.tcp with a duplex channel
 * and checks that tunnel events come back through the callback. The others call it directly to
 * start its DNS proxy against fake resolvers and its HTTP proxy against per-user registry proxy
 * settings. Each test tears down what it started in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading.Tasks;
using DNS.Client;
using DNS.Server;
using Microsoft.Win32;
using RenmeLin.Common;
using RenmeLin.Maintenance;
using RenmeLin.Models;
using Xunit;

namespace RenmeLin.Tests
{
    [Collection("OpenVPN")]
    public class MaintenanceServiceTests
    {
        /// <summary>
        /// Callbacks may arrive on service threads several at a time and not through any
        /// synchronization context, so the status list is locked while the test thread polls it.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        public class Callback : IMaintenanceServiceCallback
        {
            public readonly List<VPNStatus> Statuses = new List<VPNStatus>();
            public string ByteCount;
            public VPNServer DefaultServer;

            public void OnVPNStatusChangedEvent(VPNStatus status) { lock (Statuses) Statuses.Add(status); }
            public void OnByteCountReceivedEvent(string byteCount) { ByteCount = byteCount; }
            public void OnDefaultVPNChanged(VPNServer server) { DefaultServer = server; }

            public bool Saw(VPNStatus status) { lock (Statuses) return Statuses.Contains(status); }
        }

        /// <summary>
        /// Binding port 0 lets the OS pick an unused port; the listener is stopped at once so the
        /// caller can bind that port itself.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void OpenVPNConnect_RelaysStatusesByteCountAndDefaultServerToTheCallback()
        {
            var binding = new NetTcpBinding(SecurityMode.None);
            var address = "net.tcp://127.0.0.1:" + FreePort() + "/evdalix/maintenance";
            var host = new ServiceHost(new MaintenanceService());
            host.AddServiceEndpoint(typeof(IMaintenanceService), binding, address);
            host.Open();
            var callback = new Callback();
            var service = DuplexChannelFactory<IMaintenanceService>.CreateChannel(new InstanceContext(callback), binding, new EndpointAddress(address));
            try
            {
                service.Start();
                // With TCP not forced, the connect is expected to pick the first, UDP entry of
                // Servers(), which is why port 1194 is checked below.
                service.OpenVPNForceTCP(false);
                service.OpenVPNConnect(OpenVPNManagerTests.Servers(), "token", "token", false);

                Assert.True(OpenVPNManagerTests.WaitFor(() => callback.Saw(VPNStatus.Connected)));
                // The statuses reach the client in the order the tunnel went through them.
                lock (callback.Statuses) Assert.InRange(callback.Statuses.LastIndexOf(VPNStatus.Connecting), 0, callback.Statuses.IndexOf(VPNStatus.Connected) - 1);
                // Default-server and byte-count callbacks can land after Connected, so they get
                // their own wait.
                Assert.True(OpenVPNManagerTests.WaitFor(() => callback.DefaultServer != null && callback.ByteCount != null));
                Assert.Equal("1194", callback.DefaultServer.Port);
                Assert.StartsWith(">BYTECOUNT:", callback.ByteCount);
                var state = service.GetOpenVPNState();
                Assert.Equal(VPNStatus.Connected, state.CurrentStatus);
                Assert.Equal("1194", state.SelectedServer.Port);
                Assert.False(state.IsForceTcp);

                service.OpenVPNDisconnect();
                Assert.True(OpenVPNManagerTests.WaitFor(() => callback.Saw(VPNStatus.None)));
                Assert.Equal(VPNStatus.None, service.GetOpenVPNState().CurrentStatus);
            }
            finally
            {
                ((ICommunicationObject)service).Abort();
                // Aborting rather than closing tears both ends down at once, even when an
                // assertion failed mid-call.
                host.Abort();
            }
        }

        /// <summary>
        /// Starts a DNS server whose two A records both point back to its own address, so any
        /// answer names the resolver that gave it. Waiting up to five seconds for Listening keeps
        /// lookups from racing the bind.
        /// </summary>
        private static DnsServer Resolver(IPAddress address, int port)
        {
            var records = new MasterFile();
            records.AddIPAddressResourceRecord("www.inc.test", address.ToString());
            records.AddIPAddressResourceRecord("www.other.test", address.ToString());
            var server = new DnsServer(records);
            var listening = new System.Threading.ManualResetEventSlim();
            server.Listening += (s, e) => listening.Set();
            server.Listen(new IPEndPoint(address, port));
            Assert.True(listening.Wait(5000));
            return server;
        }

        [Theory]
        [InlineData(DnsMode.Inclusion, "127.0.0.2", "127.0.0.3")]
        [InlineData(DnsMode.Exclusion, "127.0.0.3", "127.0.0.2")]
        [InlineData(DnsMode.Normal, "127.0.0.2", "127.0.0.2")]
        public async Task DnsProxy_SendsEachDomainToTheResolverTheModeSays(DnsMode mode, string included, string other)
        {
            int port = FreePort();
            var proxy = new IPEndPoint(IPAddress.Loopback, FreePort());
            // Both fake resolvers share one port and differ only by loopback address, so a single
            // DnsResolverPort reaches either.
            var service = new MaintenanceService { DnsProxyEndPoint = proxy, DnsResolver = IPAddress.Parse("127.0.0.3"), DnsResolverPort = port };
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "inc.test", "" });
            using (Resolver(IPAddress.Parse("127.0.0.2"), port))
            using (Resolver(IPAddress.Parse("127.0.0.3"), port))
            {
                Assert.True(service.StartDnsProxy("127.0.0.2", "tap-tb-0901", file, mode, DnsLog.Verbose));
                try
                {
                    var client = new DnsClient(proxy);
                    Assert.Equal(included, (await client.Lookup("www.inc.test")).Single().ToString());
                    Assert.Equal(other, (await client.Lookup("www.other.test")).Single().ToString());
                }
                finally
                {
                    service.StopDnsProxy();
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void StartDnsProxy_FailsWithoutDomainFileOrOnABusyPort()
        {
            // Mono shares UDP ports unless the first socket asks for the port alone.
            var busy = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true };
            // Binding port 0 gives the socket a free port it keeps, so the proxy endpoint stays
            // taken for the whole using block.
            busy.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            var service = new MaintenanceService { DnsProxyEndPoint = (IPEndPoint)busy.LocalEndPoint, DnsResolver = IPAddress.Parse("127.0.0.3") };
            using (busy)
            {
                // Both calls must return false rather than throw: this one names a domain file the
                // test never creates, the next gives an empty path in Normal mode, and busy holds
                // the endpoint throughout.
                Assert.False(service.StartDnsProxy("127.0.0.2", "tap-tb-0901", Path.Combine(Path.GetTempPath(), "nodomains.txt"), DnsMode.Inclusion, DnsLog.Error));
                Assert.False(service.StartDnsProxy("127.0.0.2", "tap-tb-0901", "", DnsMode.Normal, DnsLog.Error));
            }
        }

        [Fact]
        public void VigilantProxy_RefusesRequestsAndStopRestoresTheUsersProxy()
        {
            const string sid = "S-1-5-21-0-0-0-1001";
            var service = new MaintenanceService();
            // Seeds an enabled user proxy so the test can see it replaced and then put back.
            InternetSettings.SetProxyConfig(sid, 1, "proxy.example:8080");
            try
            {
                Assert.True(service.StartProxy(sid, "en"));
                var config = InternetSettings.GetProxyConfig(sid);
                Assert.True(config.IsEnabled);
                Assert.StartsWith("127.0.0.1:", config.ProxyServer);

                var request = (HttpWebRequest)WebRequest.Create("http://www.example.test/");
                request.Proxy = new WebProxy("http://" + config.ProxyServer);
                // GetResponse throws on the refusal; the WebException carries the proxy's reply,
                // whose status must be 403.
                var ex = Assert.Throws<WebException>(() => request.GetResponse());
                Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)ex.Response).StatusCode);

                Assert.True(service.StopProxy());
                config = InternetSettings.GetProxyConfig(sid);
                Assert.True(config.IsEnabled);
                Assert.Equal("proxy.example:8080", config.ProxyServer);
            }
            finally
            {
                // Runs even after a successful stop so a failed assertion never leaves the proxy
                // running; DeleteSubKeyTree with false ignores a missing key.
                service.StopProxy();
                Registry.Users.DeleteSubKeyTree(sid, false);
            }
        }
    }
}
