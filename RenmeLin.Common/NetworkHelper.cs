/*
 * Probes whether web hosts and VPN servers can be reached, and changes network settings by running
 * netsh, route, reg and ipconfig through RunCommand. RunCommand hides the window and returns
 * standard output, or null when the command can't run. CurrentConfiguration caches the adapter
 * that holds the IPv4 default gateway, and the cache is cleared whenever Windows reports an
 * address change, so the next read rebuilds it. DNS changes act on adapters chosen by name prefix,
 * while restore and reset act on the Ethernet and Wi-Fi adapters that are up. Most failures are
 * logged or turned into false, null or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using RenmeLin.Models;

namespace RenmeLin.Common
{
    /// <summary>
    /// Network probes, and the adapter settings changed the Windows way (netsh, route).
    /// </summary>
    public static class NetworkHelper
    {
        /// <summary>
        /// Null means not yet read or out of date; both the handler set up in the static
        /// constructor and the setter can reset it.
        /// </summary>
        private static NetworkConfiguration _currentConfiguration;

        static NetworkHelper()
        {
            // A new network is a new snapshot.
            NetworkChange.NetworkAddressChanged += (s, e) => _currentConfiguration = null;
        }

        /// <summary>
        /// Snapshot of the interface that holds the default gateway, read when first asked for.
        /// </summary>
        public static NetworkConfiguration CurrentConfiguration
        {
            get
            {
                if (_currentConfiguration == null)
                {
                    // A null result (no suitable adapter, or an error) isn't kept as a value, so
                    // each later read tries again.
                    _currentConfiguration = ReadCurrentConfiguration();
                }
                return _currentConfiguration;
            }
            set
            {
                // Callers can store their own snapshot here, or null to force a fresh read.
                _currentConfiguration = value;
            }
        }

        public static bool TestWebNavigation(string url, int timeoutMs)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                // The same limit, in milliseconds, covers both getting the response and reading
                // its stream.
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // Any successful response counts; its body isn't read.
                    return true;
                }
            }
            catch (WebException ex)
            {
                // Any HTTP answer, even an error status, means the host was reached.
                return ex.Response != null;
            }
            catch (Exception)
            {
                // Other failures, such as a malformed URL, count as the host not being reached.
                return false;
            }
        }

        public static bool TestConnectivity(VPNServer server)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // Waits at most 3 seconds for the TCP handshake, and a timeout gives false. A
                    // refused connection or a non-numeric Port raises an exception, which is
                    // caught below.
                    return client.ConnectAsync(server.Host, int.Parse(server.Port)).Wait(3000) && client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the DNS servers (comma separated) of every adapter whose name starts with the prefix.
        /// </summary>
        public static void ChangeDNSServer(string adapterNameStart, string dns)
        {
            string[] servers = dns.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(a => a.Name.StartsWith(adapterNameStart)))
            {
                // register=none keeps the adapter's addresses out of DNS registration, and
                // validate=no skips netsh's check of the server.
                RunCommand("netsh", string.Format("interface ip set dns name=\"{0}\" source=static addr={1} register=none validate=no", adapter.Name, servers[0].Trim()));
                for (int i = 1; i < servers.Length; i++)
                {
                    // netsh counts DNS indexes from 1, so the second server gets index 2.
                    RunCommand("netsh", string.Format("interface ip add dns name=\"{0}\" addr={1} index={2} validate=no", adapter.Name, servers[i].Trim(), i + 1));
                }
            }
        }

        /// <summary>
        /// Gives every physical adapter its DNS from DHCP again.
        /// </summary>
        public static void RestoreDNS()
        {
            foreach (var adapter in GetPhysicalAdapters())
            {
                // source=dhcp replaces any static list that ChangeDNSServer set on these adapters;
                // the flush that follows drops answers cached from the old servers.
                RunCommand("netsh", string.Format("interface ip set dns name=\"{0}\" source=dhcp", adapter.Name));
            }
            RunCommand("ipconfig", "/flushdns");
        }

        /// <summary>
        /// Turns off the parallel queries Windows sends on every adapter (smart multi-homed name
        /// resolution), so DNS stays on the tunnel.
        /// </summary>
        public static void FixDNSLeak()
        {
            // With /f, reg writes the policy value without prompting, even when the value already
            // exists.
            RunCommand("reg", "add \"HKLM\\Software\\Policies\\Microsoft\\Windows NT\\DNSClient\" /v DisableSmartNameResolution /t REG_DWORD /d 1 /f");
            RunCommand("ipconfig", "/flushdns");
        }

        /// <summary>
        /// IPv6 can be set when the node exists and IPv6 is enabled on it.
        /// </summary>
        public static bool CanSetIpv6(string nodeName)
        {
            try
            {
                var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(a => a.Name == nodeName);
                // Only an exact name match counts, and any error while reading the adapters gives
                // false.
                return adapter != null && adapter.Supports(NetworkInterfaceComponent.IPv6);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Disables and enables the physical adapters again.
        /// </summary>
        public static void ResetNetworkInterface()
        {
            foreach (var adapter in GetPhysicalAdapters())
            {
                // RunCommand waits for netsh to exit, so each adapter is disabled before it is
                // enabled, and the adapters are cycled one after another.
                RunCommand("netsh", string.Format("interface set interface name=\"{0}\" admin=disabled", adapter.Name));
                RunCommand("netsh", string.Format("interface set interface name=\"{0}\" admin=enabled", adapter.Name));
            }
        }

        /// <summary>
        /// The persistent IPv4 routes from "route print".
        /// </summary>
        public static IEnumerable<Route> GetPersistentRoutes()
        {
            var routes = new List<Route>();
            // Only the IPv4 table is read; null output (route couldn't run) gives an empty list.
            string output = RunCommand("route", "print -4");
            if (output == null)
            {
                return routes;
            }
            bool persistent = false;
            foreach (string line in output.Split('\n').Select(l => l.Trim()))
            {
                // Rows are read only after the "Persistent Routes" heading.
                if (line.StartsWith("Persistent Routes"))
                {
                    persistent = true;
                    continue;
                }
                if (persistent)
                {
                    if (line.StartsWith("==="))
                    {
                        // A "===" line before any route is skipped as the rule under the heading;
                        // the first such line after a route ends the section.
                        if (routes.Count > 0)
                        {
                            break;
                        }
                        continue;
                    }
                    string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    IPAddress ip;
                    if (parts.Length == 4 && IPAddress.TryParse(parts[0], out ip))
                    {
                        routes.Add(new Route { Ip = parts[0], Mask = parts[1], Gateway = parts[2], Metric = parts[3] });
                    }
                }
            }
            return routes;
        }

        private static IEnumerable<NetworkInterface> GetPhysicalAdapters()
        {
            // Keeps Ethernet and Wi-Fi adapters that are up and whose description doesn't start
            // with "TAP"; adapters that are down are left alone.
            return NetworkInterface.GetAllNetworkInterfaces().Where(a => a.OperationalStatus == OperationalStatus.Up
                && (a.NetworkInterfaceType == NetworkInterfaceType.Ethernet || a.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                && !a.Description.StartsWith("TAP"));
        }

        private static NetworkConfiguration ReadCurrentConfiguration()
        {
            try
            {
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(a => a.OperationalStatus == OperationalStatus.Up))
                {
                    var properties = adapter.GetIPProperties();
                    var gateway = properties.GatewayAddresses.Select(g => g.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
                    var address = properties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (gateway == null || address == null)
                    {
                        continue;
                    }
                    var ipv4 = properties.GetIPv4Properties();
                    var dhcp = properties.DhcpServerAddresses.FirstOrDefault();
                    // The index is 0 when the adapter has no IPv4 properties; the mask, MAC and
                    // DHCP server may each be null.
                    return new NetworkConfiguration(ipv4 == null ? 0 : ipv4.Index, address.Address.ToString(),
                        address.IPv4Mask == null ? null : address.IPv4Mask.ToString(), gateway.ToString(), GetMAC(gateway),
                        ipv4 != null && ipv4.IsDhcpEnabled, dhcp == null ? null : dhcp.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return null;
        }

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(int destIp, int srcIp, byte[] macAddr, ref int physicalAddrLen);

        private static string GetMAC(IPAddress address)
        {
            try
            {
                byte[] mac = new byte[6];
                int length = mac.Length;
                // The four address bytes are read as an int in their stored order. A source of 0
                // lets Windows pick the interface, a return of 0 means success, and length is set
                // to the number of bytes filled.
                if (SendARP(BitConverter.ToInt32(address.GetAddressBytes(), 0), 0, mac, ref length) == 0)
                {
                    // The MAC is formatted as dash-separated hex pairs, e.g. "00-1A-2B-3C-4D-5E".
                    return BitConverter.ToString(mac, 0, length);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("ARP: " + ex.Message, Logger.LogType.Network);
            }
            return null;
        }

        /// <summary>
        /// Runs a system command and gives its output, or null when it cannot run.
        /// </summary>
        private static string RunCommand(string fileName, string arguments)
        {
            try
            {
                var info = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(info))
                {
                    // Output is read to the end before waiting, so a full pipe can't stall the
                    // child while the parent waits for it to exit. The exit code isn't read, and
                    // standard error isn't redirected.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output;
                }
            }
            catch (Exception ex)
            {
                // The full command line goes into the log, and the null that follows tells callers
                // the command didn't run.
                Logger.Log(fileName + " " + arguments + ": " + ex.Message, Logger.LogType.Network);
                return null;
            }
        }
    }
}
