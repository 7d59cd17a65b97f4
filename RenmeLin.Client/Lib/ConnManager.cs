/*
 * Watches for a missing VPN session in two ways. A static five-minute timer asks the server
 * whether the VPN is up and raises VPNDisconnected when neither the server nor the local VPN state
 * shows a session. A single NetworkMonitor listens for Wi-Fi connection notifications. When an
 * open network is joined, it polls a test page until the web answers and then switches the main
 * view model on. The work runs on thread-pool threads, and one shared cancellation source stops
 * older wait loops when a newer one starts.
 */
using NativeWifi;
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using RenmeLin.Models;
using RenmeLin.Client.ViewModel;
using RenmeLin.Common;
using RenmeLin.Maintenance;
using System.Threading.Tasks;
using RenmeLin.Api;

namespace RenmeLin.Client.Lib
{
    public delegate void VPNDisconnectedEventHandler();

    /// <summary>
    /// Whether the Wi-Fi monitor is still waiting for the web to answer after joining a network.
    /// </summary>
    public enum ConnectionState
    {
        Waiting,
        Connected
    }

    public static class VPNHelper
    {
        private static VPNDisconnectedEventHandler _vpnDisconnected;
        /// <summary>
        /// Add and remove change the handler list without a lock: each reads the field, builds the
        /// combined or reduced delegate, and stores it only if the field still holds what was read,
        /// retrying when another thread changed it in between.
        /// </summary>
        public static event VPNDisconnectedEventHandler VPNDisconnected
        {
            add
            {
                var handler = _vpnDisconnected;
                VPNDisconnectedEventHandler original;
                do
                {
                    original = handler;
                    VPNDisconnectedEventHandler updated = (VPNDisconnectedEventHandler)Delegate.Combine(original, value);
                    handler = System.Threading.Interlocked.CompareExchange<VPNDisconnectedEventHandler>(ref _vpnDisconnected, updated, original);
                }
                while ((object)handler != original);
            }
            remove
            {
                var handler = _vpnDisconnected;
                VPNDisconnectedEventHandler original;
                do
                {
                    original = handler;
                    VPNDisconnectedEventHandler updated = (VPNDisconnectedEventHandler)Delegate.Remove(original, value);
                    handler = System.Threading.Interlocked.CompareExchange<VPNDisconnectedEventHandler>(ref _vpnDisconnected, updated, original);
                }
                while ((object)handler != original);
            }
        }
        /// <summary>
        /// Fires only while the timer is enabled, so after StopVPNCheck a tick already in progress
        /// raises nothing.
        /// </summary>
        private static void OnVPNDisconnected()
        {
            if (_vpnDisconnected != null && _timer.Enabled)
            {
                _vpnDisconnected();
            }
        }



