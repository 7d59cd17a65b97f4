/*
 * Runs the privileged side of the client as one WCF service object that allows concurrent calls.
 * Its fields are therefore shared by every client session. The constructor subscribes to the
 * OpenVPNManager singleton's events, and Notify forwards each one to the callback that the latest
 * Start stored. The other operations fall into four groups. VPN calls go to OpenVPNManager. TAP
 * adapter work runs tapinstall.exe and netsh. One DnsProxy is replaced on each StartDnsProxy.
 * StartProxy and StopProxy set, then restore, one user's proxy setting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceModel;
using RenmeLin.Common;
using RenmeLin.Models;
using RenmeLin.VPN;

namespace RenmeLin.Maintenance
{
    /// <summary>
    /// The privileged side of the client: one instance for the service, relaying OpenVPNManager's
    /// events to the callback of the last caller of Start.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class MaintenanceService : IMaintenanceService
    {
        /// <summary>
        /// This holds the callback of the most recent Start, and it stays null until the first
        /// Start, so earlier events are dropped.
        /// </summary>
        private IMaintenanceServiceCallback _callback;
        private DnsProxy _dnsProxy;
        private VigilantProxy _proxy;
        private string _proxyUserSid;
        /// <summary>
        /// The user's proxy setting is read by StartProxy before any change and is written back by
        /// StopProxy.
        /// </summary>
        private ProxyConfig _previousProxy;

        /// <summary>
        /// Where the DNS proxy listens, the resolver for the domains kept off the tunnel (null: the
        /// physical adapter's) and the port of both resolvers; tests point them at 127.0.0.x.
        /// </summary>
        public IPEndPoint DnsProxyEndPoint { get; set; } = new IPEndPoint(IPAddress.Loopback, 53);
        /// <summary>
        /// When this is null, StartDnsProxy picks the DNS server of an active adapter other than
        /// the tunnel adapter.
        /// </summary>
        public IPAddress DnsResolver { get; set; }
        /// <summary>
        /// This one port is used for both upstream resolvers, the VPN server's and the local one.
        /// </summary>
        public int DnsResolverPort { get; set; } = 53;

        public MaintenanceService()
        {
            var manager = OpenVPNManager.GetInstance();
            manager.OnVPNStatusChangedEvent += (s, e) => Notify(c => c.OnVPNStatusChangedEvent(e.State));
            // The event's own data is not used, and the client gets the manager's formatted
            // byte-count string.
            manager.OnByteCountReceivedEvent += (s, e) => Notify(c => c.OnByteCountReceivedEvent(manager.GetBytecountString()));
            manager.OnDefaultVPNChanged += (s, e) => Notify(c => c.OnDefaultVPNChanged(e.Server));
        }

        private void Notify(Action<IMaintenanceServiceCallback> call)
        {
            // Copying the field to a local variable keeps the null check and the call on the same
            // channel, even if Start replaces _callback in between.
            var callback = _callback;
            if (callback == null)
                return;
            try
            {
                // A dead or faulted channel throws here. The exception is logged so it does not
                // propagate into the event raised by OpenVPNManager.
                call(callback);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public void Start()
        {
            // OperationContext.Current is set only while a WCF operation runs, so this has to be
            // called through the service contract.
            _callback = OperationContext.Current.GetCallbackChannel<IMaintenanceServiceCallback>();
        }

        #region OpenVPN
        public void OpenVPNConnect(List<VPNServer> servers, string pin, string pass, bool intellibear)
        {
            OpenVPNManager.GetInstance().Connect(servers, pin, pass, intellibear, false, null);
        }

        public void OpenVPNDisconnect()
        {
            OpenVPNManager.GetInstance().Disconnect();
        }

        public void OpenVPNForceTCP(bool force)
        {
            OpenVPNManager.GetInstance().IsForceTcp = force;
        }

        public VPNState GetOpenVPNState()
        {
            var manager = OpenVPNManager.GetInstance();
            // The result is a snapshot of three values at the moment of the call.
            return new VPNState { CurrentStatus = manager.CurrentStatus, SelectedServer = manager.SelectedServer, IsForceTcp = manager.IsForceTcp };
        }
        #endregion

        #region TapDevices
        public bool DeviceExists()
        {
            // The adapter is taken to exist when TapManager reports a non-empty node name.
            return !string.IsNullOrEmpty(TapManager.GetNodeName());
        }

        /// <summary>
        /// Installs the TAP driver shipped beside openvpn.exe, then gives the new adapter the
        /// EvdaLix name.
        /// </summary>
        public bool AddTapDevices()
        {
            // Adapter Ids are recorded before the install so the new adapter can be found as the
            // one whose Id was not there.
            var before = NetworkInterface.GetAllNetworkInterfaces().Select(a => a.Id).ToList();
            var dir = Path.GetDirectoryName(OpenVPNManager.GetVPNPath());
            // The Vista-and-later driver file is used when IsAdapterV3 is true, and the XP one
            // otherwise. The driver folder is the working directory so the relative .inf name
            // resolves. A non-zero exit returns false.
            if (!Run(Path.Combine(dir, "tapinstall.exe"), string.Format("install {0} {1}", Utils.IsAdapterV3 ? "OemVista.inf" : "OemWin2k.inf", TapManager.ADAPTER_NAME_START), dir))
                return false;

            // Only the first new interface is taken. If none shows up yet, the rename is skipped.
            var added = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(a => !before.Contains(a.Id));
            // The rename runs only when the name lacks the prefix. Its result is ignored, because
            // the return value comes from DeviceExists.
            if (added != null && !added.Name.StartsWith(MaintenanceSettings.ADAPTER_NAME_START))
                Run("netsh", string.Format("interface set interface name=\"{0}\" newname=\"{1}\"", added.Name, MaintenanceSettings.ADAPTER_NAME_START), null);
            return DeviceExists();
        }

        public bool StartAdapter()
        {
            var name = TapManager.GetNodeName();
            // An empty node name gives false without running netsh.
            return name != string.Empty && Run("netsh", string.Format("interface set interface name=\"{0}\" admin=enabled", name), null);
        }

        public void ChangeDNSServer(string dns)
        {
            // The adapter is looked up by the fixed name prefix, not by the name found by
            // TapManager.
            NetworkHelper.ChangeDNSServer(MaintenanceSettings.ADAPTER_NAME_START, dns);
        }

        private static bool Run(string fileName, string arguments, string workingDirectory)
        {
            try
            {
                // A null working directory becomes "", which leaves the service's current
                // directory in effect.
                var info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = workingDirectory ?? "" };
                using (var process = Process.Start(info))
                {
                    // WaitForExit has no timeout, so a hanging tool blocks this call.
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                        return true;
                    // A non-zero exit and a launch exception are both logged with the command
                    // line, and both give false.
                    Logger.Log(string.Format("{0} {1}: exit code {2}", fileName, arguments, process.ExitCode), Logger.LogType.ADAPTER);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(string.Format("{0} {1}: {2}", fileName, arguments, ex.Message), Logger.LogType.ADAPTER);
            }
            return false;
        }
        #endregion

        #region DnsProxy
        public bool StartDnsProxy(string serverIP, string adapterName, string domainFile, DnsMode mode, DnsLog dnsLog)
        {
            // Any running proxy is stopped first, so calling with Off just turns the proxy off.
            StopDnsProxy();
            if (mode == DnsMode.Off)
                return true;

            try
            {
                // Normal mode tunnels every name, so no list is read. In the other modes a missing
                // or unreadable file throws, which the catch below turns into false.
                var domains = mode == DnsMode.Normal ? new string[0] : File.ReadAllLines(domainFile);
                // This picks the first IPv4 DNS server of an active interface whose name does not
                // start with adapterName. Loopback addresses are skipped because the proxy itself
                // listens on loopback port 53 by default, and forwarding there would loop.
                var resolver = DnsResolver ?? NetworkInterface.GetAllNetworkInterfaces()
                    .Where(a => a.OperationalStatus == OperationalStatus.Up && !a.Name.StartsWith(adapterName))
                    .SelectMany(a => a.GetIPProperties().DnsAddresses)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
                if (resolver == null)
                {
                    Logger.Log("DNS proxy: no resolver outside " + adapterName, Logger.LogType.Error);
                    return false;
                }

                // An invalid serverIP makes IPAddress.Parse throw, and that ends in false.
                var proxy = new DnsProxy(new IPEndPoint(IPAddress.Parse(serverIP), DnsResolverPort), new IPEndPoint(resolver, DnsResolverPort), mode, domains, dnsLog);
                // The proxy is kept only when it is listening. Otherwise it is disposed, so no
                // server is left half-started.
                if (!proxy.Start(DnsProxyEndPoint))
                {
                    proxy.Dispose();
                    return false;
                }
                _dnsProxy = proxy;
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return false;
            }
        }

        public bool StopDnsProxy()
        {
            // Stopping is repeatable and always returns true.
            if (_dnsProxy != null)
                _dnsProxy.Dispose();
            _dnsProxy = null;
            return true;
        }
        #endregion

        #region Vigilant Proxy
        public bool StartProxy(string userSid, string twoLetterLang)
        {
            // An active proxy returns true at once, so a second call does not overwrite the saved
            // original setting.
            if (_proxy != null)
                return true;

            try
            {
                _previousProxy = InternetSettings.GetProxyConfig(userSid);
                _proxy = new VigilantProxy();
                _proxyUserSid = userSid;
                // This points the user's proxy at the local VigilantProxy port on loopback.
                // StopProxy writes 1 or 0 from IsEnabled, so 1 here turns the proxy on.
                InternetSettings.SetProxyConfig(userSid, 1, "127.0.0.1:" + _proxy.Port);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, Logger.LogType.PROXY);
                // Cleanup after a failure: if the proxy object was created, StopProxy stops it and
                // writes back the saved setting. If reading the setting failed, _proxy is still
                // null and StopProxy does nothing.
                StopProxy();
                return false;
            }
        }

        /// <summary>
        /// Ends the proxy and gives the user back the proxy setting found by StartProxy.
        /// </summary>
        public bool StopProxy()
        {
            if (_proxy == null)
                return true;

            try
            {
                _proxy.Stop();
                _proxy = null;
                // The saved enabled flag goes back as 1 or 0, together with the saved server
                // string, for the same SID that StartProxy changed.
                InternetSettings.SetProxyConfig(_proxyUserSid, _previousProxy.IsEnabled ? 1 : 0, _previousProxy.ProxyServer);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, Logger.LogType.PROXY);
                return false;
            }
        }
        #endregion
    }
}
