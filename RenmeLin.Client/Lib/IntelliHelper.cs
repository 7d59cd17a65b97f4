/*
 * Keeps the current DNS mode, loading it lazily from storage and saving it on every change, and
 * raises OnDnsModeChanged with the new value. When the OpenVPN state is Connected, SetMode also
 * points DNS at the public servers (Off) or at 127.0.0.1. In the local case it starts the DNS
 * proxy in the background with the current DnsLog. IntellibearSupported computes once whether the
 * proxy can run.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using RenmeLin.Common;
using RenmeLin.Models;

namespace RenmeLin.Client.Lib
{
    public class DnsModeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Left at the enum default when the parameterless constructor is used.
        /// </summary>
        public DnsMode NewValue { get; set; }

        public DnsModeChangedEventArgs()
        {
        }

        public DnsModeChangedEventArgs(DnsMode newValue)
        {
            NewValue = newValue;
        }
    }

    public class IntelliHelper
    {
        public delegate void DnsModeChanged(object sender, DnsModeChangedEventArgs e);

        private static IntelliHelper singletonInstance;

        public static IntelliHelper GetInstance()
        {
            if (singletonInstance == null)
            {
                singletonInstance = new IntelliHelper();
            }
            return singletonInstance;
        }

        private DnsLog _dnsLog;
        public DnsLog DnsLog
        {
            get { return _dnsLog; }
            set { _dnsLog = value; }
        }

        /// <summary>
        /// Null until the first GetMode or SetMode call. After that, storage is not read again.
        /// </summary>
        private DnsMode? mode = null;

        public DnsMode GetMode()
        {
            if (!mode.HasValue)
            {
                if (StorageHelper.HasObject("STORE_INTELLIBEAR"))
                {
                    mode = StorageHelper.GetObject<DnsMode>("STORE_INTELLIBEAR");
                }
                else
                {
                    // This default is not saved, so storage holds no entry until SetMode is
                    // called.
                    mode = DnsMode.Off;
                }
            }
            return mode.Value;
        }

        public void SetMode(DnsMode newMode)
        {
            mode = newMode;
            StorageHelper.SaveObject<DnsMode>("STORE_INTELLIBEAR", mode.Value);
            // Handlers run after the mode is saved and before any DNS change.
            RaiseDnsModeChanged(new DnsModeChangedEventArgs(mode.Value));
            var state = RenmeLin.Client.Lib.MaintenanceHelper.GetOpenVPNState();
            // When the VPN state is unavailable or not Connected, only the stored mode changes.
            if (state != null && state.CurrentStatus == VPNStatus.Connected)
            {
                if (newMode == DnsMode.Off)
                {
                    MaintenanceHelper.ChangeDNSServer("8.8.8.8,8.8.4.4");
                }
                else
                {
                    MaintenanceHelper.ChangeDNSServer("127.0.0.1");
                }
                // Not awaited, so SetMode returns before the proxy starts. A proxy that fails to
                // start leaves nothing answering on 127.0.0.1, so the public servers are set back.
                Task.Factory.StartNew(() =>
                {
                    // The proxy receives the VPN server host, the mode and DnsLog as they are when
                    // the task runs.
                    if (!MaintenanceHelper.StartDnsProxy(state.SelectedServer.Host, mode.Value, DnsLog))
                        MaintenanceHelper.ChangeDNSServer("8.8.8.8,8.8.4.4");
                });
            }
        }

        private bool? _intellibearSupported = null;

        public bool IntellibearSupported
        {
            get
            {
                if (!_intellibearSupported.HasValue)
                {
                    // A successful connection to localhost:53 means something already listens on
                    // that port, so support is the negation of that result.
                    _intellibearSupported = !NetworkHelper.TestConnectivity(new VPNServer()
                    {
                        Host = "localhost",
                        Port = "53"
                    });
                    if (_intellibearSupported.Value)
                    {
                        Logger.Log("Port 53 is available");
                    }
                    // All three conditions must hold. The result is cached for the life of the
                    // instance, so later route or port changes are not seen.
                    _intellibearSupported = _intellibearSupported.Value && NoIncompatibleRoutes() && Utils.IsHigherThanXp;
                    if (_intellibearSupported.Value)
                    {
                        Logger.Log("Intellibear supported");
                    }
                    else
                    {
                        Logger.Log("Intellibear not supported");
                    }
                }
                return _intellibearSupported.Value;
            }
        }

        private bool NoIncompatibleRoutes()
        {
            return !NetworkHelper.GetPersistentRoutes().Any(a => a.Ip == "0.0.0.0" && a.Mask == "0.0.0.0");
        }

        public event DnsModeChanged OnDnsModeChanged;

        private void RaiseDnsModeChanged(DnsModeChangedEventArgs e)
        {
            // With no subscribers, raising the event does nothing.
            if (OnDnsModeChanged != null)
            {
                OnDnsModeChanged(this, e);
            }
        }

    }
}
