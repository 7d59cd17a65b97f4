/*
 * Runs the WPF application's startup and lifetime handling. The static constructor claims a named
 * semaphore before any App instance exists, so a second launch brings the running window forward
 * and exits. OnStartup restores the proxy, starts crash reporting and subscribes to power and
 * session events. OnAppStartup turns command-line switches into culture, static flags and stored
 * settings, then shows a splash window whose next window depends on whether a user is stored.
 * Suspend, resume and session end drive the main view model's connection toggle, and _reconnect
 * carries the suspend-time state over to resume.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using Microsoft.Win32;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

using HockeyApp;

using RenmeLin.Client.Lib;
using RenmeLin.Client.ViewModel;
using RenmeLin.Common;
using RenmeLin.Api;
using RenmeLin.Models;
using GalaSoft.MvvmLight.Threading;
using RenmeLin.Client.Views;

namespace RenmeLin.Client
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {

        /// <summary>
        /// Held in a static field for the process lifetime, which keeps the handle open so the name
        /// stays claimed while this instance runs.
        /// </summary>
        private static Semaphore _semaphore;
        /// <summary>
        /// Set at suspend only when the tunnel reports Connected, and cleared by the resume that
        /// acts on it, so only a suspend that interrupted a live connection leads to a reconnect.
        /// </summary>
        private bool _reconnect;
        /// <summary>
        /// True when this process created the named semaphore, which makes it the first running
        /// instance.
        /// </summary>
        private static bool _semaphoreCreated;

        /// <summary>
        /// Returns null if the Locator resource is missing or has another type; the handlers that
        /// dereference it sit inside try blocks.
        /// </summary>
        public ViewModelLocator Locator
        {
            get
            {
                return Resources["Locator"] as ViewModelLocator;
            }
        }

        /// <summary>
        /// Set only by the -autoconnect switch in OnAppStartup.
        /// </summary>
        public static bool IsAutoConnect = false;
        /// <summary>
        /// True only on a launch where the first-launch marker is absent from isolated storage
        /// settings.
        /// </summary>
        public static bool IsFirstLaunch = false;

        /// <summary>
        /// A static constructor runs before any App instance is created, so the duplicate check
        /// happens before startup events or windows.
        /// </summary>
        static App()
        {
            CreateAppInstance();
        }

        private static void CreateAppInstance()
        {
            try
            {
                // Initial count 0, maximum 1, named after the executing assembly; the out flag
                // reports whether this call created it, and that flag is the single-instance test,
                // since the semaphore is never waited on or released here.
                _semaphore = new Semaphore(0, 1, Assembly.GetExecutingAssembly().GetName().Name, out _semaphoreCreated);

                if (_semaphoreCreated)
                {
                    Logger.Log("app created", Logger.LogType.Info);
                }
                else
                {
                    var current = System.Diagnostics.Process.GetCurrentProcess();
                    // The .vshost suffix is stripped so a debugger-hosted run matches the plain
                    // process name, for example "App.vshost" becomes "App".
                    foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName(current.ProcessName.Replace(".vshost", "")))
                    {
                        if (process.Id != current.Id)
                        {
                            // Finds a top-level window by its title alone (no class name), then
                            // restores it and brings it to the foreground before this process
                            // quits.
                            var hw = WindowManager.FindWindow(null, "EvdaLix");
                            Logger.Log(string.Format("ShowWindow EvdaLix"), Logger.LogType.Info);
                            WindowManager.ShowWindow(hw, WindowShowStyle.ShowNormal);
                            Logger.Log(string.Format("SetForegroundWindow EvdaLix"), Logger.LogType.Info);
                            WindowManager.SetForegroundWindow(hw);
                            break;
                        }
                    }

                    Logger.Log(string.Format("Exit"), Logger.LogType.Info);
                    // Exit code -2 ends the duplicate even when no other process matched.
                    Environment.Exit(-2);
                }
            }
            catch { }
        }

        /// <summary>
        /// base.OnStartup raises the Startup event, so handlers attached to it run after the proxy
        /// restore and the crash-reporting start; StartHockeyApp is async void and is not awaited,
        /// so startup does not wait for crash upload.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            //Restore default Windows Proxy
            MaintenanceHelper.RestoreDefaultProxy();
            StartHockeyApp();
            base.OnStartup(e);

            // SystemEvents are static events, so these subscriptions keep the App referenced for
            // the rest of the process.
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            SystemEvents.SessionEnding += SystemEvents_SessionEnding;
        }

        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {

            try
            {
                Logger.Log("SessionEnding: " + e.Reason, Logger.LogType.Info);
                // ToggleConnCommand flips the connection, so it runs only while the switch is on;
                // otherwise a logoff would start a connection.
                if (Locator.MainViewModel.IsFlicked)
                {
                    Logger.Log(string.Format("SessionEnding: ToggleConnCommand.Execute"), Logger.LogType.Info);
                    Locator.MainViewModel.ToggleConnCommand.Execute(null);
                } 
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            
        }

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            try
            {
                Logger.Log("PowerModeChanged: " + e.Mode, Logger.LogType.Info);
                // Only Resume and Suspend are handled; other power modes fall through with just
                // the log entry.
                switch (e.Mode)
                {
                    case PowerModes.Resume:
                        if (this._reconnect)
                        {
                            Logger.Log("PowerModeChanged Connect", Logger.LogType.Info);
                            this._reconnect = false;
                            // The toggle runs on a thread-pool thread after a 5000 ms pause rather
                            // than on the UI dispatcher.
                            Task.Factory.StartNew((() =>
                            {
                                Thread.Sleep(5000);
                                Logger.Log("Restart TB...", Logger.LogType.Info);
                                Locator.MainViewModel.ToggleConnCommand.Execute(null);
                            }));
                        }

                        break;
                    case PowerModes.Suspend:
                        // A tunnel that is still Connecting at suspend is toggled off below but
                        // not marked for reconnect, because only Connected sets _reconnect.
                        VPNState state = MaintenanceHelper.GetOpenVPNState();
                        if (state.CurrentStatus == VPNStatus.Connected) this._reconnect = true;
                        // ToggleConnCommand flips the connection, so it runs only while the switch
                        // is on and the tunnel is not already Disconnecting; otherwise toggling
                        // would reverse that, or start a connection at suspend.
                        if (state.CurrentStatus != VPNStatus.Disconnecting && Locator.MainViewModel.IsFlicked)
                        {
                            Logger.Log("PowerModeChanged Disconnect", Logger.LogType.Info);
                            Locator.MainViewModel.ToggleConnCommand.Execute(null);
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void App_Deactivated(object sender, EventArgs e)
        {
            try
            {
                // With Window as the target type, MvvmLight delivers this string only to
                // recipients registered for string messages that are Window instances.
                Messenger.Default.Send<string, Window>("MESS_APP_OUTFOCUS");
            }
            catch { }
        }

        /// <summary>
        /// e.Handled is left false, so WPF's default handling of the exception continues after it
        /// is logged.
        /// </summary>
        void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Log("UnhandledException", Logger.LogType.Info);
            Logger.Log("#################################", Logger.LogType.Info);
            Logger.LogException(e.Exception, Logger.LogType.Error);
            Logger.Log("#################################", Logger.LogType.Info);
        }

        private void OnAppStartup(object sender, StartupEventArgs e)
        {
            // Captures the UI dispatcher; it runs first, on the UI thread, before any code that
            // marshals through DispatcherHelper.
            DispatcherHelper.Initialize();
            Utils.IsGodModeUnlocked = false;

            if (Utils.IsProd == false)
            {
                Logger.InitializeConsole();
            }
            Logger.Log("application started", Logger.LogType.Init);
            Logger.Log("Version: " + Assembly.GetEntryAssembly().GetName().Version.ToString(), Logger.LogType.Info);
            Logger.Log("Beta: " + AutoUpdater.IsBeta, Logger.LogType.Info);
            Logger.Log("Intellibear Supported: " + IntelliHelper.GetInstance().IntellibearSupported, Logger.LogType.Init);

            // The application ends when the main window closes rather than when the last window
            // closes.
            Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            Deactivated += App_Deactivated;
            
            if (e.Args != null && e.Args.Length > 0)
            {
                if (e.Args.Contains("-lang"))
                {
                    Logger.Log("-lang", Logger.LogType.Init);
                    // The culture name is the argument after the switch, for example "-lang fr-FR"
                    // sets both UI and formatting culture to fr-FR; a trailing "-lang" with
                    // nothing after it is ignored.
                    var index = e.Args.ToList().IndexOf("-lang");
                    if (e.Args.Length > index + 1)
                    {
                        string lang = e.Args[index + 1];
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
                        Thread.CurrentThread.CurrentCulture = new CultureInfo(lang);
                    }
                }

                if (e.Args.Contains("-autoconnect"))
                {
                    Logger.Log("-autoconnect", Logger.LogType.Init);
                    App.IsAutoConnect = true;
                }

                if (e.Args.Contains("-tcp"))
                {
                    Logger.Log("force TCP", Logger.LogType.Init);
                    MaintenanceHelper.OpenVPNForceTCP(true);
                }

                // The three log switches are checked in the order error, info, verbose, so if
                // several are given the last one checked wins, for example error plus verbose
                // gives Verbose.
                if (e.Args.Contains("-intellibear-error"))
                {
                    Logger.Log("intellibear-error", Logger.LogType.Init);
                    IntelliHelper.GetInstance().DnsLog = DnsLog.Error;
                }
                if (e.Args.Contains("-intellibear-info"))
                {
                    Logger.Log("intellibear-info", Logger.LogType.Init);
                    IntelliHelper.GetInstance().DnsLog = DnsLog.Info;
                }
                if (e.Args.Contains("-intellibear-verbose"))
                {
                    Logger.Log("intellibear-verbose", Logger.LogType.Init);
                    IntelliHelper.GetInstance().DnsLog = DnsLog.Verbose;
                }

            }

            // Copies the thread's culture into the process defaults so threads started later, such
            // as the resume task, format and localize the same way.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentUICulture;

            Logger.Log("Lang: " + Thread.CurrentThread.CurrentUICulture.Name, Logger.LogType.Init);

            try
            {
                bool reset = false;
                // Reset clears file storage, cache, settings and preferences before anything below
                // reads them, so the marker check that follows finds nothing and IsFirstLaunch
                // becomes true.
                if ((e.Args != null && e.Args.Contains("-reset")) || reset)
                {
                    Logger.Log("reset", Logger.LogType.Init);
                    StorageHelper.DeleteAll();
                    CacheManager.GetInstance().Clear();
                    IsolatedStorageSettings.ApplicationSettings.Clear();
                    IsolatedStorageSettings.ApplicationSettings.Save();
                    Locator.PreferencesViewModel.Reset();
                }
                
                if (e.Args != null && e.Args.Contains("-uitest"))
                {
                    // A bare -uitest, or a following value that Enum.TryParse rejects, leaves the
                    // mode at OAuth; Enum.TryParse also accepts numeric strings.
                    Utils.UITestMode = UITestMode.OAuth;
                    var index = Array.IndexOf(e.Args, "-uitest");
                    if (e.Args.Length > index + 1)
                    {
                        UITestMode result;
                        if (Enum.TryParse(e.Args[index + 1], out result))
                        {
                            Utils.UITestMode = result;
                        }
                    }
                }

                if (e.Args != null && e.Args.Contains("-auto-login"))
                {
                    var index = Array.IndexOf(e.Args, "-auto-login");
                    // Needs two values after the switch, for example "-auto-login user pass" at
                    // index 0 needs Length greater than 2; with fewer the switch is ignored.
                    if (e.Args.Length > index + 2)
                    {
                        Utils.SafeSave("STORE_USER", e.Args[index + 1]);
                        Utils.SafeSave("STORE_PASS", e.Args[index + 2]);
                    }
                }

                // Checked before Add because Add on an existing key throws; the marker is saved
                // immediately so only this launch counts as first.
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("firstlaunchv2.0.11"))
                {
                    IsFirstLaunch = true;
                    IsolatedStorageSettings.ApplicationSettings.Add("firstlaunchv2.0.11", true);
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
                // Both possible next windows are constructed here and handed to the splash,
                // choosing main when a stored user key exists and onboarding otherwise.
                SplashscreenWindow splash = new SplashscreenWindow();
                if (IsolatedStorageSettings.ApplicationSettings.Contains("STORE_USER"))
                {
                    splash.NextWindow = new MainWindow();
                }
                else
                {
                    splash.NextWindow = new OnBoardingWindow();
                }
                splash.Show();

            }
            catch (Exception ex)
            {
                // Any failure above wipes stored data and ends the app, whose window may not have
                // been shown, so that a relaunch starts clean.
                Logger.Log("APP LAUNCH : Have to delete ISO", Logger.LogType.Init);
                Logger.LogException(ex);
                // Clearing settings and storage is tried first; if that throws, the whole isolated
                // store for the user, domain and assembly scope is removed instead.
                try
                {
                    StorageHelper.DeleteAll();
                    IsolatedStorageSettings.ApplicationSettings.Clear();
                    IsolatedStorageSettings.ApplicationSettings.Save();
                    Logger.Log("APP LAUNCH : ISO delete 1 succeeded, try signing in the app - relaunching it - if this happens again let me know", Logger.LogType.Init);
                }
                catch (Exception es1)
                {
                    Logger.Log("APP LAUNCH : ISO delete failed, trying method 2", Logger.LogType.Init);
                    Logger.LogException(es1);
                    try
                    {
                        IsolatedStorageFile.Remove(
                                            IsolatedStorageScope.User |
                                            IsolatedStorageScope.Domain |
                                            IsolatedStorageScope.Assembly
                                        );
                    }
                    catch (Exception es1s)
                    {
                        Logger.LogException(es1s);
                    }
                }
                // Shutdown is requested whatever the cleanup outcome.
                Shutdown();
            }

            // Setup RenmeLinClient
            RenmeLinClient.Init();
        }

        /// <summary>
        /// Being async void, it returns to OnStartup at the first await and finishes later on the
        /// captured context; the try block keeps any failure from escaping.
        /// </summary>
        private async void StartHockeyApp()
        {
            try
            {
                Logger.Log("Configure HockeyApp", Logger.LogType.Init);
                var contact = Utils.SafeRestore("STORE_USER");
                // A blank or missing stored user falls back to "unknown" as both contact fields.
                if (string.IsNullOrWhiteSpace(contact))
                {
                    contact = "unknown";
                }
                HockeyClient.Current.Configure("YOUR_HOCKEYAPP_APP_ID").SetContactInfo(contact, contact);
                var hockeyClient = HockeyClient.Current as HockeyClient;
                // The pending crash file count is logged before the stored crashes are sent.
                IEnumerable<string> crashes = await hockeyClient.GetCrashFileNamesAsync();
                Logger.Log("Nb crashes: " + crashes.Count(), Logger.LogType.Init);
                await HockeyClient.Current.SendCrashesAsync(true);

            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message, Logger.LogType.Info);
            }
        }
    }
}
