/*
 * Gives the client one static entry point to a Windows maintenance service, reached over a duplex
 * WCF named pipe whose pushed events go to MaintenanceServiceCallback. Every read of
 * MaintenanceService first checks that the Windows service is running, launching the maintenance
 * executable elevated when it is not, then builds and starts a channel if none is cached. Public
 * operations return true at once in UI test mode; otherwise they log and call through. The proxy,
 * DNS proxy and TAP methods retry exceptions through the shared _retry counter, restarting the
 * service before the last attempt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Security.Principal;

using RenmeLin.Client.ViewModel;
using RenmeLin.Common;
using RenmeLin.Maintenance;
using RenmeLin.Models;
using RenmeLin.VPN;

namespace RenmeLin.Client.Lib
{
    public class MaintenanceHelper
    {
        /// <summary>
        /// Cached channel. It is null until the first read, and it is cleared again after the
        /// channel closes or the service is started, restarted, installed or uninstalled. Any null
        /// here makes the next MaintenanceService read build a fresh channel.
        /// </summary>
        static IMaintenanceService _maintenanceService;
        public static IMaintenanceService MaintenanceService
        {
            get
            {
                // Runs on every read, not only when the channel is missing. If the service was
                // found stopped, this also clears the cached channel, so the check below rebuilds
                // it.
                StartMaintenanceService();

                if (_maintenanceService == null)
                {
                    IMaintenanceServiceCallback callback = new MaintenanceServiceCallback();
                    InstanceContext ic = new InstanceContext(callback);
                    // The callback instance wrapped in the InstanceContext receives the events the
                    // service pushes back over this channel.
                    _maintenanceService = DuplexChannelFactory<IMaintenanceService>.CreateChannel(ic, MaintenanceSettings.BINDING, new EndpointAddress("net.pipe://localhost/evdalix/maintenance"));

                    ((ICommunicationObject)_maintenanceService).Closed += MaintenanceHelper_Closed;
                    ((ICommunicationObject)_maintenanceService).Faulted += MaintenanceHelper_Faulted;

                    // Start reads MaintenanceService again. The field is already set at this
                    // point, so that nested read returns this channel instead of creating another.
                    Start();
                }

                return _maintenanceService;
            }
        }

        #region ICommunicationObject

        /// <summary>
        /// Clearing the field before Start makes Start's read of MaintenanceService build a new
        /// channel. ForceDisconnect first kills the local OpenVPN process and runs the connection
        /// toggle.
        /// </summary>
        private static void MaintenanceHelper_Closed(object sender, EventArgs e)
        {
            Logger.Log("Maintenance channel closed", Logger.LogType.Variable);

            ((ICommunicationObject)sender).Closed -= MaintenanceHelper_Closed;
            _maintenanceService = null;

            ForceDisconnect();
            Start();
        }

        /// <summary>
        /// Aborting moves the faulted channel to Closed, which raises Closed and so runs the
        /// handler above that reconnects. Any exception here is only logged.
        /// </summary>
        private static void MaintenanceHelper_Faulted(object sender, EventArgs e)
        {
            try
            {
                Logger.Log("Maintenance channel faulted", Logger.LogType.Variable);
                // The sender, not the cached field, which a restart may have replaced or cleared.
                ((ICommunicationObject)sender).Faulted -= MaintenanceHelper_Faulted;
                ((ICommunicationObject)sender).Abort();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        #endregion

        static string _currentUserSID;
        /// <summary>
        /// SID of the Windows account running the client, read once and then cached. A blank cached
        /// value also counts as not yet read.
        /// </summary>
        public static string CurrentUserSID
        {
            get 
            {
                if (string.IsNullOrWhiteSpace(_currentUserSID))
                {
                    _currentUserSID = WindowsIdentity.GetCurrent().User.ToString();
                }
                return _currentUserSID; 
            }
        }
        
        /// <summary>
        /// Goes through the property, so the Windows service is checked and a channel created if
        /// needed before the service's own Start call.
        /// </summary>
        private static void Start()
        {
            MaintenanceService.Start();
        }

        #region DnsProxy

        /// <summary>
        /// Retry step shared by every retrying method. It is 0 when no retry is pending, 1 while
        /// the first retry runs, and 2 while the retry after a service restart runs. Successes in
        /// the proxy methods reset it to 0, and so does giving up.
        /// </summary>
        static int _retry = 0;

        /// <summary>
        /// Returns false without retrying when the service answers false. Only an exception leads
        /// to RetryStartDnsProxy.
        /// </summary>
        public static bool StartDnsProxy(string serverIP, DnsMode mode, DnsLog dnsLog)
        {
            if (Utils.UITestMode != null) { return true; }

            try
            {
                // Any running DNS proxy is stopped first, so a start always replaces it. The stop's
                // success resets the shared counter, so this start's count is put back after it.
                int retry = _retry;
                StopDnsProxy();
                _retry = retry;
                Logger.Log(string.Format("Start DNS PROXY: Server: {0} - Mode: {1}", serverIP, mode.ToString()), Logger.LogType.Variable);
                var fileToUse = GetDNSDomainFile(mode);

                if (MaintenanceService.StartDnsProxy(serverIP, "tap-tb-0901", fileToUse, mode, dnsLog))
                {
                    // Each successful proxy start or stop refreshes InternetSettings and clears
                    // the retry counter before returning true.
                    InternetSettings.Refresh();
                    _retry = 0;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                // A retry repeats the whole start, including the stop it begins with.
                return RetryStartDnsProxy(serverIP, mode, dnsLog);
            }
            
            return false;
        }

        public static bool StopDnsProxy()
        {
            if (Utils.UITestMode != null) { return true; }
            
            try
            {
                Logger.Log(string.Format("Stop DNS PROXY"), Logger.LogType.Variable);

                if (MaintenanceService.StopDnsProxy())
                {
                    InternetSettings.Refresh();
                    _retry = 0;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                // Passing the method itself lets Retry call it again under the shared counter. A
                // retry that throws again comes back through this catch and moves the counter on.
                return Retry(StopDnsProxy);
            }

            return false;
        }

        #endregion

        #region Vigilant Proxy

        public static bool StartProxy()
        {
            if (Utils.UITestMode != null) { return true; }

            try
            {
                Logger.Log(string.Format("Start Vigilant Proxy "), Logger.LogType.Variable);

                // The service gets the user's SID and the two-letter UI language, e.g. "en" for an
                // English UI culture.
                if (MaintenanceService.StartProxy(CurrentUserSID, Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName))
                {
                    InternetSettings.Refresh();
                    _retry = 0;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return Retry(StartProxy);
            }
            
            return false;
        }

        public static bool StopProxy()
        {
            if (Utils.UITestMode != null) { return true; }

            try
            {
                Logger.Log(string.Format("Stop Vigilant Proxy "), Logger.LogType.Variable);

                if (MaintenanceService.StopProxy())
                {
                    InternetSettings.Refresh();
                    _retry = 0;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return Retry(StopProxy);
            }
            
            return false;
        }
        #endregion

        #region TapDevices
        /// <summary>
        /// Reports false both when no device exists and when the call throws. Unlike the TAP
        /// methods below, it doesn't retry.
        /// </summary>
        public static bool DeviceExists()
        {
            if (Utils.UITestMode != null) { return true; }

            try
            {
                return MaintenanceService.DeviceExists();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// The log line comes before the test-mode check, so the call is logged even in UI test
        /// mode.
        /// </summary>
        public static bool AddTapDevices()
        {
            Logger.Log("AddTapDevices...", Logger.LogType.Variable);
            
            if (Utils.UITestMode != null) { return true; }

            try
            {
                return MaintenanceService.AddTapDevices();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return Retry(AddTapDevices);
            }
        }

        public static bool StartAdapter()
        {
            Logger.Log("StartAdapter...", Logger.LogType.Variable);

            if (Utils.UITestMode != null) { return true; }

            try
            {
                return MaintenanceService.StartAdapter();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return Retry(StartAdapter);
            }
        }
        #endregion

        #region OpenVPN
        /// <summary>
        /// The OpenVPN calls log and swallow exceptions with no retry, so callers get no sign that
        /// a call failed.
        /// </summary>
        public static void OpenVPNForceTCP(bool force)
        {
            Logger.Log("OpenVPNForceTCP...", Logger.LogType.Variable);

            try
            {
                MaintenanceService.OpenVPNForceTCP(force);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public static void ChangeDNSServer(string dns)
        {
            Logger.Log("ChangeDNSServer...", Logger.LogType.Variable);

            try
            {
                MaintenanceService.ChangeDNSServer(dns);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public static void OpenVPNConnect(List<VPNServer> servers, string pin, string pass, bool intellibear)
        {
            Logger.Log("OpenVPNConnect...", Logger.LogType.Variable);

            try
            {
                MaintenanceService.OpenVPNConnect(servers, pin, pass, intellibear);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public static void OpenVPNDisconnect()
        {
            Logger.Log("OpenVPNDisconnect...", Logger.LogType.Variable);

            try
            {
                MaintenanceService.OpenVPNDisconnect();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Returns null when the service has no state or the call throws. The log lines below only
        /// run for a non-null state.
        /// </summary>
        public static VPNState GetOpenVPNState()
        {
            Logger.Log("GetOpenVPNState...", Logger.LogType.Variable);

            VPNState state = null;

            try
            {
                state = MaintenanceService.GetOpenVPNState();
                
                if (state != null)
                {
                    Logger.Log(string.Format("Status: {0}", state.CurrentStatus.ToString()), Logger.LogType.Variable);
                    if (state.SelectedServer != null)
                        Logger.Log(string.Format("Server: {0} - {1}", state.SelectedServer.Host, state.SelectedServer.CountryCode), Logger.LogType.Variable);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return state;
        }
        #endregion

        /// <summary>
        /// Runs on a background worker and returns at once. Only a proxy server containing "127."
        /// is reset, through SetProxyConfig with 0 and an empty server. Any other proxy is left as
        /// it is, and failures such as a missing key or value are only logged.
        /// </summary>
        public static void RestoreDefaultProxy()
        {
            BackgroundHelper.DoWork((s, args) =>
            {
                try
                {
                    string userSID = WindowsIdentity.GetCurrent().User.ToString();
                    // Opens the user's Internet Settings under HKEY_USERS for writing. The SID is
                    // read afresh here rather than taken from CurrentUserSID.
                    using (var userRegistryKey = Microsoft.Win32.Registry.Users.OpenSubKey(userSID + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true))
                    {
                        var proxyServer = (string)userRegistryKey.GetValue("ProxyServer");
                        var proxyEnable = (int)userRegistryKey.GetValue("ProxyEnable");

                        if (proxyServer != null && proxyServer.Contains("127."))
                        {
                            RenmeLin.Common.InternetSettings.SetProxyConfig(userSID, 0, "");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            });
        }

        /// <summary>
        /// Same steps as Retry, with the DNS proxy arguments carried along. From a zero counter:
        /// the first exception sets it to 1 and retries; the second sets 2, restarts the service
        /// and retries; the third logs, resets to 0 and returns false.
        /// </summary>
        static bool RetryStartDnsProxy(string serverIP, DnsMode mode, DnsLog dnsLog)
        {
            switch (_retry)
            {
                case 0:
                    _retry++;
                    return StartDnsProxy(serverIP, mode, dnsLog);
                case 1:
                    _retry++;
                    RestartMaintenanceService();
                    return StartDnsProxy(serverIP, mode, dnsLog);
                default:
                    Logger.Log("Unable to restart EvdaLixMaintenance", Logger.LogType.Error);
                    _retry = 0;
                    return false;
            }
        }

        /// <summary>
        /// Each call advances the shared counter, so an action that throws again re-enters at the
        /// next step. Starting from 0, a call that keeps failing makes three attempts, the last
        /// after a service restart.
        /// </summary>
        static bool Retry(Func<bool> action)
        {
            switch (_retry)
            {
                case 0:
                    _retry++;
                    return action();
                case 1:
                    _retry++;
                    RestartMaintenanceService();
                    return action();
                default:
                    Logger.Log("Unable to restart EvdaLixMaintenance", Logger.LogType.Error);
                    _retry = 0;
                    return false;
            }
        }

        /// <summary>
        /// Runs RenmeLin.Maintenance.exe from the client's own folder with the runas verb, which
        /// asks Windows for elevation. The runas verb only applies when UseShellExecute is on, and
        /// shell execute in turn needs output redirection off. The call blocks until the installer
        /// exits.
        /// </summary>
        public static void Install()
        {
            var root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            Process process = new Process();
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            process.StartInfo.FileName = root + "\\RenmeLin.Maintenance.exe";
            process.StartInfo.Verb = "runas";
            process.StartInfo.Arguments = "-install";
            process.Start();

            process.WaitForExit();
            process.Dispose();
            // Drops the cached channel so the next MaintenanceService read connects to the newly
            // installed service.
            _maintenanceService = null;

            Logger.Log("Maintenance Service installed", Logger.LogType.Constant);
        }

        /// <summary>
        /// Same elevated, blocking launch as Install, but with -uninstall.
        /// </summary>
        public static void Uninstall()
        {
            var root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            Process process = new Process();
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            process.StartInfo.FileName = root + "\\RenmeLin.Maintenance.exe";
            process.StartInfo.Verb = "runas";
            process.StartInfo.Arguments = "-uninstall";
            process.Start();

            process.WaitForExit();
            process.Dispose();
            _maintenanceService = null;

            Logger.Log("Maintenance Service desinstalled", Logger.LogType.Constant);
        }

        /// <summary>
        /// Used by the retry chain before its last attempt. It blocks until the elevated restart
        /// finishes, then clears the channel so the retried call reconnects.
        /// </summary>
        static void RestartMaintenanceService()
        {
            var root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            Process process = new Process();
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            process.StartInfo.FileName = root + "\\RenmeLin.Maintenance.exe";
            process.StartInfo.Verb = "runas";
            process.StartInfo.Arguments = "-restart";
            process.Start();

            process.WaitForExit();
            process.Dispose();
            _maintenanceService = null;

            Logger.Log("Maintenance Service restarted", Logger.LogType.Constant);
        }

        /// <summary>
        /// Launches the executable only when the service is absent or its status is anything but
        /// Running. A pending or paused service therefore also triggers a start.
        /// </summary>
        static void StartMaintenanceService()
        {
            var serviceC = GetMaintenanceService();
            if (serviceC == null || serviceC.Status != ServiceControllerStatus.Running)
            {
                if (serviceC != null)
                    Logger.Log("Maintenance Service: " + serviceC.Status, Logger.LogType.Variable);
                else
                    Logger.Log("Maintenance Service is null", Logger.LogType.Variable);


                var root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                Process process = new Process();
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.RedirectStandardOutput = false;
                process.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                process.StartInfo.FileName = root + "\\RenmeLin.Maintenance.exe";
                process.StartInfo.Verb = "runas";
                process.StartInfo.Arguments = "-start";
                process.Start();

                process.WaitForExit();
                process.Dispose();
                _maintenanceService = null;

                Logger.Log("Maintenance Service started", Logger.LogType.Constant);
            }
        }

        /// <summary>
        /// Searches all installed services for this exact name. A null result means the service
        /// isn't installed.
        /// </summary>
        static ServiceController GetMaintenanceService()
        {
            ServiceController[] services = ServiceController.GetServices();
            return services.FirstOrDefault(s => s.ServiceName == "EvdaLixMaintenance");
        }

        /// <summary>
        /// Domain file paths come from the preferences view model, so application resources must be
        /// loaded. Modes other than Inclusion and Exclusion get an empty path.
        /// </summary>
        static string GetDNSDomainFile(DnsMode mode)
        {
            // If the locator resource is missing, the access below throws, and StartDnsProxy
            // catches that as a failed attempt.
            var viewModel = Application.Current.Resources["Locator"] as ViewModelLocator;

            switch (mode)
            {
                case DnsMode.Inclusion:
                    return viewModel.PreferencesViewModel.DomainFileFullPath;

                case DnsMode.Exclusion:
                    return viewModel.PreferencesViewModel.DomainExFileFullPath;
            }

            return "";
        }

        /// <summary>
        /// Called when the maintenance channel closes. It kills the local OpenVPN process found by
        /// name and, while IsFlicked is set, runs the toggle command twice in a row, so both toggle
        /// transitions execute instead of just one.
        /// </summary>
        static void ForceDisconnect()
        {
            Utils.FindAndKillProcess(OpenVPNManager.GetProcessName());

            var viewModel = Application.Current.Resources["Locator"] as ViewModelLocator;
            if (viewModel.MainViewModel.IsFlicked)
            {
                viewModel.MainViewModel.ToggleConnCommand.Execute(null);
                viewModel.MainViewModel.ToggleConnCommand.Execute(null);
            }
        }

    }
}
