/*
 * Runs a step-by-step network diagnosis for the client and lets the user upload the resulting
 * logs. PlayScenario is a state machine on _scenarioStep. Each step either advances at once
 * through PlayNext or starts asynchronous work, such as a console trace, a file download or a
 * tunnel toggle; that work's completion handler, a timer or OnVPNStatusChangedEvent then calls
 * PlayNext. Every message goes through SendLog to the logger, to Messenger listeners as a
 * DiagnoseLog and to a diagnostic file, which the loaded command empties and GenerateReport reads
 * back. Results collect in DiagnoseItems, the last step gathers conflicting apps for
 * UninstallCommand, and SendDiagnoseMail zips and uploads every log file.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RenmeLin.Client.Ress;
using RenmeLin.Common;
using RenmeLin.Models;
using System.IO;
using System.ComponentModel;
using RenmeLin.Client.Lib;
using RenmeLin.Api;
using GalaSoft.MvvmLight.Threading;
using GalaSoft.MvvmLight.Messaging;
using System.IO.Packaging;
using System.Net.Cache;

namespace RenmeLin.Client.ViewModel
{
    /// <summary>
    /// Each settable property raises RaisePropertyChanged only when its value really changes.
    /// Members are touched from the UI thread and also from timer, download and background
    /// callbacks.
    /// </summary>
    public class DiagnoseViewModel : ViewModelBase
    {



        #region Members

        /// <summary>
        /// Shows the view the current stage: Connecting, Tracing, Downloading, Stop or Error as
        /// each step runs. PlayNext and DiagnoseSpeedTest do nothing while it is Completed.
        /// </summary>
        DiagnoseStatus _status = DiagnoseStatus.Stop;
        /// <summary>
        /// Sets the speed-test download size; its int value is the MB count put into the URL. It
        /// starts at Small and grows through NextSpeedSize while downloads finish too quickly.
        /// </summary>
        SpeedFileSize _currentSize = SpeedFileSize.Small;
        /// <summary>
        /// Holds the measurements for the tunnel (step 8) and for the plain connection (step 2).
        /// Both are cleared each time the view loads and read together in the conclusion.
        /// </summary>
        SpeedTest _renmelinSpeedTest = new SpeedTest("TB");
        SpeedTest _localSpeedTest = new SpeedTest("Local");
        /// <summary>
        /// This is a plain List, so Add raises no notification. The view is refreshed only by the
        /// explicit RaisePropertyChanged("DiagnoseItems") calls.
        /// </summary>
        List<DiagnoseItem> _diagnoseItems = new List<DiagnoseItem>();

        // const
        private const string URL_SPEED_TEST = "http://cachefly.cachefly.net/{0}mb.test?random={1}";
        /// <summary>
        /// The speed-test download is written to this file in the application data folder and
        /// deleted after each successful download.
        /// </summary>
        private const string TEST_FILE_NAME = "speed.test";
        /// <summary>
        /// Public so listeners can match the property name that DiagnosticProgress raises.
        /// </summary>
        public const string PropertyDiagnosticProgress = "DiagnosticProgress";
        /// <summary>
        /// A download that takes less than this many seconds is repeated with the next larger file,
        /// so the measurement covers a long enough time.
        /// </summary>
        private const int MIN_DOWNLOAD_SECS = 10;
        /// <summary>
        /// Upper limit on the copy buffer used when zipping logs.
        /// </summary>
        private const long BUFFER_SIZE = 4096;
        /// <summary>
        /// Set once a speed test settles on a size. The later tunnel test then downloads once at
        /// that size instead of growing again.
        /// </summary>
        bool _lockCurrentSize;
        /// <summary>
        /// Index of the step PlayScenario runs next. Steps 0 to 9 are checks; any higher value runs
        /// the conclusion, which resets the index to 0.
        /// </summary>
        int _scenarioStep;
        int _diagnosticProgress;
        /// <summary>
        /// Counts AuthFailure events during a connect attempt; see OnVPNStatusChangedEvent.
        /// </summary>
        int _waitingTB;
        /// <summary>
        /// Set by StopDiagnoseCommand. PlayScenario clears it on its next entry and stops, and the
        /// console, download and connectivity callbacks check it so they can stop early.
        /// </summary>
        bool _cancel;

        /// <summary>
        /// Saved DNS log level to restore. It is captured at construction and again before step 6
        /// switches to Verbose, and written back by step 7, an Error event and the unloaded
        /// command.
        /// </summary>
        DnsLog _oldDnsLog;

        bool isBusy = false;
        /// <summary>
        /// True while a diagnosis or a report upload runs. Every PlayScenario entry sets it; the
        /// conclusion, the UI-test path and the upload's finally block clear it.
        /// </summary>
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                if (isBusy != value)
                {
                    this.isBusy = value;
                    RaisePropertyChanged("IsBusy");
                }
            }
        }

        bool sendReport = false;
        /// <summary>
        /// Guards SendDiagnoseMail: while it is true, a new send is ignored. It stays true after a
        /// successful upload and returns to false on failure or when the view loads.
        /// </summary>
        public bool SendReport
        {
            get { return sendReport; }
            set
            {
                if (sendReport != value)
                {
                    this.sendReport = value;
                    RaisePropertyChanged("SendReport");
                }
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Index of the last finished step, set by PlayNext before it increments. For example,
        /// moving from step 3 to step 4 sets it to 3, and the last value in a full run is 9.
        /// </summary>
        public int DiagnosticProgress
        {
            get
            {
                return _diagnosticProgress;
            }
            set
            {
                if (_diagnosticProgress != value)
                {
                    _diagnosticProgress = value;
                    this.RaisePropertyChanged(PropertyDiagnosticProgress);
                }
            }
        }

        public DiagnoseStatus Status
        {
            get { return _status; }
            set
            {
                if (_status != value)
                {
                    _status = value;
                    RaisePropertyChanged("Status");
                }
            }
        }

        public SpeedFileSize CurrentSize
        {
            get { return _currentSize; }
            set
            {
                if (_currentSize != value)
                {
                    _currentSize = value;
                    RaisePropertyChanged("CurrentSize");
                }
            }
        }

        int _progress;
        /// <summary>
        /// Percent done of the current speed-test download, 0 to 100 as WebClient reports it. It is
        /// reset to 0 when the download ends.
        /// </summary>
        public int Progress
        {
            get { return _progress; }
            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    RaisePropertyChanged("Progress");
                }
            }
        }


        public SpeedTest RenmeLinSpeedTest
        {
            get { return _renmelinSpeedTest; }
            set
            {
                if (_renmelinSpeedTest != value)
                {
                    _renmelinSpeedTest = value;
                    RaisePropertyChanged("RenmeLinSpeedTest");
                }
            }
        }


        public SpeedTest LocalSpeedTest
        {
            get { return _localSpeedTest; }
            set
            {
                if (_localSpeedTest != value)
                {
                    _localSpeedTest = value;
                    RaisePropertyChanged("LocalSpeedTest");
                }
            }
        }

        public List<DiagnoseItem> DiagnoseItems
        {
            get { return _diagnoseItems; }
            set
            {
                if (_diagnoseItems != value)
                {
                    _diagnoseItems = value;
                    RaisePropertyChanged("DiagnoseItems");
                }
            }
        }

        string _userMessage;
        /// <summary>
        /// Free text the user adds to the report; it is sent as an empty string when null.
        /// </summary>
        public string UserMessage
        {
            get { return _userMessage; }
            set
            {
                if (_userMessage != value)
                {
                    _userMessage = value;
                    RaisePropertyChanged("UserMessage");
                }
            }
        }

        /// <summary>
        /// Read from the application resources on every access; the as cast gives null if the
        /// resource is not a ViewModelLocator. Through it the steps reach MainViewModel's tunnel
        /// state and commands.
        /// </summary>
        public ViewModelLocator Locator
        {
            get { return Application.Current.Resources["Locator"] as ViewModelLocator; }
        }

        List<RenmeLin.Models.App> lstConflicts;
        /// <summary>
        /// Filled by the conclusion from DiagnoseUtils.GetConflictApps. UninstallCommand loops over
        /// it, so a run must have finished before that command is used.
        /// </summary>
        public List<RenmeLin.Models.App> LstConflicts
        {
            get { return lstConflicts; }
            set
            {
                if (lstConflicts != value)
                {
                    lstConflicts = value;
                    RaisePropertyChanged("LstConflicts");
                }
            }
        }

        /// <summary>
        /// Rebuilt on each read from LstConflicts, and empty when that list is null. It has no
        /// backing field, so UninstallCommand raises its change itself.
        /// </summary>
        public List<RenmeLin.Models.App> LstNotUninstalled
        {
            get
            {
                if (LstConflicts != null)
                {
                    return LstConflicts.Where(a => !a.IsUninstalled).ToList();
                }
                else
                {
                    return new List<RenmeLin.Models.App>();
                }
            }
        }

        string _report;
        /// <summary>
        /// GenerateReport fills it with the whole diagnostic file.
        /// </summary>
        public string Report
        {
            get { return _report; }
            set
            {
                if (_report != value)
                {
                    _report = value;
                    RaisePropertyChanged("Report");
                }
            }
        }

        /// <summary>
        /// Assigned in the constructor for the view to bind to.
        /// </summary>
        public RelayCommand OnMainViewLoadedCommand { get; set; }
        public RelayCommand OnMainViewUnLoadedCommand { get; set; }
        public RelayCommand UninstallCommand { get; set; }
        public RelayCommand GetHelpOnlineCommand { get; set; }
        public RelayCommand StartDiagnoseCommand { get; set; }
        public RelayCommand StopDiagnoseCommand { get; set; }
        public RelayCommand SendReportCommand { get; set; }
        public RelayCommand UpgradeCommand { get; set; }



        #endregion

        #region Ctor

        public DiagnoseViewModel()
        {
            // Baseline DNS log level. The unloaded command restores it even when no run has
            // changed it.
            _oldDnsLog = IntelliHelper.GetInstance().DnsLog;

            // Unloading empties the results, rewinds to step 0 so the next run starts from the
            // beginning, and puts back the saved DNS log level.
            OnMainViewUnLoadedCommand = new RelayCommand(() =>
            {
                DiagnoseItems.Clear();
                _scenarioStep = 0;
                Status = DiagnoseStatus.Stop;
                IntelliHelper.GetInstance().DnsLog = _oldDnsLog;
            });

            // Loading resets both speed tests, the results, the cancel flag and the report guard.
            // It deletes the diagnostic file so the file holds only the coming run; File.Delete
            // does nothing when the file is absent.
            OnMainViewLoadedCommand = new RelayCommand(() =>
            {

                RenmeLinSpeedTest.Clear();
                LocalSpeedTest.Clear();
                DiagnoseItems.Clear();
                _cancel = false;
                SendReport = false;
                IsBusy = false;
                File.Delete(GetDiagnosticFile());

            });

            // Tries to uninstall each conflicting app and records the outcome on the app and in
            // the log. It then tells listeners whether any app is still installed.
            UninstallCommand = new RelayCommand(() =>
            {
                foreach (var app in LstConflicts)
                {
                    app.IsUninstalled = DiagnoseUtils.UninstallApp(app);
                    SendLog(string.Format("App :{0} - Uninstalled: {1}", app.Name, app.IsUninstalled));
                }

                if (LstConflicts.Any(a => !a.IsUninstalled))
                {
                    // LstNotUninstalled raises no notification of its own, so its change is raised
                    // here before the failure message.
                    RaisePropertyChanged("LstNotUninstalled");
                    Messenger.Default.Send("DIAGNOSE_UNINSTALL_FAILED");
                }
                else
                {
                    Messenger.Default.Send("DIAGNOSE_UNINSTALL_COMPLETE");
                }

            });

            GetHelpOnlineCommand = new RelayCommand(() => Utils.LaunchBrowser("http://help.evdalix.com/"));

            // Starts the scenario at _scenarioStep, which is 0 after an unload or a completed run.
            StartDiagnoseCommand = new RelayCommand(() =>
            {
                PlayScenario();
            });

            // Only sets the flag: the running step stops at its next check, and PlayScenario
            // clears the flag the next time it is entered.
            StopDiagnoseCommand = new RelayCommand(() =>
            {
                _cancel = true;
                Messenger.Default.Send("DIAGNOSE_CLOSE");
            });

            SendReportCommand = new RelayCommand(() => SendDiagnoseMail());
            // Requests a token with the stored credentials. When the call ends without an
            // exception and returns a non-empty result, it opens the account change page on the
            // base website with that token. task.Exception is checked first so task.Result is
            // never read on a faulted task, where it would throw.
            UpgradeCommand = new RelayCommand(() =>
                {
                    var renmeLinClient = new RenmeLinClient();
                    renmeLinClient.GetDeepLinkToken(Utils.SafeRestore("STORE_USER"), Utils.SafeRestore("STORE_PASS")).ContinueWith(task =>
                        {
                            if (task.Exception == null && task.Result != null && task.Result.Result.ToString() != string.Empty)
                            {
                                Utils.LaunchBrowser(string.Format(Utils.GetBaseWebsite() + "account/change.html?token={0}", task.Result.Result.ToString()));
                            }
                        });

                });

        }
        #endregion

        #region Methods
        /// <summary>
        /// Reacts to tunnel status changes raised elsewhere and resumes the scenario when a step is
        /// waiting on one. The timers here raise Elapsed on a thread-pool thread, so PlayNext then
        /// runs off the UI thread.
        /// </summary>
        public void OnVPNStatusChangedEvent(VPNStatus status)
        {

            switch (status)
            {

                case VPNStatus.Connected:
                    if (_scenarioStep == 6)
                    {
                        // Only step 6, which turns the tunnel on, reacts to a connect, moving on
                        // after 2 seconds. The timer repeats by default, so it is stopped at its
                        // first tick to advance exactly once.
                        var localTimer = new System.Timers.Timer();
                        localTimer.Interval = 2000;
                        localTimer.Elapsed += (s, args) =>
                        {
                            localTimer.Stop();
                            PlayNext();
                        };
                        localTimer.Start();
                        return;
                    }
                    break;

                case VPNStatus.None:
                    // Any None event advances after 5 seconds, whatever the step. This ends step 0
                    // after it turns the tunnel off, and ends a step after a fourth auth failure
                    // turns the tunnel off.
                    var timer = new System.Timers.Timer();
                    timer.Interval = 5000;
                    timer.Elapsed += (s, args) =>
                    {
                        timer.Stop();
                        PlayNext();
                    };
                    timer.Start();
                    break;

                case VPNStatus.AuthFailure:
                    // The first three failures are ignored (counter 0, 1, 2). The fourth turns the
                    // tunnel off if it is on, whose None event then moves past the step, or else
                    // moves past it at once.
                    if (_waitingTB < 3)
                    {
                        _waitingTB++;
                        return;
                    }
                    SendLog("EvdaLix connection Error");
                    if (Locator.MainViewModel.IsFlicked)
                    {
                        Locator.MainViewModel.ToggleConnCommand.Execute(null);
                    }
                    else
                    {
                        PlayNext();
                    }
                    break;
                // Puts back the DNS level that step 6 raised and advances at once.
                case VPNStatus.Error:
                    SendLog("EvdaLix connection Error");
                    IntelliHelper.GetInstance().DnsLog = _oldDnsLog;
                    PlayNext();
                    break;
            }
        }

        /// <summary>
        /// Reads the diagnostic file into Report. The file holds every line SendLog appended since
        /// the view last loaded.
        /// </summary>
        public void GenerateReport()
        {
            var reportPath = GetDiagnosticFile();
            Report = File.ReadAllText(reportPath);
        }

        /// <summary>
        /// Runs the step numbered _scenarioStep. A step that finishes at once calls PlayNext
        /// itself; a step that starts asynchronous work leaves PlayNext to its callback, so the
        /// recursion goes only as deep as a run of back-to-back synchronous steps. Most exceptions
        /// thrown while a step starts are caught and logged, and the scenario moves on.
        /// </summary>
        void PlayScenario()
        {

            IsBusy = true;

            // A pending stop ends the chain here and the flag is cleared. _scenarioStep is left
            // unchanged.
            if (_cancel)
            {
                _cancel = false;
                return;
            }

            SendLog("Step: " + _scenarioStep);

            // In UI-test mode no step runs; completion is announced at once with whatever items
            // the list already holds.
            if (Utils.UITestMode.HasValue)
            {
                SendLog("UI-TEST");
                Messenger.Default.Send("DIAGNOSE_COMPLETED");
                RaisePropertyChanged("DiagnoseItems");
                IsBusy = false;
                return;
            }

            switch (_scenarioStep)
            {

                //========================================
                // Check User Auth and infos
                //========================================
                case 0:

                    // Logs version and network configuration before anything changes the tunnel.
                    GetInfo();

                    // A running tunnel is turned off so the local trace and speed test measure the
                    // plain connection; the None event then advances. Otherwise the step
                    // advances at once.
                    if (Locator.MainViewModel.IsFlicked)
                    {
                        Locator.MainViewModel.ToggleConnCommand.Execute(null);
                    }
                    else
                    {
                        PlayNext();
                    }

                    break;


                //========================================
                // Trace local
                //========================================
                case 1:
                    // TraceConnectivity only starts the trace, so the good item is added as soon
                    // as the trace starts, and cmd_Exited advances once the console ends. Only an
                    // exception while starting marks the step bad.
                    try
                    {
                        TraceConnectivity();
                        DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescTraceLocal, Strings.DiagnoseGoodTraceLocal));
                    }
                    catch (Exception e)
                    {
                        DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescTraceLocal, Strings.DiagnoseBadTraceLocal, true));
                        SendLog(string.Format("Exception: {0}", e.Message));
                        PlayNext();
                    }

                    break;

                //========================================
                // Speedtest local
                //========================================
                case 2:

                    try
                    {
                        // The download's completion handler advances. No item is added here; the
                        // speed result goes into the conclusion.
                        DiagnoseSpeedTest(LocalSpeedTest);

                    }
                    catch (Exception e)
                    {
                        SendLog(string.Format("Exception: {0}", e.Message));
                        PlayNext();
                    }

                    break;

                //========================================
                // Connectivity Test
                //========================================
                case 3:
                    try
                    {
                        // DiagnoseConnectivity adds its own item and advances from inside its
                        // background work.
                        DiagnoseConnectivity();
                    }
                    catch (Exception e)
                    {
                        DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescTBConnectivity, Strings.DiagnoseBadTBConnectivity, true));
                        SendLog(string.Format("Exception: {0}", e.Message));
                        PlayNext();
                    }
                    break;

                //========================================
                // Driver Installed
                //========================================
                case 4:

                    try
                    {
                        // Synchronous check of the network device. Both branches add an item and
                        // advance here.
                        if (MaintenanceHelper.DeviceExists())
                        {
                            DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescTBConnect, Strings.DiagnoseGoodTBConnect));
                            SendLog(string.Format("Driver available"));
                        }

                        else
                        {
                            DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescTBConnect, Strings.DiagnoseBadTBConnect, true));
                            SendLog(string.Format("Driver not available"));
                        }

                        PlayNext();

                    }
                    catch (Exception e)
                    {
                        DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescTBConnect, Strings.DiagnoseBadTBConnect, true));
                        SendLog(string.Format("Exception: {0}", e.Message));
                        PlayNext();
                    }
                    break;

                //========================================
                // Data Available
                //========================================
                case 5:

                    try
                    {
                        // A missing RegisteredUser throws here and lands in the catch as a bad
                        // data item. Remaining data is shown in MB by dividing by 1024*1024; for
                        // example 5,242,880 gives 5.
                        if (Locator.MainViewModel.RegisteredUser.LocalDataRemaining > 0)
                        {

                            // A FullVersion of "1" marks an unlimited account, so no amount is
                            // shown.
                            if (Locator.MainViewModel.RegisteredUser.FullVersion == "1")
                            {
                                DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescTBData, Strings.DiagnoseGoodTBDataUnlimited));
                                SendLog(string.Format("Unlimited Data"));
                            }
                            else
                            {
                                DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescTBData, string.Format(Strings.DiagnoseGoodTBData, Locator.MainViewModel.RegisteredUser.LocalDataRemaining / (1024 * 1024))));
                                SendLog(string.Format("Data available: {0} MB", Locator.MainViewModel.RegisteredUser.LocalDataRemaining / (1024 * 1024)));
                            }

                        }
                        else
                        {
                            DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescTBData, Strings.DiagnoseBadTBData, true));
                            SendLog(string.Format("Out of free data"));
                        }

                        PlayNext();
                    }
                    catch (Exception e)
                    {
                        DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescTBData, Strings.DiagnoseBadTBData, true));
                        SendLog(string.Format("Exception: {0}", e.Message));
                        PlayNext();
                    }

                    break;

                //========================================
                // Connect EvdaLix
                //========================================
                case 6:

                    // Turns the tunnel on only when it is off. If MainViewModel then reports
                    // Connecting or Registering, a later Connected, AuthFailure or Error event
                    // advances. Any other status means the attempt did not start, so the step is
                    // skipped.
                    if (!Locator.MainViewModel.IsFlicked)
                    {
                        Status = DiagnoseStatus.Connecting;
                        _oldDnsLog = IntelliHelper.GetInstance().DnsLog;
                        IntelliHelper.GetInstance().DnsLog = DnsLog.Verbose;
                        // Each connect attempt gets its own grace of three auth failures.
                        _waitingTB = 0;
                        Locator.MainViewModel.ToggleConnCommand.Execute(null);

                        if (Locator.MainViewModel.Status == ClientStatus.Connecting || Locator.MainViewModel.Status == ClientStatus.Registering)
                        {
                            SendLog("Start EvdaLix...");
                        }
                        else
                        {
                            SendLog("ClientStatus: " + Locator.MainViewModel.Status);
                            PlayNext();
                        }
                    }
                    else
                    {
                        PlayNext();
                    }

                    break;

                //========================================
                // Trace EvdaLix
                //========================================
                case 7:

                    try
                    {

                        // Step 6's verbose DNS logging ends here, whether or not the tunnel came
                        // up.
                        IntelliHelper.GetInstance().DnsLog = _oldDnsLog;

                        // The tunnel trace runs only if the tunnel is now on; otherwise the step
                        // is skipped and no item is added.
                        if (Locator.MainViewModel.IsFlicked)
                        {
                            TraceConnectivity();
                            DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescTraceTB, Strings.DiagnoseGoodTraceTB));
                        }
                        else
                        {
                            SendLog("EvdaLix not connected");
                            PlayNext();
                        }
                    }
                    catch (Exception e)
                    {
                        DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescTraceTB, Strings.DiagnoseBadTraceTB, true));
                        SendLog(string.Format("Exception: {0}", e.Message));
                        PlayNext();
                    }

                    break;

                //========================================
                // Speedtest
                //========================================
                case 8:
                    try
                    {

                        // Once step 2 has finished a download, _lockCurrentSize is set, so this
                        // test does a single download at the size chosen there.
                        if (Locator.MainViewModel.IsFlicked)
                        {
                            DiagnoseSpeedTest(RenmeLinSpeedTest);
                        }
                        else
                        {
                            SendLog("EvdaLix not connected");
                            PlayNext();
                        }

                    }
                    catch (Exception e)
                    {
                        SendLog(string.Format("Exception: {0}", e.Message));
                        PlayNext();
                    }

                    break;

                //========================================
                // Config
                //========================================
                case 9:
                    try
                    {
                        // Logs the routing table; cmd_Exited advances.
                        DiagnoseIntellibear();
                    }
                    catch (Exception e)
                    {
                        SendLog(string.Format("Exception: {0}", e.Message));
                        PlayNext();
                    }
                    break;
                //========================================
                // Conclusion
                //========================================           
                default:

                    // Adds the speed comparison of the plain and tunnel Mbps values when both test
                    // objects exist.
                    if (LocalSpeedTest != null && RenmeLinSpeedTest != null)
                    {
                        DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescSpeed, string.Format(Strings.DiagnoseGoodSpeed, LocalSpeedTest.Mbps, RenmeLinSpeedTest.Mbps)));
                    }

                    IsBusy = false;
                    // Conflicting apps are looked up only here, after all checks, for
                    // UninstallCommand and LstNotUninstalled.
                    LstConflicts = DiagnoseUtils.GetConflictApps();
                    foreach (var app in LstConflicts)
                    {
                        SendLog(string.Format("Conflict: {0}", app.Name));
                    }

                    // Rewinding to 0 lets the next start run the whole scenario again. The
                    // DiagnoseItems notification makes the view re-read the plain list.
                    _scenarioStep = 0;
                    SendLog("Complete! ");
                    Messenger.Default.Send("DIAGNOSE_COMPLETED");
                    RaisePropertyChanged("DiagnoseItems");
                    break;
            }
        }

        /// <summary>
        /// Tests every server in the registered user's list inside BackgroundHelper.DoWork, counts
        /// failures and adds one item. The item is bad if any server failed and good otherwise,
        /// including when there is no registered user and nothing was tested. The work then
        /// advances; if _cancel is already set, it does nothing and the chain stops.
        /// </summary>
        void DiagnoseConnectivity()
        {
            Status = DiagnoseStatus.Tracing;
            SendLog("Start DiagnoseConnectivity...");

            BackgroundHelper.DoWork((s, e) =>
            {
                if (!_cancel)
                {
                    try
                    {
                        int fails = 0;
                        if (Locator.MainViewModel.RegisteredUser != null)
                        {
                            foreach (var server in Locator.MainViewModel.RegisteredUser.VPNServers)
                            {
                                if (!NetworkHelper.TestConnectivity(server))
                                {
                                    fails++;
                                }

                                SendLog(string.Format("{0} - Status {1}", server.Display, server.Indicator));
                            }
                        }
                        else
                        {
                            SendLog("User not registered");
                        }


                        if (fails > 0)
                        {
                            DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescTBConnectivity, Strings.DiagnoseBadTBConnectivity));
                        }
                        else
                        {
                            DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescTBConnectivity, Strings.DiagnoseGoodTBConnectivity));
                        }

                        PlayNext();
                    }
                    catch (Exception ex)
                    {
                        DiagnoseItems.Add(new DiagnoseItem(Strings.DiagnoseDescTBConnectivity, Strings.DiagnoseBadTBConnectivity));
                        Status = DiagnoseStatus.Error;
                        SendLog(string.Format("Exception: {0}", ex.Message));
                        PlayNext();
                    }
                }
            });

        }

        /// <summary>
        /// Runs ping and tracert over IPv4 against one host through a console, logging each output
        /// line; -d skips name lookups for the hops. The final exit ends the console, and its
        /// Exited event runs cmd_Exited. If _cancel is set while output arrives, the console is
        /// exited early, and PlayScenario then stops on the flag.
        /// </summary>
        void TraceConnectivity()
        {
            SendLog("Start TraceConnectivity...");
            Status = DiagnoseStatus.Tracing;

            BackgroundHelper.DoWork((s, e) =>
            {
                var cmd = new ConsoleProcess((console, args) =>
                {
                    if (_cancel)
                    {
                        console.Exit();
                    }
                    else
                    {
                        SendLog(args.Data);
                    }
                });
                cmd.Exited += new EventHandler(cmd_Exited);
                cmd.Run(string.Format("ping -4 {0}", "www.google.com"));
                cmd.Run("tracert -4 -d www.google.com");
                cmd.Run("exit");
            });
        }

        /// <summary>
        /// Shared by the trace and route-print consoles. It resets Status and moves to the next
        /// step.
        /// </summary>
        void cmd_Exited(object sender, EventArgs e)
        {
            Status = DiagnoseStatus.Stop;
            PlayNext();
        }

        /// <summary>
        /// Logs the current mode, then the output of route print, through a console in the same way
        /// as TraceConnectivity.
        /// </summary>
        private void DiagnoseIntellibear()
        {
            SendLog("Start DiagnoseIntellibear...");
            SendLog("Current Mode: " + IntelliHelper.GetInstance().GetMode().ToString());
            Status = DiagnoseStatus.Tracing;

            BackgroundHelper.DoWork((s, e) =>
            {
                var cmd = new ConsoleProcess((console, args) =>
                {
                    if (_cancel)
                    {
                        console.Exit();
                    }
                    else
                    {
                        SendLog(args.Data);
                    }
                });
                cmd.Exited += new EventHandler(cmd_Exited);
                cmd.Run(string.Format("route print"));
                cmd.Run("exit");
            });

        }

        /// <summary>
        /// Starts downloading a file of CurrentSize MB to GetTestFilePath and returns;
        /// wc_DownloadFileCompleted times the download and either retries with a larger file or
        /// advances. The test object travels as the user state, so one handler serves both the
        /// local and the tunnel test. The random query value, the no-cache policy and the
        /// Cache-Control header keep caches from serving the file.
        /// </summary>
        void DiagnoseSpeedTest(SpeedTest test)
        {


            if (Status != DiagnoseStatus.Completed)
            {
                Status = DiagnoseStatus.Downloading;
                test.ChangeFileSize((int)CurrentSize);

                var url = new Uri(string.Format(URL_SPEED_TEST, (int)CurrentSize, new Random().Next().ToString()));
                var wc = new System.Net.WebClient();
                wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                wc.Headers.Add("Cache-Control", "no-cache");
                wc.DownloadFileCompleted += wc_DownloadFileCompleted;
                wc.DownloadProgressChanged += wc_DownloadProgressChanged;
                // The start tick is taken before the async call is made, so request setup counts
                // toward the measured time.
                test.TickStart = Environment.TickCount;
                SendLog(string.Format("DOWNLOAD: {0}", url));
                wc.DownloadFileAsync(url, GetTestFilePath(), test);
            }
        }

        /// <summary>
        /// On cancel the download is aborted; the completed handler then sees _cancel and does not
        /// advance.
        /// </summary>
        void wc_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            if (_cancel)
            {
                ((System.Net.WebClient)sender).CancelAsync();
            }
            else
            {
                Progress = e.ProgressPercentage;
            }
        }

        /// <summary>
        /// Runs when the download ends, fails or is cancelled. On cancel nothing advances, and on
        /// error the step is skipped with Status set to Error. On success the end tick is stored,
        /// the file is deleted and the size rule applies: a Small download taking 4 s, under
        /// MIN_DOWNLOAD_SECS, repeats at the next size, while one taking 12 s, or any Large
        /// download, ends the test.
        /// </summary>
        void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            Progress = 0;
            if (!_cancel)
            {
                if (e.Error != null)
                {
                    SendLog(string.Format("Exception: {0}", e.Error.Message));
                    Status = DiagnoseStatus.Error;
                    PlayNext();
                }
                else
                {
                    var st = e.UserState as SpeedTest;
                    st.TickEnd = Environment.TickCount;
                    File.Delete(GetTestFilePath());
                    Status = DiagnoseStatus.Stop;

                    if (st.Seconds < MIN_DOWNLOAD_SECS && CurrentSize != SpeedFileSize.Large && !_lockCurrentSize)
                    {
                        CurrentSize = NextSpeedSize(CurrentSize);
                        DiagnoseSpeedTest(st);
                    }
                    else
                    {
                        // Locking here means every later test downloads once at this size.
                        _lockCurrentSize = true;
                        SendLog(string.Format("SpeedTest {0}:", st.Name));
                        SendLog(string.Format("file {0}MB - {1} MB/s", (int)CurrentSize, st.MBs));
                        PlayNext();
                    }
                }
            }
        }

        /// <summary>
        /// Every download uses the same path, so the local and tunnel tests overwrite one file.
        /// </summary>
        string GetTestFilePath()
        {
            return Path.Combine(Utils.GetApplicationDataDirectory(), TEST_FILE_NAME);
        }

        /// <summary>
        /// Returns the enum value that follows target in Enum.GetValues order, which is ascending
        /// by value. SkipWhile drops the values before target and Skip(1) drops target itself. If
        /// target is the last value or not a declared value, nothing is left and Large is returned.
        /// </summary>
        SpeedFileSize NextSpeedSize(SpeedFileSize target)
        {
            var lstSizes = Enum.GetValues(typeof(SpeedFileSize)).Cast<SpeedFileSize>()
                                    .SkipWhile(e => e != target).Skip(1);

            if (lstSizes.Count() == 0)
            {
                return SpeedFileSize.Large;
            }
            else
            {
                return lstSizes.First();
            }
        }

        /// <summary>
        /// Writes one line to three places: the debug log, a DiagnoseLog message for the view, and
        /// the diagnostic file. The file append runs under the static _lock because lines arrive at
        /// the same time from the UI thread, timers, downloads and console output.
        /// </summary>
        void SendLog(string text)
        {
            Logger.Log(text, Logger.LogType.Debug);
            Messenger.Default.Send(new DiagnoseLog(text));
            lock (_lock)
            {
                File.AppendAllText(GetDiagnosticFile(), text + Environment.NewLine);
            }
        }

        /// <summary>
        /// Path that Logger gives for the name "diagnostic". GenerateReport reads it and the loaded
        /// command deletes it.
        /// </summary>
        String GetDiagnosticFile()
        {
            return Logger.GetLogPath("diagnostic");
        }

        /// <summary>
        /// Records the finished step as DiagnosticProgress, moves to the next index and runs that
        /// step right away on the calling thread. Does nothing while Status is Completed.
        /// </summary>
        void PlayNext()
        {
            if (Status != DiagnoseStatus.Completed)
            {
                DiagnosticProgress = _scenarioStep;
                _scenarioStep++;
                PlayScenario();
            }
        }

        /// <summary>
        /// Static, so all instances share one lock for the diagnostic file.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Copies in chunks of at most BUFFER_SIZE bytes, with a smaller buffer for short files. A
        /// 10,000-byte file reads 4096, 4096 and 1808 bytes; an empty file gets a zero-length
        /// buffer, and the first Read returns 0.
        /// </summary>
        private static void CopyStream(FileStream inputStream, Stream outputStream)
        {
            long bufferSize = inputStream.Length < BUFFER_SIZE ? inputStream.Length : BUFFER_SIZE;
            byte[] buffer = new byte[bufferSize];
            int bytesRead = 0;
            long bytesWritten = 0;
            while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                outputStream.Write(buffer, 0, bytesRead);
                bytesWritten += bufferSize;
            }
        }

        /// <summary>
        /// Adds one file to a System.IO.Packaging package, a zip that also carries a content-types
        /// part. The package is created if needed, and a part with the same name is replaced, so
        /// repeated calls build one archive. FileShare.ReadWrite allows reading a log file another
        /// writer still holds open; disposing the package writes it to disk.
        /// </summary>
        private static void AddFileToZip(string zipFilename, string fileToAdd)
        {
            using (Package zip = System.IO.Packaging.Package.Open(zipFilename, FileMode.OpenOrCreate))
            {
                // A part name is relative, so it is the file name alone.
                string destFilename = Path.GetFileName(fileToAdd);
                Uri uri = PackUriHelper.CreatePartUri(new Uri(destFilename, UriKind.Relative));
                if (zip.PartExists(uri))
                {
                    zip.DeletePart(uri);
                }
                // Parts get an empty content type and normal compression.
                PackagePart part = zip.CreatePart(uri, "", CompressionOption.Normal);
                using (FileStream fileInputStream = new FileStream(fileToAdd, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (Stream dest = part.GetStream())
                    {
                        CopyStream(fileInputStream, dest);
                    }
                }
            }
        }

        #endregion



        /// <summary>
        /// Does nothing while SendReport is true. Otherwise it zips every log file into a temporary
        /// zip, uploads it with the stored user name and message, and reports the outcome by
        /// message. Any exception before the upload starts resets the guard and the busy flag and
        /// reports failure.
        /// </summary>
        void SendDiagnoseMail()
        {
            if (!SendReport)
            {
                try
                {
                    if (Utils.UITestMode.HasValue)
                    {
                        Messenger.Default.Send("DIAGNOSE_REPORT_SENT");
                    }
                    else
                    {
                        SendReport = true;
                        IsBusy = true;
                        // Six GUID characters give each run its own zip name, so AddFileToZip does
                        // not add into a leftover package.
                        var packageTmp = Utils.GetApplicationDataDirectory() + "\\diagnostics" + Guid.NewGuid().ToString().Substring(0, 6) + ".zip";
                        var logs = Logger.GetLogFiles();

                        foreach (var zippedLogFile in logs)
                        {
                            AddFileToZip(packageTmp, zippedLogFile.FileName);
                        }

                        var package = new FileInfo(packageTmp);
                        // The continuation runs on a thread-pool thread once the upload task ends;
                        // it removes the temp zip, disposes the log files and reports whether the
                        // upload went through.
                        new RenmeLinClient().SendLog(Utils.SafeRestore("STORE_USER"), UserMessage == null ? "" : UserMessage, package)
                        .ContinueWith(task =>
                        {
                            try
                            {
                                package.Delete();
                                foreach (var zippedLogFile in logs)
                                {
                                    zippedLogFile.Dispose();
                                }
                                // task.Result rethrows if the upload task faulted, and the catch
                                // below then treats it as a failure.
                                if (task.Result.Result)
                                {
                                    Messenger.Default.Send("DIAGNOSE_REPORT_SENT");
                                }
                                else
                                {
                                    // A failed upload allows another attempt.
                                    SendReport = false;
                                    Messenger.Default.Send("DIAGNOSE_REPORT_FAILED");
                                }
                            }
                            catch (Exception ee)
                            {
                                SendReport = false;
                                Logger.LogException(ee, Logger.LogType.Error);
                                Messenger.Default.Send("DIAGNOSE_REPORT_FAILED");
                            }
                            finally
                            {
                                // Runs after both success and failure, so the busy flag is cleared
                                // whenever the continuation ends.
                                IsBusy = false;
                            }

                        });
                    }
                }
                catch (Exception ee)
                {
                    SendReport = false;
                    IsBusy = false;
                    Logger.LogException(ee, Logger.LogType.Fatal);
                    Messenger.Default.Send("DIAGNOSE_REPORT_FAILED");
                }
            }
        }

        /// <summary>
        /// Logs the version, the beta flag and the tunnel settings. Persistent routes are listed
        /// only when IntelliHelper reports no support; otherwise the DNS log level is logged.
        /// </summary>
        void GetInfo()
        {
            SendLog("EvdaLix Configuration: ");
            SendLog("Version: " + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString());
            SendLog("Beta: " + AutoUpdater.IsBeta);
            var intellibear = IntelliHelper.GetInstance().IntellibearSupported;
            SendLog("Intellibear supported: " + intellibear);

            if (!intellibear)
            {

                SendLog("Persistents Routes");
                var routes = NetworkHelper.GetPersistentRoutes();
                foreach (var route in routes)
                {
                    SendLog(String.Format("{0} IP - {1} Mask - {2} Gateway - {3} Metric", route.Ip, route.Mask, route.Gateway, route.Metric));
                }
            }
            else
            {
                SendLog("Dns Log: " + IntelliHelper.GetInstance().DnsLog);
            }

            SendLog("Vigilant mode supported: " + Locator.PreferencesViewModel.VigilantSupported);
            SendLog("Vigilant mode: " + Locator.MainViewModel.IsVigilant);
            SendLog("TCP override: " + Locator.MainViewModel.IsTcp);

        }
    }
}
