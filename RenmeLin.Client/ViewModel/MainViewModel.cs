/*
 * Drives the client's main screen: it restores cached countries and settings from isolated
 * storage, gets the network adapter ready, registers the stored user with the API to obtain a
 * token and server list, and starts or stops the VPN tunnel. Control usually runs
 * OnViewLoadedCommand, then OnAdapterStarted, Register, OnRegisterComplete and ConnectVPN, while
 * the tunnel reports back through OnVPNStatusChangedEvent, which maps each VPN state onto Status,
 * IsBusy and the connect switch IsFlicked. The flows share state: IsFlicked decides whether a
 * finished registration goes on to connect, isCountryChange keeps the UI in a changing state
 * across a reconnect, and registeredCountry records which country the current servers belong to.
 * Much of the work runs on thread-pool tasks or BackgroundHelper workers, so property setters and
 * Register are called from worker threads as well as the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using RenmeLin.Api;
using RenmeLin.Client.Lib;
using RenmeLin.Client.Models;
using RenmeLin.Client.Ress;
using RenmeLin.Common;
using RenmeLin.Models;
using RenmeLin.Maintenance;
using RenmeLin.VPN;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Proxies;
using System.Linq.Expressions;
using System.Windows.Media.Animation;

namespace RenmeLin.Client.ViewModel
{
    /// <summary>
    /// Bound to the main view; every settable property raises PropertyChanged only when the new
    /// value differs from the stored one, so assigning the current value does nothing.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Property names passed to RaisePropertyChanged by the properties that use these
        /// constants; the other properties pass their names as literals.
        /// </summary>
        public const string PropertyRegisteredUser = "RegisteredUser";
        public const string PropertyAppMessage = "AppMessage";
        public const string PropertyStatus = "Status";
        public const string PropertyIsNotifications = "IsNotifications";
        public const string PropertyIsPrivacy = "IsPrivacy";
        public const string PropertyPrivacyCollection = "PrivacyCollection";
        public const string PropertyIsVigilant = "IsVigilant";

        /// <summary>
        /// Counts register calls in a row that came back with no result. OnRegisterComplete retries
        /// while it is 0 or 1: empty results take it 0 to 1 and 1 to 2 with a retry each time, and
        /// a third empty result sees 2 &gt; 1, resets it and reports TimeOutConnecting.
        /// </summary>
        private int _registerCount = 0;
        /// <summary>
        /// Running total of read plus written bytes from the last sample handled by
        /// OnByteCountReceivedEvent; it is the baseline for the jump filter there and starts at 0.
        /// </summary>
        private long totalPreviousByteCount = 0;

        private Country _selectedCountry;
        /// <summary>
        /// The country the user picked. Assigning it only notifies the view; saving it and
        /// reconnecting are done by OnSelectedCountryChanged.
        /// </summary>
        public Country SelectedCountry
        {
            get { return _selectedCountry; }
            set
            {
                if (_selectedCountry != value)
                {
                    _selectedCountry = value;
                    RaisePropertyChanged("SelectedCountry");
                }
            }
        }

        /// <summary>
        /// Filled on a background worker from ClosestServerManager at view load and cleared when
        /// the closest-server search reports ERROR. While true, each successful registration gains
        /// an extra "CS" country with index -1.
        /// </summary>
        private bool isClosestServerEnabled
        {
            get;
            set;
        }

        ObservableCollection<Country> _countries;
        /// <summary>
        /// Assigning a new collection also re-aims SelectedCountry: with none selected the first
        /// country is taken, otherwise the entry with the same Code is looked up in the new
        /// collection. For example, after UpdateCountries builds a re-sorted collection, the old
        /// selected object is swapped for the new instance with the same Code, or for null if that
        /// Code is gone.
        /// </summary>
        public ObservableCollection<Country> Countries
        {
            get
            {
                return _countries;
            }
            set
            {
                if (_countries != value)
                {
                    _countries = value;
                    RaisePropertyChanged("Countries");
                    if (SelectedCountry == null)
                    {
                        SelectedCountry = Countries.FirstOrDefault();
                    }
                    else
                    {
                        var country = Countries.FirstOrDefault(a => a.Code == SelectedCountry.Code);
                        if (country != SelectedCountry)
                        {
                            SelectedCountry = country;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The country SelectedCountry held when Register last ran; it becomes registeredCountry
        /// only when a registration succeeds.
        /// </summary>
        private Country tempRegisteredCountry
        {
            get;
            set;
        }

        /// <summary>
        /// The country the current registration and server list were obtained for.
        /// ToggleConnCommand compares its Code with SelectedCountry to decide whether a fresh
        /// registration is needed before connecting.
        /// </summary>
        private Country registeredCountry
        {
            get;
            set;
        }

        private Registration registeredUser;
        /// <summary>
        /// The last registration result: server lists, VPN token, country list and data counters.
        /// ConnectVPN, ChangeNetworkConfiguration and OnByteCountReceivedEvent all read and change
        /// this object in place.
        /// </summary>
        public Registration RegisteredUser
        {
            get
            {
                return registeredUser;
            }
            set
            {
                if (registeredUser != value)
                {
                    registeredUser = value;
                    RaisePropertyChanged(PropertyRegisteredUser);
                }
            }
        }

        private AppMessage _appMessage;
        public AppMessage AppMessage
        {
            get
            {
                return _appMessage;
            }
            set
            {
                if (_appMessage != value)
                {
                    _appMessage = value;
                    RaisePropertyChanged(PropertyAppMessage);
                }
            }
        }

        ClientStatus status;
        /// <summary>
        /// The state shown to the user. It is driven by Register, OnRegisterComplete and the VPN
        /// status events, so the same value can be set from several threads.
        /// </summary>
        public ClientStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                if (status != value)
                {
                    status = value;
                    RaisePropertyChanged(PropertyStatus);
                }
            }
        }

        bool isAdapterChecked;
        /// <summary>
        /// Becomes true only in OnAdapterStarted and is reset to false when the view loads
        /// disconnected; ToggleConnCommand will not start a connection while it is false.
        /// </summary>
        public bool IsAdapterChecked
        {
            get
            {
                return isAdapterChecked;
            }
            set
            {
                if (isAdapterChecked != value)
                {
                    isAdapterChecked = value;
                    RaisePropertyChanged("IsAdapterChecked");
                }
            }
        }

        bool isBusy;
        /// <summary>
        /// True while a driver check, registration or connection is under way; ToggleConnCommand
        /// refuses to start a connection while it is set.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
            set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    RaisePropertyChanged("IsBusy");
                }
            }
        }

        /// <summary>
        /// True only after a registration has supplied a server list. It is computed and raises no
        /// change notification of its own; ConnectVPN falls back to Register when it is false.
        /// </summary>
        public bool CanConnect
        {
            get
            {
                return RegisteredUser != null && RegisteredUser.VPNServers != null;
            }
        }

        bool isRegistered;
        /// <summary>
        /// Each change also broadcasts "MESS_IS_REGISTERED" through the MVVM Light messenger, so
        /// listeners learn of both sign-in and loss of registration.
        /// </summary>
        public bool IsRegistered
        {
            get
            {
                return isRegistered;
            }
            set
            {
                if (isRegistered != value)
                {
                    isRegistered = value;
                    RaisePropertyChanged("IsRegistered");

                    Messenger.Default.Send<string>("MESS_IS_REGISTERED");
                }
            }
        }

        private bool _isNotifications = false;
        public bool IsNotifications
        {
            get
            {
                return _isNotifications;
            }
            set
            {
                if (_isNotifications != value)
                {
                    _isNotifications = value;
                    RaisePropertyChanged(PropertyIsNotifications);
                }
            }
        }

        /// <summary>
        /// The getter reads ISO_FORCE_TCP on every access, so a missing key reads as false. The
        /// setter applies the mode to the VPN first, then stores it, saves, and asks the
        /// preferences view model to save its own settings. If any step throws, the error is only
        /// logged and no change is raised.
        /// </summary>
        public bool IsTcp
        {
            get
            {
                return IsolatedStorageSettings.ApplicationSettings.Contains("ISO_FORCE_TCP")
                    && (bool)IsolatedStorageSettings.ApplicationSettings["ISO_FORCE_TCP"];
            }
            set
            {
                try
                {
                    // The comparison is against the stored value, so assigning the value already
                    // stored skips every step below, including the OpenVPNForceTCP call.
                    if (IsTcp != value)
                    {
                        MaintenanceHelper.OpenVPNForceTCP(value);
                        if (IsolatedStorageSettings.ApplicationSettings.Contains("ISO_FORCE_TCP"))
                            IsolatedStorageSettings.ApplicationSettings["ISO_FORCE_TCP"] = value;
                        else
                            IsolatedStorageSettings.ApplicationSettings.Add("ISO_FORCE_TCP", value);
                        IsolatedStorageSettings.ApplicationSettings.Save();
                        // The locator is looked up in the application resources; when it is
                        // missing, the preferences save is skipped while the TCP setting is still
                        // stored.
                        ViewModelLocator locator = Application.Current.Resources["Locator"] as ViewModelLocator;

                        if (locator != null)
                            locator.PreferencesViewModel.SavePreferences();

                        RaisePropertyChanged("IsTcp");
                    }
                }
                catch (Exception e)
                {
                    //no ISO - should never happen
                    Logger.LogException(e, Logger.LogType.Debug);
                }
            }
        }

        bool isStartupChecked;
        /// <summary>
        /// The setter persists the flag under ISO_STARTUP; creating or removing the scheduled task
        /// is left to BootWithWindowsCommand and UnBootWithWindowsCommand.
        /// </summary>
        public bool IsStartupChecked
        {
            get
            {
                return isStartupChecked;
            }
            set
            {
                if (isStartupChecked != value)
                {
                    isStartupChecked = value;
                    RaisePropertyChanged("IsStartupChecked");

                    try
                    {
                        if (IsolatedStorageSettings.ApplicationSettings.Contains("ISO_STARTUP"))
                            IsolatedStorageSettings.ApplicationSettings["ISO_STARTUP"] = value;
                        else
                            IsolatedStorageSettings.ApplicationSettings.Add("ISO_STARTUP", value);
                        IsolatedStorageSettings.ApplicationSettings.Save();
                    }
                    catch (Exception ex)
                    {
                        //no ISO - should never happen
                        Logger.LogException(ex, Logger.LogType.Debug);
                    }
                }
            }
        }

        private bool _wifiAutoConnect = false;
        /// <summary>
        /// Held in memory only. WifiAutoConnectCommand stores it and starts or stops the network
        /// monitor, and OnViewLoadedCommand restores it from STORE_WIFI_AUTO_CONNECT, defaulting to
        /// false.
        /// </summary>
        public bool WifiAutoConnect
        {
            get
            {
                return _wifiAutoConnect;
            }
            set
            {
                if (_wifiAutoConnect != value)
                {
                    _wifiAutoConnect = value;
                    RaisePropertyChanged("WifiAutoConnect");
                }
            }
        }

        bool isFlicked;
        /// <summary>
        /// Position of the connect switch. The user flips it through ToggleConnCommand, and the VPN
        /// status events also set it: true on Connecting, Configuring, Connected and AuthFailure,
        /// false on Error and on a None that is not part of a country change.
        /// </summary>
        public bool IsFlicked
        {
            get
            {
                return isFlicked;
            }
            set
            {
                if (isFlicked != value)
                {
                    isFlicked = value;

                    RaisePropertyChanged("IsFlicked");
                }
            }
        }

        bool isPrivacy;
        /// <summary>
        /// Whether the privacy filter is on. It is set by the privacy commands, by the filter state
        /// fetched after each Connected event, and is cleared when the switch is turned off.
        /// </summary>
        public bool IsPrivacy
        {
            get
            {
                return isPrivacy;
            }
            set
            {
                if (isPrivacy != value)
                {
                    isPrivacy = value;
                    RaisePropertyChanged(PropertyIsPrivacy);
                }
            }
        }

        PrivacyCollection _privacyCollection;
        /// <summary>
        /// Tracked stream entries for the privacy view; client_OnStreamTracked adds to it on the UI
        /// thread, and TogglePrivacyOffCommand clears it.
        /// </summary>
        public PrivacyCollection PrivacyCollection
        {
            get
            {
                return _privacyCollection;
            }
            set
            {
                if (_privacyCollection != value)
                {
                    _privacyCollection = value;
                    RaisePropertyChanged(PropertyPrivacyCollection);
                }
            }
        }

        bool isVigilant;
        /// <summary>
        /// When true, a proxy is started while the tunnel is connecting, configuring or
        /// reconnecting, and it is stopped again on Connected or None.
        /// </summary>
        public bool IsVigilant
        {
            get
            {
                return isVigilant;
            }
            set
            {
                if (isVigilant != value)
                {
                    isVigilant = value;
                    RaisePropertyChanged(PropertyIsVigilant);
                }
            }
        }

        /// <summary>
        /// Set to true by ToggleConnCommand when a manual toggle stopped a running network monitor,
        /// and false on every other toggle.
        /// </summary>
        public bool AutoConnectNotification
        {
            get;
            set;
        }

        /// <summary>
        /// Every command is built in the constructor; they are exposed with public setters so the
        /// view can bind to them.
        /// </summary>
        public RelayCommand ToggleConnCommand
        {
            get;
            set;
        }

        public RelayCommand OnViewLoadedCommand
        {
            get;
            set;
        }

        public RelayCommand DesktopNotificationsCommand
        {
            get;
            set;
        }

        public RelayCommand BootWithWindowsCommand
        {
            get;
            set;
        }

        public RelayCommand UnBootWithWindowsCommand
        {
            get;
            set;
        }

        public RelayCommand SignOutCommand
        {
            get;
            set;
        }

        public RelayCommand TogglePrivacyOnCommand
        {
            get;
            set;
        }

        public RelayCommand TogglePrivacyOffCommand
        {
            get;
            set;
        }

        public RelayCommand VigilantCommand
        {
            get;
            set;
        }

        public RelayCommand TcpCommand
        {
            get;
            set;
        }

        public RelayCommand WifiAutoConnectCommand
        {
            get;
            set;
        }

        public RelayCommand ReleaseNoteCommand
        {
            get;
            set;
        }

        public RelayCommand ClickBannerCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Local IP captured when the view loads disconnected; OnDefaultVPNChanged uses it to build
        /// a per-network settings key.
        /// </summary>
        string localIP;

        /// <summary>
        /// One shared stream client, created on first use by LaunchStreamClient so its handlers are
        /// attached only once.
        /// </summary>
        RenmeLinClient streamClient;

        bool isCheckingIp;

        /// <summary>
        /// True from construction until the first Connected event.
        /// </summary>
        public bool IsFirstConnection
        {
            get;
            set;
        }

        // Detect toggle by user
        public bool IsManualToggle
        {
            // When set and the network monitor is running, ToggleConnCommand stops the monitor and
            // sets AutoConnectNotification.
            get;
            set;
        }

        /// <summary>
        /// Times a connection from ConnectVPN to the Connected event, outside production only.
        /// </summary>
        Stopwatch stopwatch = new Stopwatch();

        /// <summary>
        /// Sets the initial state and builds the commands; no storage, adapter or network work
        /// starts until OnViewLoadedCommand runs.
        /// </summary>
        public MainViewModel()
        {
            Status = ClientStatus.Disconnected;
            PrivacyCollection = new PrivacyCollection();
            IsFirstConnection = true;

            // The handler is attached to a singleton, so closest-server results reach this view
            // model for as long as that manager exists.
            ClosestServerManager.GetInstance().OnClosestServerStatusChanged += MainViewModel_OnClosestServerStatusChanged;

            // All loading runs on a thread-pool task so the UI thread is not blocked; any
            // exception that escapes the body is shown in two message boxes, the message and then
            // the stack trace.
            OnViewLoadedCommand = new RelayCommand(() =>
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // Turning the switch on early means the first successful registration goes
                        // straight on to ConnectVPN, since OnRegisterComplete connects when
                        // App.IsAutoConnect or IsFlicked is true.
                        if (App.IsAutoConnect)
                            IsFlicked = true;

                        if (StorageHelper.HasObject("STORE_COUNTRIES"))
                        {
                            Country selectedCountry = null;
                            try
                            {
                                // Assigning Countries also picks a SelectedCountry through its
                                // setter; the stored selection just below may replace that pick.
                                Countries = StorageHelper.GetObject<ObservableCollection<Country>>("STORE_COUNTRIES");
                                selectedCountry = StorageHelper.GetObject<Country>("STORE_SELECTED_COUNTRY");
                                ImageHelper.GetInstance().Init(Countries);
                            }
                            catch (Exception ex)
                            {
                                // A cache that fails to load is deleted so the next launch starts
                                // without it. Countries may already be assigned here if only the
                                // selected-country read failed.
                                try
                                {
                                    StorageHelper.DeleteObject("STORE_COUNTRIES");
                                    StorageHelper.DeleteObject("STORE_SELECTED_COUNTRY");
                                    Logger.LogException(ex, Logger.LogType.Warning);
                                    Logger.Log("MAIN VIEWMODEL : ISO delete 1 succeeded, try signing in the app - relaunching it", Logger.LogType.Info);
                                }
                                catch (Exception iex)
                                {
                                    Logger.Log("MAIN VIEWMODEL : ISO delete failed in mainviewmodel", Logger.LogType.Info);
                                    Logger.LogException(iex, Logger.LogType.Warning);
                                }
                            }

                            // The stored country is a separate object, so it is matched by Code in
                            // the restored list; if no entry has that Code, SelectedCountry
                            // becomes null.
                            if (selectedCountry != null)
                            {
                                SelectedCountry = Countries.FirstOrDefault(a => a.Code == selectedCountry.Code);
                                registeredCountry = SelectedCountry;
                            }
                            else if (Countries != null)
                            {
                                SelectedCountry = Countries.FirstOrDefault();
                            }

                            // Whichever branch ran, the restored country is treated as already
                            // registered, so ToggleConnCommand does not re-register just because
                            // registeredCountry is empty.
                            registeredCountry = SelectedCountry;
                        }

                        // The adapter is checked only when disconnected. IsAdapterChecked is
                        // cleared first, so the switch cannot start a connection until
                        // OnAdapterStarted runs.
                        if (Status == ClientStatus.Disconnected)
                        {
                            IsAdapterChecked = false;
                            localIP = Utils.GetLocalIPAddress();

                            IsBusy = true;
                            Status = ClientStatus.CheckingDriver;
                            Logger.Log("checking device exists", Logger.LogType.Debug);
                            // A missing virtual adapter is installed and then started;
                            // OnAdapterStarted runs only if the install and the start both
                            // succeed, and a failed install shows an error box.
                            if (!MaintenanceHelper.DeviceExists())
                            {
                                Logger.Log("device doesn't exist", Logger.LogType.Debug);
                                Task.Factory.StartNew(() =>
                                {
                                    if (MaintenanceHelper.AddTapDevices())
                                    {
                                        if (MaintenanceHelper.StartAdapter()) OnAdapterStarted();
                                    }
                                    else
                                    {
                                        MessageBox.Show(Strings.MessageInstallAdapterFailed, Strings.EvdaLix, MessageBoxButton.OK, MessageBoxImage.Error);
                                    }
                                });
                            }
                            else
                            {
                                Logger.Log("device exists", Logger.LogType.Debug);
                                // An existing adapter only needs starting; this runs on a further
                                // task, so the settings below are restored without waiting for it.
                                Task.Factory.StartNew(() =>
                                {
                                    if (MaintenanceHelper.StartAdapter()) OnAdapterStarted();
                                });
                            }
                        }

                        // ISO_STARTUP exists only once the startup flag has been stored, so its
                        // absence marks a first run, where BootWithWindowsCommand creates the
                        // startup task if none exists.
                        if (IsolatedStorageSettings.ApplicationSettings.Contains("ISO_STARTUP"))
                        {
                            // since previous versions may not have removed the scheduled task
                            if (Utils.IsStartupEnabled())
                                IsStartupChecked = true;
                            else
                                IsStartupChecked = false;
                        }
                        else
                        {
                            // first time user
                            if (!Utils.IsStartupEnabled())
                                BootWithWindowsCommand.Execute(null);
                            else
                                IsStartupChecked = true;
                        }

                        // NOTIFS
                        IsNotifications = IsolatedStorageSettings.ApplicationSettings.Contains("STORE_DESKTOP_NOTIF") ?
                            (bool)IsolatedStorageSettings.ApplicationSettings["STORE_DESKTOP_NOTIF"] : true;

                        // VIGILANT
                        IsVigilant = IsolatedStorageSettings.ApplicationSettings.Contains("STORE_VIGILANT_MODE") ?
                            (bool)IsolatedStorageSettings.ApplicationSettings["STORE_VIGILANT_MODE"] : true;

                        //WIFIAUTOCONNECT
                        WifiAutoConnect = IsolatedStorageSettings.ApplicationSettings.Contains("STORE_WIFI_AUTO_CONNECT")
                            ? (bool)IsolatedStorageSettings.ApplicationSettings["STORE_WIFI_AUTO_CONNECT"] : false;

                        // Proxy and vigilante are not compatible
                        if ((InternetSettings.GetProxyConfig(MaintenanceHelper.CurrentUserSID).IsEnabled))
                        {
                            // Only the in-memory flag is cleared; STORE_VIGILANT_MODE keeps its
                            // stored value, so this check is made again on every load.
                            IsVigilant = false;
                        }

                        //TCP
                        if (IsolatedStorageSettings.ApplicationSettings.Contains("ISO_FORCE_TCP"))
                        {
                            // Since the IsTcp setter compares with the stored value, assigning the
                            // stored value is a no-op; this line re-applies nothing to the VPN.
                            IsTcp = (bool)IsolatedStorageSettings.ApplicationSettings["ISO_FORCE_TCP"];
                        }
                        else
                        {
                            // With no stored key the getter already returns false, so this
                            // assignment also changes nothing.
                            IsTcp = false;
                        }

                        //IntelliBear
                        IntelliHelper.GetInstance().OnDnsModeChanged += MainViewModel_OnDnsModeChanged;
                        // The closest-server check runs on a worker. Until it finishes,
                        // isClosestServerEnabled stays false, so a registration that completes
                        // earlier gets no "CS" entry.
                        BackgroundHelper.DoWork((e, args) =>
                        {
                            isClosestServerEnabled = ClosestServerManager.GetInstance().IsEnabled();
                        });

                        //APP MESSAGE
                        GetAppMessage();
                    }
                    catch (Exception ex)
                    {
                        // Load failures are reported to the user as raw exception text.
                        MessageBox.Show(ex.Message);
                        MessageBox.Show(ex.StackTrace);
                    }
                });
            });

            // Flips the switch. Turning it off disconnects; turning it on decides from the current
            // VPN state whether to register again, which then leads to ConnectVPN. The whole
            // command does nothing while Status is OutOfData.
            ToggleConnCommand = new RelayCommand(() =>
            {
                //set to false usually when coming from OutOfData
                if (Status != ClientStatus.OutOfData)
                {
                    // A toggle ends any country change, so the next None event is handled as a
                    // real disconnect.
                    isCountryChange = false;

                    AutoConnectNotification = false;
                    if (IsManualToggle && NetworkMonitor.GetInstance().IsRunning)
                    {
                        AutoConnectNotification = true;
                        NetworkMonitor.GetInstance().Stop();
                    }

                    Logger.Log("Disconnect ToggleOff", Logger.LogType.Debug);

                    // The flip happens before any checks, and the branches below read the new
                    // value: false means the user turned the switch off.
                    IsFlicked = !IsFlicked;

                    if (!IsFlicked)
                    {
                        // The stream flag and privacy are cleared before the disconnect is queued,
                        // so a stream failure during teardown does not restart the stream.
                        RenmeLinClient.IsStreamEnabled = false;
                        IsPrivacy = false;

                        BackgroundHelper.DoWork((s, e) =>
                        {
                            MaintenanceHelper.OpenVPNDisconnect();
                        });
                    }
                    else if (!IsBusy && IsAdapterChecked)
                    {
                        // This branch runs only when not busy and the adapter is ready; otherwise
                        // IsFlicked simply stays true, and a later register completion or
                        // closest-server success connects because it checks IsFlicked.
                        if (SelectedCountry == null)
                            SelectedCountry = Countries.FirstOrDefault();

                        // If the state is null or already Connected, neither branch below runs and
                        // only IsFlicked has changed.
                        VPNState state = MaintenanceHelper.GetOpenVPNState();

                        // A tunnel stuck connecting or configuring is torn down before
                        // registering again. When there is no reason to register, the flip is undone.
                        if (state != null && (state.CurrentStatus == VPNStatus.Connecting || state.CurrentStatus == VPNStatus.Configuring))
                        {
                            BackgroundHelper.DoWork((s, args) =>
                            {
                                MaintenanceHelper.OpenVPNDisconnect();
                            });

                            // With no registered country or a different selected Code,
                            // registration is redone for the new country; with a matching country
                            // and servers in hand it is redone as well; only with no servers at
                            // all is the flip undone. Example: registered "FR" and selected "DE"
                            // leads to Register.
                            if (registeredCountry == null)
                                Register();
                            else if (SelectedCountry.Code != registeredCountry.Code)
                                Register();
                            else if (CanConnect)
                                Register();
                            else
                                IsFlicked = !IsFlicked;
                        }
                        else if (state != null && state.CurrentStatus != VPNStatus.Connected)
                        {
                            // Same choice for any other non-connected state, with two differences:
                            // a missing RegisteredUser also forces registration, and while a
                            // closest-server search is busy nothing is done, because its SUCCESS
                            // event connects when IsFlicked is true.
                            if (registeredCountry == null || RegisteredUser == null)
                                Register();
                            else if (SelectedCountry.Code != registeredCountry.Code)
                                Register();
                            else if (ClosestServerManager.GetInstance().CurrentStatus == ClosestServerStatus.ISBUSY)
                            {
                                //already on it do nothing
                            }
                            else if (CanConnect)
                                Register();
                            else
                                IsFlicked = !IsFlicked;
                        }
                    }
                }
            });

            // Flips the desktop notification flag and stores it under STORE_DESKTOP_NOTIF; a
            // storage failure leaves the flipped flag in memory only.
            DesktopNotificationsCommand = new RelayCommand(() =>
            {
                IsNotifications = !IsNotifications;

                try
                {
                    if (IsolatedStorageSettings.ApplicationSettings.Contains("STORE_DESKTOP_NOTIF"))
                        IsolatedStorageSettings.ApplicationSettings["STORE_DESKTOP_NOTIF"] = IsNotifications;
                    else
                        IsolatedStorageSettings.ApplicationSettings.Add("STORE_DESKTOP_NOTIF", IsNotifications);
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
                catch (Exception ex)
                {
                    //no ISO - should never happen
                    Logger.LogException(ex, Logger.LogType.Debug);
                }
            });

            // Toggles starting with Windows: the flag is stored at once through IsStartupChecked,
            // and creating or removing the scheduled task runs on a background worker.
            BootWithWindowsCommand = new RelayCommand(() =>
            {
                if (!IsStartupChecked)
                {
                    IsStartupChecked = true;
                    // The scheduled task starts the executable, its path quoted, with -autoconnect.
                    BackgroundHelper.DoWork((sender, args) =>
                        Utils.CreateTask("\"" + Assembly.GetExecutingAssembly().Location + "\" -autoconnect")
                        );
                }
                else
                {
                    // Turning startup off removes the scheduled task on a worker.
                    IsStartupChecked = false;
                    BackgroundHelper.DoWork((sender, args) =>
                        {
                            Utils.RemoveTask();
                        });
                }
            }
            );

            // Only turns startup off; unlike BootWithWindowsCommand, it removes the task on the
            // calling thread and does nothing when startup is already off.
            UnBootWithWindowsCommand = new RelayCommand(() =>
            {
                if (IsStartupChecked)
                {
                    IsStartupChecked = false;
                    Utils.RemoveTask();
                }
            });

            // Signs the user out: the tunnel is disconnected in the background, preferences and
            // countries are reset, the stored settings are wiped, the switches are put back to
            // their defaults, and Register runs again.
            SignOutCommand = new RelayCommand(() =>
            {
                BackgroundHelper.DoWork((s, args) =>
                {
                    Logger.Log("Disconnect SignOut", Logger.LogType.Debug);
                    MaintenanceHelper.OpenVPNDisconnect();
                });

                // The preferences view model is reset before storage is wiped, so it does not hold
                // on to values from the signed-out account.
                ViewModelLocator locator = Application.Current.Resources["Locator"] as ViewModelLocator;
                locator.PreferencesViewModel.Reset();

                if (Countries != null)
                    Countries.Clear();

                // TCP is turned off before the wipe, since IsTcp reads the stored value.
                if (IsTcp)
                    TcpCommand.Execute(null);

                // All stored preferences are wiped first. The commands below then write fresh
                // values: switch off, notifications on, startup on, vigilant on.
                IsolatedStorageSettings.ApplicationSettings.Clear();
                IsolatedStorageSettings.ApplicationSettings.Save();

                // Turning the switch off goes through ToggleConnCommand so streaming and privacy
                // are cleared the same way as a manual toggle.
                if (IsFlicked)
                    ToggleConnCommand.Execute(null);

                // Each command below flips its flag and stores it in the freshly cleared settings,
                // so every default is written back explicitly.
                if (!IsNotifications)
                    DesktopNotificationsCommand.Execute(null);

                if (!IsStartupChecked)
                    BootWithWindowsCommand.Execute(null);

                if (!IsVigilant)
                    VigilantCommand.Execute(null);

                // Register checks for a stored username; with none it sets Disconnected and opens
                // the login window.
                Register();
            });

            // Turns privacy on at once in the UI, then asks the API to enable the filter; only
            // when that call completes are the returned filters broadcast and streaming started.
            TogglePrivacyOnCommand = new RelayCommand(() =>
            {
                IsPrivacy = true;

                new RenmeLinClient()
                    .SetFilter(true, Utils.SafeRestore("STORE_USER"), Utils.SafeRestore("STORE_PASS"))
                    .ContinueWith(task =>
                    {
                        // A faulted or cancelled call leaves IsPrivacy true without filters or
                        // streaming; task.Result.Result is the payload inside the HTTP result
                        // wrapper.
                        if (task.Status == TaskStatus.RanToCompletion)
                        {
                            Messenger.Default.Send(task.Result.Result.Filters);
                            LaunchStreamClient();
                        }
                    });
            });

            // Clears the tracked entries and the flag first, then asks the API to disable the
            // filter; streaming is stopped once the call ends, whatever its outcome.
            TogglePrivacyOffCommand = new RelayCommand(() =>
            {
                PrivacyCollection.Clear();
                IsPrivacy = false;

                new RenmeLinClient()
                    .SetFilter(false, Utils.SafeRestore("STORE_USER"), Utils.SafeRestore("STORE_PASS"))
                    .ContinueWith(task =>
                    {
                        StopStreamClient();
                    });
            });

            // Flips vigilant mode and stores it under STORE_VIGILANT_MODE; the new value takes
            // effect at the next connecting, configuring or reconnecting event.
            VigilantCommand = new RelayCommand(() =>
            {
                IsVigilant = !IsVigilant;
                
                try
                {
                    if (IsolatedStorageSettings.ApplicationSettings.Contains("STORE_VIGILANT_MODE"))
                        IsolatedStorageSettings.ApplicationSettings["STORE_VIGILANT_MODE"] = IsVigilant;
                    else
                        IsolatedStorageSettings.ApplicationSettings.Add("STORE_VIGILANT_MODE", IsVigilant);
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
                catch (Exception ex)
                {
                    //no ISO - should never happen
                    Logger.LogException(ex, Logger.LogType.Debug);
                }
            });

            // Flips auto-connect on Wi-Fi, stores it under STORE_WIFI_AUTO_CONNECT, and then
            // starts or stops the network monitor to match.
            WifiAutoConnectCommand = new RelayCommand(() =>
            {
                WifiAutoConnect = !WifiAutoConnect;
                Logger.Log("WifiAutoConnectCommand: " + WifiAutoConnect, Logger.LogType.Debug);
                if (IsolatedStorageSettings.ApplicationSettings.Contains("STORE_WIFI_AUTO_CONNECT"))
                    IsolatedStorageSettings.ApplicationSettings["STORE_WIFI_AUTO_CONNECT"] = WifiAutoConnect;
                else
                    IsolatedStorageSettings.ApplicationSettings.Add("STORE_WIFI_AUTO_CONNECT", WifiAutoConnect);

                IsolatedStorageSettings.ApplicationSettings.Save();

                if (WifiAutoConnect)
                    NetworkMonitor.GetInstance().Start();
                else
                    NetworkMonitor.GetInstance().Stop();
            });

            // All of the work, applying the mode, storing it and saving preferences, happens in
            // the IsTcp setter.
            TcpCommand = new RelayCommand(() =>
            {
                IsTcp = !IsTcp;
            });

            // Opens the release note address given by the updater in the browser.
            ReleaseNoteCommand = new RelayCommand(() =>
            {
                Utils.LaunchBrowser(AutoUpdater.GetReleaseNote());
            });

            // Opens the address of the current app message banner; AppMessage is set only after
            // GetAppMessage succeeds.
            ClickBannerCommand = new RelayCommand(() =>
            {
                Utils.LaunchBrowser(AppMessage.Url);
            });
        }

        /// <summary>
        /// The Status value does not change; raising its notification makes bindings that display
        /// it re-read it after a DNS mode change.
        /// </summary>
        void MainViewModel_OnDnsModeChanged(object sender, DnsModeChangedEventArgs e)
        {
            RaisePropertyChanged(PropertyStatus);
        }

        /// <summary>
        /// On SUCCESS the fastest server block replaces both server lists, and the connection
        /// starts if auto-connect is on or the switch is on. On ERROR the closest-server option is
        /// switched off for later registrations.
        /// </summary>
        void MainViewModel_OnClosestServerStatusChanged(object sender, ClosestServerEventArgs e)
        {
            if (e.Status == ClosestServerStatus.SUCCESS)
            {
                // Both properties are given the same list object, so later reordering in
                // ChangeNetworkConfiguration affects both.
                RegisteredUser.VPNServers = RegisteredUser.OrderedFastestServers = e.FastestBlock;

                if (App.IsAutoConnect || IsFlicked)
                {
                    ConnectVPN();
                }
            }
            else if (e.Status == ClosestServerStatus.ERROR)
            {
                isClosestServerEnabled = false;
            }
        }

        /// <summary>
        /// Maps each VPN state onto Status, IsBusy and IsFlicked, and starts or stops the helpers
        /// tied to each phase: the vigilant proxy, the DNS proxy, the privacy filter and stream,
        /// and the network monitor.
        /// </summary>
        public void OnVPNStatusChangedEvent(VPNStatus status)
        {
            Logger.Log("OnVPNStatusChangedEvent: " + status.ToString(), Logger.LogType.Debug);

            // The vigilant proxy is needed only while the tunnel is not up, so it is stopped once
            // the tunnel is Connected or fully down; the network monitor is restarted if Wi-Fi
            // auto-connect is on.
            if (status == VPNStatus.Connected || status == VPNStatus.None)
            {
                Task.Factory.StartNew(() => MaintenanceHelper.StopProxy());
                RestoreNetworkMonitor();
            }

            switch (status)
            {
                case VPNStatus.Connected:
                    Logger.Log("VPNStatus: CONNECTED", Logger.LogType.Debug);

                    // The state is read again so the log and the DNS proxy use the server actually
                    // selected for this connection.
                    var state = MaintenanceHelper.GetOpenVPNState();
                    if (state != null && state.SelectedServer != null)
                        Logger.Log(String.Format("CurrentServer: {0}:{1} - UDP: {2}", state.SelectedServer.Host, state.SelectedServer.Port, state.SelectedServer.IsUdp), Logger.LogType.Debug);

                    ViewModelLocator locator = Application.Current.Resources["Locator"] as ViewModelLocator;

                    // The DNS proxy is pointed at the server actually chosen by OpenVPN, and only
                    // when the DNS mode is not Off.
                    if (IntelliHelper.GetInstance().IntellibearSupported
                        && (IntelliHelper.GetInstance().GetMode() != DnsMode.Off)
                        && state != null)
                    {
                        Task.Factory.StartNew(() => MaintenanceHelper.StartDnsProxy(
                            state.SelectedServer.Host,
                            locator.PreferencesViewModel.DnsMode,
                            IntelliHelper.GetInstance().DnsLog));
                    }

                    // Matches the Reset and Start in ConnectVPN; outside production the elapsed
                    // time covers the whole connection.
                    if (!Utils.IsProd)
                    {
                        stopwatch.Stop();
                        Logger.Log("--------------------------------------------------------------------", Logger.LogType.Debug);
                        Logger.Log(String.Format("Total seconds for VPN connection: {0}", stopwatch.Elapsed.TotalSeconds), Logger.LogType.Debug);
                        Logger.Log("--------------------------------------------------------------------", Logger.LogType.Debug);
                    }

                    // The switch is forced on, so a connection started by auto-connect also shows
                    // as on.
                    IsBusy = false;
                    Status = ClientStatus.Connected;
                    IsFlicked = true;

                    // Fetches the server-side filter state after a fixed 5000 ms delay on a
                    // separate task, so the status update above is not held up.
                    Task.Factory.StartNew(() =>
                    {
                        //sleep 5 seconds before calling the filter
                        //just to make sure that the dashboard / openvpn is up and ready before calling
                        Thread.Sleep(5000);

                        var client = new RenmeLinClient();
                        try
                        {
                            Logger.Log("[GetFilter]: start", Logger.LogType.Debug);
                            client.GetFilter(Utils.SafeRestore("STORE_USER"), Utils.SafeRestore("STORE_PASS")).ContinueWith(task =>
                            {
                                Logger.Log("[GetFilter]: continue...", Logger.LogType.Debug);
                                // Only a completed call with a payload changes privacy:
                                // GlobalSwitch true turns privacy on, broadcasts the filters and
                                // starts streaming, and false turns it off.
                                if ((task.Status == TaskStatus.RanToCompletion)
                                    && task.Result.Result != null)
                                {
                                    if (task.Result.Result.GlobalSwitch)
                                    {
                                        IsPrivacy = true;
                                        Messenger.Default.Send(task.Result.Result.Filters);
                                        LaunchStreamClient();
                                    }
                                    else
                                    {
                                        IsPrivacy = false;
                                    }
                                }
                            });
                        }
                        catch (Exception e)
                        {
                            Logger.LogException(e, Logger.LogType.Warning);
                        }
                    });

                    if (IsFirstConnection)
                    {
                        IsFirstConnection = false;
                    }

                    break;

                case VPNStatus.None:

                    // During a country change the tunnel drop is expected, because Register
                    // follows, so the switch and busy state are left alone and only the status
                    // reads ChangingCountry.
                    if (isCountryChange)
                    {
                        Status = ClientStatus.ChangingCountry;
                    }
                    else
                    {
                        IsBusy = false;
                        IsFlicked = false;

                        // A non-positive remaining balance shows OutOfData instead of
                        // Disconnected; for example, LocalDataRemaining of 0 gives OutOfData.
                        if (RegisteredUser != null && RegisteredUser.LocalDataRemaining <= 0)
                            Status = ClientStatus.OutOfData;
                        else
                            Status = ClientStatus.Disconnected;
                    }
                    break;

                // The DNS proxy is stopped as soon as the tunnel starts going down.
                case VPNStatus.Disconnecting:
                    Task.Factory.StartNew(() => MaintenanceHelper.StopDnsProxy());
                    break;

                // An auth failure re-runs registration, so a fresh token and server list are
                // fetched while the status shows Connecting.
                case VPNStatus.AuthFailure:
                    IsBusy = true;
                    IsFlicked = true;
                    Status = ClientStatus.Connecting;
                    Register();
                    break;

                // Connecting marks the client busy and the switch on, even if the connection was
                // started without the user.
                case VPNStatus.Connecting:

                    IsBusy = true;
                    Status = ClientStatus.Connecting;

                    IsFlicked = true;

                    // The vigilant proxy covers traffic while the tunnel is not yet up (connecting,
                    // configuring, reconnecting).
                    if (IsVigilant)
                        BackgroundHelper.DoWork((s, args) => MaintenanceHelper.StartProxy());
                    break;

                // Configuring is shown to the user as Connecting, with the same proxy rule.
                case VPNStatus.Configuring:

                    IsBusy = true;
                    Status = ClientStatus.Connecting;
                    IsFlicked = true;
                    if (IsVigilant)
                        BackgroundHelper.DoWork((s, args) => MaintenanceHelper.StartProxy());
                    break;

                // Unlike Connecting and Configuring, a reconnect leaves IsFlicked as it was.
                case VPNStatus.Reconnecting:

                    IsBusy = true;
                    Status = ClientStatus.Connecting;
                    if (IsVigilant)
                        BackgroundHelper.DoWork((s, args) => MaintenanceHelper.StartProxy());
                    break;

                // An error ends the attempt: not busy, disconnected, switch off.
                case VPNStatus.Error:

                    IsBusy = false;
                    Status = ClientStatus.Disconnected;
                    IsFlicked = false;
                    break;
            }
        }

        /// <summary>
        /// Runs once the adapter is up. Without a registration it waits for the API to be
        /// reachable, then registers through ConnectionHelper; with an existing registration it
        /// resets the status and registers again at once.
        /// </summary>
        private void OnAdapterStarted()
        {
            IsAdapterChecked = true;
            Logger.Log("Adapter callback", Logger.LogType.Success);

            if (RegisteredUser == null)
            {
                // Wait for Api to be able to run call
                BackgroundHelper.DoWork((s, args) =>
                {
                    // Polls CanCallApi every 200 ms and logs every tenth pass, about every 2
                    // seconds; the loop has no limit and waits as long as CanCallApi returns
                    // false.
                    int i = 0;
                    while (!RenmeLinClient.CanCallApi())
                    {
                        if (i % 10 == 0)
                            Logger.Log("App still checking for IPs", Logger.LogType.Debug);
                        i++;
                        Thread.Sleep(200);
                    }
                    // Registers once the website answers; after three failed probes the status
                    // shows that there is no internet connection.
                    new ConnectionHelper(Register, OnConnectionError);
                    // Runs after ConnectionHelper has been created, starting the network monitor
                    // again when Wi-Fi auto-connect is on.
                    RestoreNetworkMonitor();
                });
            }
            else
            {
                // Existing registration data is kept while a fresh registration refreshes the
                // token and server list.
                Status = ClientStatus.Disconnected;
                IsBusy = false;
                IsRegistered = true;

                Register();
            }
        }

        /// <summary>
        /// Fetches the banner message for the stored account; AppMessage is replaced only when the
        /// call completes, and a faulted call leaves the old message in place.
        /// </summary>
        public void GetAppMessage()
        {
            new RenmeLinClient()
                .GetAppMessage(Utils.SafeRestore("STORE_USER"), Utils.SafeRestore("STORE_PASS"))
                .ContinueWith(task =>
                {
                    Logger.Log("[GetAppMessage]: continue...", Logger.LogType.Debug);
                    if (task.Status == TaskStatus.RanToCompletion)
                    {
                        AppMessage = task.Result.Result;
                    }
                });
        }

        /// <summary>
        /// When connected or connecting, the tunnel is dropped and registration redone for the new
        /// country on a worker; in every case a non-null selection is flagged as a country change
        /// and saved with the country list.
        /// </summary>
        public void OnSelectedCountryChanged()
        {
            if (Status == ClientStatus.Connected || Status == ClientStatus.Connecting)
            {
                // Disconnect and Register run in order on the same worker, so registration starts
                // only after the disconnect call returns.
                BackgroundHelper.DoWork((s, a) =>
                {
                    MaintenanceHelper.OpenVPNDisconnect();
                    Register();
                });
            }

            if (SelectedCountry != null)
            {
                Logger.Log("country changing", Logger.LogType.Debug);
                // Flags the change so the next None and register-complete events keep the UI
                // in the changing state.
                isCountryChange = true;

                BackgroundHelper.DoWork((s, a) =>
                {
                    // The selection and the list are saved together, so the next load can match
                    // the selection by Code in the stored list.
                    StorageHelper.SaveObject("STORE_SELECTED_COUNTRY", SelectedCountry);
                    StorageHelper.SaveObject("STORE_COUNTRIES", Countries);
                });
            }
        }

        /// <summary>
        /// Set by OnSelectedCountryChanged and cleared by ToggleConnCommand and OnRegisterComplete;
        /// while set, a None event and a register completion leave the switch and status in the
        /// changing state.
        /// </summary>
        private bool isCountryChange
        {
            get;
            set;
        }

        /// <summary>
        /// Starts the privacy stream on a worker: the shared client is created once with its two
        /// handlers, and GetStream is called only when the static stream flag is off, so repeated
        /// calls do not open a second stream.
        /// </summary>
        private void LaunchStreamClient()
        {
            BackgroundHelper.DoWork((e, args) =>
            {
                Logger.Log("LaunchStreamClient", Logger.LogType.Debug);
                if (streamClient == null)
                {
                    streamClient = new RenmeLinClient();
                    streamClient.OnStreamFailed += streamClient_OnStreamFailed;
                    streamClient.OnStreamTracked += client_OnStreamTracked;
                }

                if (!RenmeLinClient.IsStreamEnabled)
                    streamClient.GetStream(Utils.SafeRestore("STORE_USER"), Utils.SafeRestore("STORE_PASS"));
            });
        }

        /// <summary>
        /// Retries the stream after one second, and only while Status is Connected; each further
        /// failure schedules another retry the same way.
        /// </summary>
        void streamClient_OnStreamFailed(object sender, Exception e)
        {
            BackgroundHelper.DoWork((s, args) =>
            {
                Thread.Sleep(1000);
                if (Status == ClientStatus.Connected)
                    streamClient.GetStream(Utils.SafeRestore("STORE_USER"), Utils.SafeRestore("STORE_PASS"));
            });
        }

        /// <summary>
        /// Only clears the static flag also read by LaunchStreamClient; the shared client object
        /// and its handlers stay in place for the next launch.
        /// </summary>
        private void StopStreamClient()
        {
            RenmeLinClient.IsStreamEnabled = false;
        }

        /// <summary>
        /// Asks the API for a registration for the stored account and the selected country, and
        /// OnRegisterComplete handles the answer. With no stored username it opens the login window
        /// and waits for the login view model's event instead.
        /// </summary>
        public void Register()
        {
            Logger.Log("Registering ..... ", Logger.LogType.Debug);
            Status = ClientStatus.Registering;

            string username = Utils.SafeRestore("STORE_USER");

            // With no stored username, the login window is opened and the result later arrives
            // through LoginViewModel_OnRegisteredUserChanged.
            if (username == string.Empty)
            {
                Status = ClientStatus.Disconnected;

                ViewModelLocator locator = Application.Current.Resources["Locator"] as ViewModelLocator;
                // Detaching before attaching keeps exactly one subscription even when Register
                // runs several times before the user logs in.
                locator.BoardingViewModel.LoginViewModel.OnRegisteredUserChanged -= LoginViewModel_OnRegisteredUserChanged;
                locator.BoardingViewModel.LoginViewModel.OnRegisteredUserChanged += LoginViewModel_OnRegisteredUserChanged;

                Messenger.Default.Send<string, MainWindow>("MESS_OPENLOGIN");
            }
            else
            {
                // HACK - if SelectedCountry is null, fetch first available
                if (SelectedCountry == null)
                {
                    // Fallback order: the first known country, or when no list exists a fixed
                    // country with index 0, so SelectedCountry.Index below always has a value.
                    if (Countries != null)
                        SelectedCountry = Countries.FirstOrDefault();
                    else
                        SelectedCountry = new Country(0, "US", "United States");
                }

                // The result is handled on a thread-pool continuation, so OnRegisterComplete and
                // the setters it calls run off the UI thread.
                new RenmeLinClient()
                    .Register(username, Utils.SafeRestore("STORE_PASS"), SelectedCountry.Index)
                    .ContinueWith(task => OnRegisterComplete(task.Result));
            }

            // Recorded in both branches; OnRegisterComplete promotes it to registeredCountry only
            // on success.
            tempRegisteredCountry = SelectedCountry;
        }

        /// <summary>
        /// Handles a registration delivered by the login view model. It detaches itself so it runs
        /// once per subscription, then applies the registration much like the success path of
        /// OnRegisterComplete, but without updating registeredCountry, reloading preferences or
        /// waiting on a busy closest-server search before connecting.
        /// </summary>
        void LoginViewModel_OnRegisteredUserChanged(object sender, Registration e)
        {
            Logger.Log("On Registered user From LoginViewModel ..... ", Logger.LogType.Debug);

            IsBusy = false;
            ViewModelLocator locator = Application.Current.Resources["Locator"] as ViewModelLocator;
            locator.LoginViewModel.OnRegisteredUserChanged -= LoginViewModel_OnRegisteredUserChanged;

            RegisteredUser = e;
            IsRegistered = true;

            // A non-positive remaining balance shows OutOfData, otherwise Disconnected.
            if (RegisteredUser != null && RegisteredUser.LocalDataRemaining <= 0)
                Status = ClientStatus.OutOfData;
            else
                Status = ClientStatus.Disconnected;

            // Adds the "fastest server" choice as a country with index -1, only when the
            // registration lists at least one country. UpdateCountries sorts by Index, so with
            // indices 0 to 4 this entry sorts first.
            if (isClosestServerEnabled)
            {
                if (registeredUser.Countries != null
                    && registeredUser.Countries.Count > 0)
                    registeredUser.Countries.Add(new Country(-1, "CS", Strings.FastestAnyServer));
            }

            // When the fastest-server entry (index -1) is selected, the servers are ordered by
            // ping on a worker; the manager is marked ISBUSY first, and its SUCCESS event replaces
            // the server list and connects.
            if (RegisteredUser.FastestVPNServers != null
                && SelectedCountry != null
                && SelectedCountry.Index == -1)
            {
                ClosestServerManager.GetInstance().CurrentStatus = ClosestServerStatus.ISBUSY;

                BackgroundHelper.DoWork((s, args) =>
                {
                    ClosestServerManager.GetInstance().OrderByPing(RegisteredUser.FastestVPNServers);
                });
            }

            // Merges the registration's countries into the bound list on the UI thread and saves
            // them.
            UpdateCountries();

            Logger.Log("server IP: " + RegisteredUser.TargetIp, Logger.LogType.Limbo);

            // Connects straight away if auto-connect is on or the switch is on.
            if (App.IsAutoConnect || IsFlicked)
            {
                ConnectVPN();
            }
        }

        /// <summary>
        /// Callback used by ConnectionHelper when the website cannot be reached; it shows no
        /// internet connection and clears the busy state.
        /// </summary>
        void OnConnectionError()
        {
            Status = ClientStatus.NoInternetConnection;
            IsBusy = false;
        }
        /// <summary>
        /// Handles the API's registration answer. A FAILURE either signs the user out for an
        /// unconfirmed email or reopens login; success stores the registration, refreshes countries
        /// and preferences, and may connect; no answer at all is retried up to two times before a
        /// timeout is shown.
        /// </summary>
        void OnRegisterComplete(TBHttpResult<Registration> response)
        {
            Logger.Log("On register complete", Logger.LogType.Info);

            // A finished registration ends any country change; otherwise the status first falls
            // back to Disconnected and may be refined below.
            if (isCountryChange)
            {
                isCountryChange = false;
            }
            else
            {
                Status = ClientStatus.Disconnected;
            }
            IsBusy = false;


            if (response.Result != null)
            {
                // The API answered, so the count of failed calls in a row starts again.
                _registerCount = 0;
                Logger.Log("OnRegisterComplete Status: " + response.Result.Status, Logger.LogType.Info);

                if (response.Result.Status == "FAILURE")
                {
                    // Any failure turns the switch off before either path below.
                    IsFlicked = false;

                    // The message text decides the path: an unconfirmed email signs the user out
                    // and shows EmailUnverified.
                    if (response.Result.Message.Contains("Email has not been confirmed"))
                    {
                        Status = ClientStatus.EmailUnverified;
                        SignOutCommand.Execute(null);
                    }
                    else
                    {
                        ViewModelLocator locator = Application.Current.Resources["Locator"] as ViewModelLocator;
                        // The login view model's event brings the next registration back to
                        // LoginViewModel_OnRegisteredUserChanged, which detaches itself again.
                        locator.LoginViewModel.OnRegisteredUserChanged += LoginViewModel_OnRegisteredUserChanged;

                        Messenger.Default.Send<string, MainWindow>("MESS_OPENLOGIN");
                    }
                }
                else
                {
                    // The country this registration was requested for now counts as registered, so
                    // ToggleConnCommand can tell whether the selection has since changed.
                    if (tempRegisteredCountry != null)
                        registeredCountry = tempRegisteredCountry;

                    RegisteredUser = response.Result;

                    // A non-positive remaining balance shows OutOfData, otherwise Disconnected.
                    if (RegisteredUser != null && RegisteredUser.LocalDataRemaining <= 0)
                        Status = ClientStatus.OutOfData;
                    else
                        Status = ClientStatus.Disconnected;

                    // Same "fastest server" entry as in LoginViewModel_OnRegisteredUserChanged:
                    // index -1, added only when the country list is non-empty.
                    if (isClosestServerEnabled)
                    {
                        if (registeredUser.Countries != null
                            && registeredUser.Countries.Count > 0)
                            registeredUser.Countries.Add(new Country(-1, "CS", Strings.FastestAnyServer));
                    }

                    // With the fastest-server entry selected, ping ordering is started and the
                    // manager marked ISBUSY, which also holds back the ConnectVPN call below.
                    if (RegisteredUser.FastestVPNServers != null
                        && SelectedCountry != null
                        && SelectedCountry.Index == -1)
                    {
                        ClosestServerManager.GetInstance().CurrentStatus = ClosestServerStatus.ISBUSY;

                        BackgroundHelper.DoWork((s, args) =>
                        {
                            ClosestServerManager.GetInstance().OrderByPing(RegisteredUser.FastestVPNServers);
                        });
                    }

                    UpdateCountries();

                    ViewModelLocator locator = Application.Current.Resources["Locator"] as ViewModelLocator;
                    // Preferences are reloaded now that a registration exists.
                    locator.PreferencesViewModel.LoadSettings();

                    IsRegistered = true;

                    Logger.Log("server IP: " + RegisteredUser.TargetIp, Logger.LogType.Limbo);

                    // IF AUTOCONNECT, DONT LAUNCH CONNECTION IF COUNTRY CHANGE IN PROGRESS: SERVERS NO LONGER MATCHING
                    if ((App.IsAutoConnect || IsFlicked)
                        && ClosestServerManager.GetInstance().CurrentStatus != ClosestServerStatus.ISBUSY)
                    {
                        ConnectVPN();
                    }
                }
            }
            else
            {
                // Example: the first empty answer raises the count to 1 and retries, the second
                // raises it to 2 and retries, and the third finds 2 > 1, resets the count, turns
                // the switch off and reports TimeOutConnecting.
                if (_registerCount > 1)
                {
                    _registerCount = 0;
                    IsFlicked = false;
                    IsRegistered = false;
                    Status = ClientStatus.TimeOutConnecting;
                    Logger.Log("Timeout API", Logger.LogType.Error);
                }
                else
                {
                    // The default proxy is restored before each retry, so the next API call does
                    // not go through a leftover proxy setting.
                    MaintenanceHelper.RestoreDefaultProxy();

                    _registerCount++;

                    Register();
                }
            }
        }

        /// <summary>
        /// Stream data arrives on a background thread and is added to the bound collection through
        /// the UI dispatcher.
        /// </summary>
        void client_OnStreamTracked(object sender, TBHttpResult<StreamData> e)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => PrivacyCollection.AddStreamData(e.Result)));
        }

        /// <summary>
        /// Runs on the UI thread. Countries from the registration are merged by Code: new codes are
        /// added and renamed ones replaced in place. The list is then sorted by Index into a new
        /// collection, and the selection and list are saved on a worker.
        /// </summary>
        private void UpdateCountries()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                Logger.Log("UpdateCountries", Logger.LogType.Info);

                if (Countries == null)
                    Countries = new ObservableCollection<Country>();

                foreach (var country in RegisteredUser.Countries)
                {
                    var item = Countries.FirstOrDefault(a => a.Code == country.Code);
                    // An entry with the same Code and the same Name is left as it is.
                    if (item == null)
                        Countries.Add(country);
                    else if (country.Name != item.Name)
                    {
                        Logger.Log(String.Format("UpdateCountries {0} to {1}", item.Name, country.Name), Logger.LogType.Info);
                        var index = Countries.IndexOf(item);
                        Countries[index] = country;
                    }
                }

                // Sorting builds a new collection, and assigning it runs the Countries setter,
                // which re-points SelectedCountry to the matching Code. Example: indices 3, -1, 0
                // become -1, 0, 3.
                Countries = Countries.OrderBy(a => a.Index).ToObservableCollection();


                if (SelectedCountry == null)
                {
                    // Still null after re-sorting, so the registered country's Code is used to
                    // pick the selection.
                    SelectedCountry = Countries.FirstOrDefault(a => a.Code == registeredCountry.Code);
                }

                BackgroundHelper.DoWork((s, a) =>
                {
                    StorageHelper.SaveObject("STORE_SELECTED_COUNTRY", SelectedCountry);
                    StorageHelper.SaveObject("STORE_COUNTRIES", Countries);

                    // Saved on a worker and handed to the image helper, which is given the same
                    // list at load.
                    ImageHelper.GetInstance().Init(Countries);
                });
            });
        }

        /// <summary>
        /// Starts the tunnel when a server list is available and returns true; otherwise it
        /// registers first and returns false, and the register completion calls back here.
        /// </summary>
        public bool ConnectVPN()
        {
            if (CanConnect)
            {
                IsBusy = true;
                Status = ClientStatus.Connecting;

                // Outside production the stopwatch measures up to the Connected event, which
                // logs the elapsed seconds.
                if (!Utils.IsProd)
                {
                    // Reset before Start, so each attempt is timed from zero.
                    stopwatch.Reset();
                    stopwatch.Start();
                }
                
                // Reorders RegisteredUser.VPNServers in place before they are passed to the
                // connect call.
                ChangeNetworkConfiguration();

                // DNS filtering is requested only when it is supported and its mode is not Off,
                // the same test used for the DNS proxy on Connected.
                var intellibear = IntelliHelper.GetInstance().IntellibearSupported && IntelliHelper.GetInstance().GetMode() != DnsMode.Off;

                Logger.Log("Connecting with token", Logger.LogType.Debug);
                // The connect call runs on a separate task; progress and results come back through
                // OnVPNStatusChangedEvent.
                Task.Factory.StartNew(() => MaintenanceHelper.OpenVPNConnect(RegisteredUser.VPNServers, RegisteredUser.VPNToken, RegisteredUser.VPNToken, intellibear));

                return true;
            }
            else
            {
                Register();
            }

            return false;
        }

        /// <summary>
        /// Updates the remaining data for accounts whose FullVersion is not "1". The text after the
        /// first colon holds comma-separated read and write totals; for example "X:1500,2500" gives
        /// 1500 and 2500, a total of 4000.
        /// </summary>
        public void OnByteCountReceivedEvent(string byteCount)
        {
            if (RegisteredUser != null && (RegisteredUser.FullVersion != "1"))
            {
                var counts = byteCount.Substring(byteCount.IndexOf(':') + 1);
                var parts = counts.Split(',');

                var readCount = Int64.Parse(parts[0]);
                var writeCount = Int64.Parse(parts[1]);

                var totalByteCount = readCount + writeCount;

                // The limit is on growth since the last sample, in whole thousands of bytes, and
                // it is not divided by elapsed time. Example: previous 10,000,000 and new total
                // 30,000,000 give 20,000 > 15000, so the sample is dropped; it still becomes the
                // baseline, so the next sample is measured from it. Because the baseline starts
                // at 0, a first sample above about 15,000,000 bytes is dropped as well.
                if ((totalByteCount - totalPreviousByteCount) / 1000 > 15000) //15 mb/s
                {
                    Logger.Log(">>> speed too fast - filtering", Logger.LogType.Limbo);
                    totalPreviousByteCount = totalByteCount;
                    return;
                }

                // If DataAllowed does not parse, the limit stays 0, so any non-zero total leaves a
                // negative remainder and the account reads as out of data.
                long dataLimit = 0;
                long.TryParse(RegisteredUser.DataAllowed, out dataLimit);

                var remainingData = dataLimit - totalByteCount;
                // Example: a limit of 500,000,000 and a total of 600,000,000 give -100,000,000,
                // which is clamped to 0 and disconnects with the switch off.
                if (remainingData < 0)
                {
                    remainingData = 0;
                    this.Status = ClientStatus.OutOfData;
                    Logger.Log("Disconnect OutOfData", Logger.LogType.Debug);

                    Task.Factory.StartNew(() => MaintenanceHelper.OpenVPNDisconnect());
                    IsFlicked = false;
                }

                RegisteredUser.LocalDataRemaining = remainingData;
                totalPreviousByteCount = totalByteCount;

                // Tells the main window that the remaining-data figures have changed.
                Messenger.Default.Send<string, MainWindow>("MESS_DATA_ALLOWED");
            }
        }

        /// <summary>
        /// Remembers the server chosen for this network: in the current network configuration saved
        /// as STORE_NETWORK, and as "host;port;isUdp" text under a key built from the local IP
        /// captured at load.
        /// </summary>
        public void OnDefaultVPNChanged(VPNServer server)
        {
            if (NetworkHelper.CurrentConfiguration != null)
            {
                NetworkHelper.CurrentConfiguration.VPNServer = server;

                StorageHelper.SaveObject("STORE_NETWORK", NetworkHelper.CurrentConfiguration);
            }

            //in localsettings 
            var key = "Config-" + localIP;
            // The bool is written with its default text form; for example, port 1194 over UDP
            // gives "host;1194;True".
            var value = server.Host + ";" + server.Port + ";" + server.IsUdp;
            if (IsolatedStorageSettings.ApplicationSettings.Contains(key))
            {
                if (IsolatedStorageSettings.ApplicationSettings[key] != value)
                    IsolatedStorageSettings.ApplicationSettings[key] = value;
            }
            else
                IsolatedStorageSettings.ApplicationSettings.Add(key, value);

            IsolatedStorageSettings.ApplicationSettings.Save();
        }
        
        /// <summary>
        /// When the gateway MAC matches the last saved network, the server with the last used port
        /// and protocol is moved to the front of the list. If none matches, a new entry with the
        /// first server's host and that port and protocol is put in front. Failures delete
        /// STORE_NETWORK so the next call starts clean.
        /// </summary>
        private void ChangeNetworkConfiguration()
        {
            try
            {
                // HACK - if previous configuration matches the new one, order as last configuration so that the VPN reuses the same port
                var lastConfiguration = StorageHelper.GetObject<NetworkConfiguration>("STORE_NETWORK");
                // Every condition must hold: a saved and a current configuration, the same gateway
                // MAC, a saved server, and a non-empty server list.
                if (lastConfiguration != null
                    && NetworkHelper.CurrentConfiguration != null
                    && lastConfiguration.GatewayMAC == NetworkHelper.CurrentConfiguration.GatewayMAC
                    && lastConfiguration.VPNServer != null
                    && RegisteredUser.VPNServers.Count > 0)
                {
                    // Servers are matched on port and protocol only, not on host.
                    var item = RegisteredUser.VPNServers.FirstOrDefault(a => a.Port == lastConfiguration.VPNServer.Port
                        && a.IsUdp == lastConfiguration.VPNServer.IsUdp);
                    if (item != null)
                    {
                        RegisteredUser.VPNServers.Remove(item);
                        RegisteredUser.VPNServers.Insert(0, item);
                    }
                    else
                    {
                        RegisteredUser.VPNServers.Insert(0, new VPNServer { Host = RegisteredUser.VPNServers[0].Host, IsUdp = lastConfiguration.VPNServer.IsUdp, Port = lastConfiguration.VPNServer.Port });
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged, and the saved network configuration is deleted so the
                // same failure does not recur on the next connect.
                Logger.LogException(e, Logger.LogType.Warning);
                // fix corrupted setting
                try
                {
                    StorageHelper.DeleteObject("STORE_NETWORK");
                }
                catch (Exception ex1)
                {
                    Logger.LogException(ex1, Logger.LogType.Warning);
                }
            }
        }

        /// <summary>
        /// Starts the network monitor when Wi-Fi auto-connect is on; it never stops a running
        /// monitor.
        /// </summary>
        private void RestoreNetworkMonitor()
        {
            if (WifiAutoConnect)
                NetworkMonitor.GetInstance().Start();
        }
    }
}
