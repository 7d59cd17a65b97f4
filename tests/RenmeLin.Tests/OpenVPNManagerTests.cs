/*
 * Drives the process-wide OpenVPNManager directly and records the statuses, default server and
 * byte-count events it raises. xUnit builds a new class instance per test, so the constructor
 * subscribes and turns forced TCP off. Dispose unsubscribes and disconnects whatever is still up,
 * leaving the singleton idle for the next test. Servers and WaitFor are also used by the
 * maintenance service tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RenmeLin.Models;
using RenmeLin.VPN;
using Xunit;

namespace RenmeLin.Tests
{
    /// <summary>
    /// OpenVPNManager is one instance a process: every test that drives it runs in this collection.
    /// </summary>
    [CollectionDefinition("OpenVPN", DisableParallelization = true)]
    public class OpenVPNCollection { }

    [Collection("OpenVPN")]
    public class OpenVPNManagerTests : IDisposable
    {
        private readonly OpenVPNManager _manager = OpenVPNManager.GetInstance();
        private readonly List<VPNStatus> _statuses = new List<VPNStatus>();
        private VPNServer _defaultServer;
        private int _byteCounts;

        public OpenVPNManagerTests()
        {
            // The singleton keeps IsForceTcp from earlier tests, such as the forced-TCP case
            // below, so each test starts with it off.
            _manager.IsForceTcp = false;
            _manager.OnVPNStatusChangedEvent += OnStatus;
            _manager.OnDefaultVPNChanged += OnDefault;
            _manager.OnByteCountReceivedEvent += OnByteCount;
        }

        public void Dispose()
        {
            _manager.OnVPNStatusChangedEvent -= OnStatus;
            _manager.OnDefaultVPNChanged -= OnDefault;
            _manager.OnByteCountReceivedEvent -= OnByteCount;
            if (_manager.CurrentStatus != VPNStatus.None)
                _manager.Disconnect();
        }

        /// <summary>
        /// Events come in on the manager's threads, so statuses are locked and byte counts are
        /// incremented atomically.
        /// </summary>
        private void OnStatus(object sender, RenmeLin.VPN.Arguments.VPNEventArgs e) { lock (_statuses) _statuses.Add(e.State); }
        private void OnDefault(object sender, RenmeLin.VPN.Arguments.VPNServerEventArgs e) { _defaultServer = e.Server; }
        private void OnByteCount(object sender, EventArgs e) { Interlocked.Increment(ref _byteCounts); }

        /// <summary>
        /// Returns a fresh list with the UDP entry first and the TCP entry second. Tests compare
        /// entries by reference, so they keep the list they passed.
        /// </summary>
        public static List<VPNServer> Servers()
        {
            return new List<VPNServer>
            {
                new VPNServer { Host = "127.0.0.1", Port = "1194", IsUdp = true },
                new VPNServer { Host = "127.0.0.1", Port = "443", IsUdp = false }
            };
        }

        /// <summary>
        /// Polls every 100 ms until the condition holds or the timeout passes, then checks once
        /// more, so a condition that turned true right at the deadline still counts; a timeout
        /// yields false.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(100);
            return condition();
        }

        private bool Saw(VPNStatus status)
        {
            lock (_statuses) return _statuses.Contains(status);
        }

        [Fact]
        public void Connect_ReachesConnectedWithByteCountsThenDisconnects()
        {
            var servers = Servers();
            _manager.Connect(servers, "token", "token", false, false, null);

            Assert.True(WaitFor(() => _manager.CurrentStatus == VPNStatus.Connected));
            Assert.True(Saw(VPNStatus.Connecting));
            Assert.True(WaitFor(() => _defaultServer != null));
            // The announced default is the very object from the list, the first one since TCP is
            // not forced.
            Assert.Same(servers[0], _defaultServer);
            Assert.True(WaitFor(() => _byteCounts > 0));
            Assert.StartsWith(">BYTECOUNT:", _manager.GetBytecountString());

            // A restart of the tunnel is reported as Reconnecting, not as a new Connecting.
            _manager.AddToSend("signal SIGHUP");
            Assert.True(WaitFor(() => Saw(VPNStatus.Reconnecting)));

            _manager.Disconnect();
            Assert.True(WaitFor(() => Saw(VPNStatus.None)));
            Assert.True(Saw(VPNStatus.Disconnecting));
            Assert.Equal(VPNStatus.None, _manager.CurrentStatus);
        }

        private void ConnectAndWait(List<VPNServer> servers)
        {
            // Clearing first makes Saw see only this connection's statuses.
            lock (_statuses) _statuses.Clear();
            _manager.Connect(servers, "token", "token", false, false, null);
            Assert.True(WaitFor(() => _manager.CurrentStatus == VPNStatus.Connected));
        }

        [Fact]
        public void ServerSelection_SameListMovesOnAndForcedTcpTakesTcp()
        {
            var servers = Servers();
            ConnectAndWait(servers);
            Assert.Same(servers[0], _manager.SelectedServer);
            _manager.Disconnect();

            ConnectAndWait(servers);
            // Connecting again with the same list moves on to its next entry, here index 1.
            Assert.Same(servers[1], _manager.SelectedServer);
            _manager.Disconnect();

            _manager.IsForceTcp = true;
            // With TCP forced, a fresh list still yields the TCP entry. IsForceTcp stays true for
            // the rest of this test, and the constructor resets it for the next.
            ConnectAndWait(Servers());
            Assert.False(_manager.SelectedServer.IsUdp);
            _manager.Disconnect();

            // Forced TCP with no TCP server in the list: an error, not a crash.
            lock (_statuses) _statuses.Clear();
            _manager.Connect(Servers().Where(s => s.IsUdp).ToList(), "token", "token", false, false, null);
            Assert.True(WaitFor(() => Saw(VPNStatus.Error)));
        }

        [Fact]
        public void Connect_InUITestModeConnectsAtOnceAndAnnouncesTheServer()
        {
            Common.Utils.UITestMode = Common.UITestMode.OAuth;
            try
            {
                var servers = Servers();
                _manager.Connect(servers, "token", "token", false, false, null);
                // Asserted without waiting: in this mode Connect sets Connected before returning,
                // and only the default-server event comes later.
                Assert.Equal(VPNStatus.Connected, _manager.CurrentStatus);
                Assert.True(WaitFor(() => _defaultServer != null, 5));
                Assert.Same(servers[0], _defaultServer);
            }
            finally
            {
                // UITestMode is static, so it is cleared even on failure to keep other tests on
                // the real connect path.
                Common.Utils.UITestMode = null;
            }
        }

        [Fact]
        public void Connect_WithRefusedPasswordReportsAuthFailure()
        {
            // An empty password must end in AuthFailure, with Connected never reported.
            _manager.Connect(Servers(), "token", "", false, false, null);

            Assert.True(WaitFor(() => Saw(VPNStatus.AuthFailure)));
            Assert.False(Saw(VPNStatus.Connected));
        }
    }
}
