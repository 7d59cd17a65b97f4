using System;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;
using RenmeLin.Common;
using RenmeLin.Models;
using RenmeLin.VPN;
using RenmeLin.VPN.Arguments;

namespace RenmeLin.Maintenance.Lib
{
    public class NetworkMonitor
    {
        #region [=== Const & Fields ===]
        private const int DEFAULT_COUNT = 5;
        private const int DEFAULT_WAIT_SEC = 10;
        private const int DEFAULT_RESTART_SEC = 3;
        // The appSettings key "ProbeUrl" points the navigation test elsewhere.
        private static readonly string PROBE_URL = ConfigurationManager.AppSettings["ProbeUrl"] ?? "https://www.google.com";
        private int _count;
        #endregion

        #region [=== Singleton Implementation ===]
        private static NetworkMonitor singletonInstance; 
        public static NetworkMonitor GetInstance()
        {
            if (singletonInstance == null)
                singletonInstance = new NetworkMonitor();
            return singletonInstance;
        }

        private CancellationTokenSource _tokenSource;
        public bool IsRunning { get; private set; }

        public NetworkMonitor() 
        {
            OpenVPNManager.GetInstance().OnVPNStatusChangedEvent += NetworkMonitor_OnVPNStatusChangedEvent;
        }

        public void Start() {
            try {
                // Guards against starting a second loop that would share _count and the token
                // source.
                if (IsRunning)
                    return;

                IsRunning = true;
                this._tokenSource = new CancellationTokenSource();
                // Each loop keeps the token it was started with, so a Stop then Start ends the old
                // loop even while it is inside a check.
                var token = this._tokenSource.Token;
                Task.Factory.StartNew(() => this.Run(token), token);


            } catch (Exception ex) {
                Logger.LogException(ex);
            }
        }

        public void Stop() {
            try {
                IsRunning = false;
                // The counter is zeroed so a later Start begins counting failures from zero.
                Clear();
                this._tokenSource.Cancel();

            } catch (Exception ex) {
                Logger.LogException(ex);
            }
        }

        private void Run(CancellationToken token) {
            while (true) {
                if (token.IsCancellationRequested)
                    break;

                var successOperation = true;
                switch (OpenVPNManager.GetInstance().CurrentStatus) {
                    case VPNStatus.Connected:
                        successOperation = VpnConnected();
                        break;
                    case VPNStatus.None:
                        /**
                         * The 'IsRunning' field in the firewall must be false if the monitor has been requested to disconnect.
                         * This is important to assure that the user can continue navigating when the right status application shuts down without receiving the final 'stop' request.
                         */
                        if (!VigilantFirewall.GetInstance().IsRunning)
                            successOperation = VpnDisconnected();
                        break;
                }
                // A failed check is retried after 3 seconds and a passing one after 10. Any status
                // other than CONNECTED or DISCONNECTED keeps successOperation true and takes the
                // 10-second wait.
                if (successOperation)
                   token.WaitHandle.WaitOne(TimeSpan.FromSeconds(DEFAULT_WAIT_SEC));
                else
                    token.WaitHandle.WaitOne(TimeSpan.FromSeconds(DEFAULT_RESTART_SEC));
            }
        }

       
        /// <summary>
        ///   If Windows has attained a 'degenerate' DNS state then the firewall should be restarted automatically
        ///   and if persist the DNS for the enabled networks should be restored.
        /// </summary>
        private bool VpnConnected() {
            if (NetworkHelper.TestWebNavigation(PROBE_URL, 5000)) {
                Clear();
                return true;
            }

            // Reset fires only when the counter equals DEFAULT_COUNT: failures one to five raise
            // it from 0 to 5, and the sixth consecutive failure runs the reset and zeroes it.
            if (_count == DEFAULT_COUNT) {
                Logger.Log("VpnConnected: RESET!", Logger.LogType.TASK_MNGR);
                VigilantFirewall.GetInstance().Reset();
                if (VigilantFirewall.GetInstance().IsRunning){
                    /**
                    * We need to restart the firewall here (if it's running), since the user could not be able to navigate.
                    * If it's not running we don't start it, because the user migth have stopped it mnaually.
                    * As an insurance in case the system state is 'degenerate' we reset the adapter's DNS as well.
                    */
                    VigilantFirewall.GetInstance().Start();
                    VigilantFirewall.GetInstance().Connected();
                }
                NetworkHelper.RestoreDNS();
                NetworkHelper.ChangeDNSServer(MaintenanceSettings.ADAPTER_NAME_START, "8.8.8.8");
                NetworkHelper.FixDNSLeak();
                Clear();
            } else {
                Logger.Log("VpnConnected: TestWebNavigation false", Logger.LogType.TASK_MNGR);
                _count++;
            }
        
            // Returning false after a reset makes the next check run after the short 3-second
            // wait.
            return false;
        }

        /// <summary>
        ///  When VPN is disconnected and the firewall is not running, repeated navigation failures
        ///  cause the firewall to be reset and the DNS to be restored.
        /// </summary>
        private bool VpnDisconnected() {
            if (NetworkHelper.TestWebNavigation(PROBE_URL, 5000)) {
                Clear();
                return true;
            }

            if (_count == DEFAULT_COUNT) {
                Logger.Log("VpnDisconnected: RESET!", Logger.LogType.TASK_MNGR);
                /**
                 * Note: VigilantFirewall 'IsRunning' field is false and we retain that status after resetting the firewall.
                 * Even if 'IsRunning' is false we need to restore the internet connectivity.
                 */
                VigilantFirewall.GetInstance().Reset();
                // Only adapter DNS is restored here. No public resolver is set while disconnected.
                NetworkHelper.RestoreDNS();
                Clear();
            } else {
                Logger.Log("VpnDisconnected: TestWebNavigation false", Logger.LogType.TASK_MNGR);
                _count++;
            }
            return false;
        }
        #endregion

        #region [=== Event Handler Callbacks ===]
        private void NetworkMonitor_OnVPNStatusChangedEvent(object sender, VPNEventArgs e)
        {
             // Failures counted under one VPN status must not carry over into the threshold for
             // the next status.
             Clear();
        }
        #endregion

        private void Clear() { _count = 0; }
    }
}