        private static System.Timers.Timer _timer;
        /// <summary>
        /// Builds a new repeating timer on each call; 5 * 60 * 1000 is 300000 ms, so the first
        /// check comes five minutes after starting, not at once.
        /// </summary>
        public static void StartVPNCheck()
        {
            try
            {
                Logger.Log("Start VPN Check", Logger.LogType.Verbose);
                _timer = new System.Timers.Timer();
                _timer.Interval = 5 * 60 * 1000;
                _timer.Elapsed += VPNCheckCallback;
                _timer.Start();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, Logger.LogType.Error);
            }
        }
        /// <summary>
        /// Expects StartVPNCheck to have run first; errors are logged rather than thrown, which
        /// also covers the call made from inside the timer callback.
        /// </summary>
        public static void StopVPNCheck()
        {
            try
            {
                if (_timer.Enabled)
                {
                    _timer.Stop();
                    Logger.Log("Stop VPN Check", Logger.LogType.Verbose);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread for every tick; being async void, nothing awaits it, so all
        /// exceptions have to be caught here.
        /// </summary>
        private static async void VPNCheckCallback(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                //load the VPN state
                var state = MaintenanceHelper.GetOpenVPNState();
                //stop the timer if connected
                if (state != null && state.CurrentStatus != VPNStatus.None)
                {
                    VPNHelper.StopVPNCheck();
                }

                var client = new RenmeLinClient();
                var result = await client.IsVPNConnected();

                if (result.Error == null && result.Result.HasValue)
                {
                    //re-log if not connected
                    if (!result.Result.Value && (state == null || state.CurrentStatus == VPNStatus.None))
                    {
                        Logger.Log("FORCE VPN RESTART", Logger.LogType.Verbose);
                        VPNHelper.OnVPNDisconnected();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, Logger.LogType.Error);
            }
        }
    }

    /// <summary>
    /// Single shared instance that records the current Wi-Fi profile and starts auto-connect when
    /// an open network is joined.
    /// </summary>
    public class NetworkMonitor
    {
        private static object _lock = new object();
        private static NetworkMonitor singletonInstance = null;
        public static NetworkMonitor GetInstance()
        {
            if (singletonInstance == null)
            {
                singletonInstance = new NetworkMonitor();
            }
            return singletonInstance;
        }

        private CancellationTokenSource _tokenSource;
        private NativeWifi.WlanClient.WlanInterface _interface;
        /// <summary>
        /// Looks the interface up again on each read while it is still null and the Wi-Fi API
        /// exists, so a network joined after construction can still be found.
        /// </summary>
        public WlanClient.WlanInterface Interface
        {
            get
            {
                if (_interface == null && _wifiMonitorAvailable)
                {
                    _interface = GetWlanInterface();
                }

                return _interface;
            }
        }

        private bool _wifiMonitorAvailable;

        /// <summary>
        /// Without wlanapi.dll in the system directory, the token source and interface stay null
        /// and Start and Stop do nothing.
        /// </summary>
        private NetworkMonitor()
        {
            WifiMonitorAvailable = File.Exists(Path.Combine(Environment.SystemDirectory, "wlanapi.dll"));
            if (WifiMonitorAvailable)
            {
                _tokenSource = new CancellationTokenSource();
                _interface = GetWlanInterface();
            }
        }

        public bool IsRunning { get; set; }

        public ConnectionState ConnectionState { get; set; }

        public string CurrentConnection { get; set; }

        public bool WifiMonitorAvailable
        {
            get { return _wifiMonitorAvailable; }
            private set { _wifiMonitorAvailable = value; }
        }

        /// <summary>
        /// IsRunning prevents a second subscription. Auto-connect runs at start only when no
        /// profile is recorded yet; the name is recorded afterwards so later notifications for the
        /// same network are skipped.
        /// </summary>
        public void Start()
        {
            try
            {
                if (!IsRunning && Interface != null)
                {
                    // Watch for WLAN connection notifications
                    Logger.Log("StartWifiCheck", Logger.LogType.Verbose);
                    Interface.WlanConnectionNotification += NetworkMonitor_WlanConnectionNotification;
                    IsRunning = true;

                    //autoconnect if there is no current connection and we are now connected
                    if (CurrentConnection == null)
                    {
                        Task.Factory.StartNew(AutoConnect);
                    }

                    CurrentConnection = Interface.CurrentConnection.profileName;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Moves the work onto a thread-pool task, so the notification handler returns without
        /// waiting for it.
        /// </summary>
        private void NetworkMonitor_WlanConnectionNotification(Wlan.WlanNotificationData notifyData, Wlan.WlanConnectionNotificationData connNotifyData)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Only a completed connection to a profile different from the recorded one
                    // triggers auto-connect.
                    if ((Wlan.WlanNotificationCodeAcm)notifyData.NotificationCode == Wlan.WlanNotificationCodeAcm.ConnectionComplete && CurrentConnection != Interface.CurrentConnection.profileName)
                    {
                        Logger.Log(string.Format("Wlan Connected: {0} - SecurityEnabled: {1}", Interface.CurrentConnection.profileName, Interface.CurrentConnection.wlanSecurityAttributes.securityEnabled), Logger.LogType.Verbose);

                        CurrentConnection = Interface.CurrentConnection.profileName;

                        // Because AutoConnect is async void, the lock covers it only until its
                        // first await.
                        lock (_lock)
                        {
                            AutoConnect();
                        }
                    }
                }
                catch(Exception ex)
                {
                    Logger.LogException(ex, Logger.LogType.Error);
                }
            });
        }

        /// <summary>
        /// Also cancels any running WaitConnection loop; IsRunning is reset so Start can subscribe
        /// again.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (IsRunning && Interface != null)
                {
                    Logger.Log("StopWifiCheck", Logger.LogType.Verbose);
                    Interface.WlanConnectionNotification -= NetworkMonitor_WlanConnectionNotification;
                    _tokenSource.Cancel();
                    IsRunning = false;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Acts only on networks without security. On an open network with a VPN state that is
        /// present but not Connected, it waits for web access and runs the toggle command when the
        /// client is Disconnected or Registering; with auto-connect off it stops the monitor. A
        /// secured network cancels any pending wait.
        /// </summary>
        private async void AutoConnect()
        {
            try
            {
                if (!Interface.CurrentConnection.wlanSecurityAttributes.securityEnabled)
                {
                    ViewModelLocator locator = Application.Current.Resources["Locator"] as ViewModelLocator;
                    //check for vpn start
                    var state = MaintenanceHelper.GetOpenVPNState();
                    if (state != null && state.CurrentStatus != VPNStatus.Connected)
                    {
                        Logger.Log("Start AutoConnect...", Logger.LogType.Verbose);
                        if (locator.MainViewModel.WifiAutoConnect)
                        {
                            // If the token was already cancelled before the task started, awaiting
                            // throws, and the catch below logs it.
                            var connected = await WaitConnection();
                            if (connected)
                            {
                                if(locator.MainViewModel.Status == ClientStatus.Disconnected || locator.MainViewModel.Status == ClientStatus.Registering)
                                {
                                    //switch on
                                    locator.MainViewModel.ToggleConnCommand.Execute(null);
                                }
                            }
                        }
                        else
                        {
                            this.Stop();
                        }
                    }
                }
                else
                {
                    if (!_tokenSource.IsCancellationRequested)
                    {
                        _tokenSource.Cancel();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, Logger.LogType.Error);
            }
        }

        /// <summary>
        /// Cancelling the old source first makes any earlier loop end at its next token check, so
        /// it cannot report success later. The returned task polls until the page answers, the
        /// token is cancelled, or an exception occurs.
        /// </summary>
        private Task<bool> WaitConnection()
        {
            //cancel all current and create a new one
            _tokenSource.Cancel();
            _tokenSource = new CancellationTokenSource();
            var token = _tokenSource.Token;

            return Task.Factory.StartNew<bool>(() =>
            {
                //check for wifi connection change (disable)
                try
                {
                    do
                    {
                        Logger.Log("[WaitConnection] - ConnectionState: Waiting", Logger.LogType.Verbose);
                        // ConnectionState is shared with any older loop and drives the loop
                        // condition; every pass resets it to Waiting.
                        this.ConnectionState = ConnectionState.Waiting;

                        if (NetworkHelper.TestWebNavigation("https://www.vpnservice.example/account/test.html", 3000))
                        {
                            // A success seen after cancellation is dropped and the task returns
                            // false, so a stale wait cannot start a connect.
                            if (token.IsCancellationRequested)
                                break;
                            Logger.Log("[WaitConnection] - ConnectionState: Connected", Logger.LogType.Verbose);
                            this.ConnectionState = ConnectionState.Connected;
                            return true;
                        }
                        // Each failed pass costs the test's own time, with 3000 passed as its
                        // limit, plus a 500 ms pause.
                        System.Threading.Thread.Sleep(500);
                    } while (this.ConnectionState == ConnectionState.Waiting && !token.IsCancellationRequested);

                    Logger.Log("[WaitConnection] - ConnectionState: Reset", Logger.LogType.Verbose);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, Logger.LogType.Error);
                }

                return false;
            }, token);
        }

        /// <summary>
        /// Returns the first interface whose state is Connected, or null when none is connected or
        /// enumeration fails.
        /// </summary>
        private WlanClient.WlanInterface GetWlanInterface()
        {
            try
            {
                var client = new WlanClient();
                foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
                {
                    if (wlanIface.CurrentConnection.isState == Wlan.WlanInterfaceState.Connected)
                    {
                        return wlanIface;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.LogException(ex, Logger.LogType.Error);
            }

            return null;
        }
    }
}
