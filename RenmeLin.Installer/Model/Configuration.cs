/*
 * Drives a WiX Burn bootstrapper through install, uninstall and update, and exposes state that a
 * WPF view can bind to through property change notifications. Install, Uninstall and Update each
 * record the action, hook their own MSI message handler and call Plan. PlanComplete then calls
 * Apply, Progress checks the shared cancel flag, and ApplyComplete starts the client on success
 * and exits one second later. Engine callbacks are marshalled onto the UI dispatcher before they
 * touch progress or messages. Progress goes out through InstallationProgress as a target
 * percentage plus a duration, and status text piles up line by line in UIMessage.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using RenmeLin.Installer.Ress;

namespace RenmeLin.Installer.Model
{
    public class Configuration : INotifyPropertyChanged
    {
        /// <summary>
        /// These file names are joined to the install folder with Path.Combine.
        /// </summary>
        public const string DOMAIN_INCLUSION = "domains.txt";
        public const string DOMAIN_EXCLUSION = "domainsEx.txt";
        /// <summary>
        /// Appended to Path.GetTempPath() without a separator, which works because that path
        /// already ends in one; Update saves the domain lists here before the engine runs.
        /// </summary>
        private const string TMP_FOLDER = "tb-conf";

        /// <summary>
        /// Set by Install, Uninstall and Update before Plan; ApplyComplete reads it to decide
        /// whether to start the client.
        /// </summary>
        private LaunchAction _currentAction;
        /// <summary>
        /// Set only by Update, so ApplyComplete starts the client without "-reset" after an update
        /// and with it after a fresh install.
        /// </summary>
        private bool _isUpdating;
        private bool _cancelCurrentProgress;
        private string _installPath;
        /// <summary>
        /// Counts "PublishProduct" MSI messages during an update, cycling 0 to 3 and back to 0.
        /// </summary>
        private int _publishProductCount;
        private string _uiMessage = "";
        /// <summary>
        /// Stays at this value when no bootstrapper is available, because LoadPackageInfo runs only
        /// from the constructor's engine branch.
        /// </summary>
        private string _spaceRequired = "debug";

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<InstallationEventArgs> InstallationProgress;

        public Configuration()
        {
            // Outside the Burn engine nothing is subscribed, so the engine-driven actions cannot
            // complete and SpaceRequired keeps its initial text.
            if (Bootstrapper.IsAvailable)
            {
                Bootstrapper.Current.PlanComplete += Current_PlanComplete;
                Bootstrapper.Current.ApplyComplete += Current_ApplyComplete;
                Bootstrapper.Current.Progress += Current_Progress;
                LoadPackageInfo();
            }
        }

        public string TempFolder
        {
            get
            {
                return Path.GetTempPath() + TMP_FOLDER;
            }
        }

        public bool CancelCurrentProgress
        {
            get
            {
                return _cancelCurrentProgress;
            }
            set
            {
                if (_cancelCurrentProgress != value)
                {
                    _cancelCurrentProgress = value;
                    RaisePropertyChanged("CancelCurrentProgress");
                }
            }
        }

        public string InstallPath
        {
            get
            {
                // An empty or whitespace path counts as unset, so Update assigning "" from a
                // missing registry entry still falls back to this default.
                if (string.IsNullOrWhiteSpace(_installPath))
                {
                    // Falls back to ProgramFiles when the x86 folder comes back empty.
                    string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                    if (string.IsNullOrWhiteSpace(programFiles))
                    {
                        programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    }
                    _installPath = programFiles + "\\EvdaLix";
                }
                return _installPath;
            }
            set
            {
                if (_installPath != value)
                {
                    _installPath = value;
                    RaisePropertyChanged("InstallPath");
                    // SpaceAvailable is computed from the path's drive, so views bound to it must
                    // refresh whenever the path changes.
                    RaisePropertyChanged("SpaceAvailable");
                }
            }
        }

        public string Version
        {
            get
            {
                // Outside the engine the text "Debug" is inserted into the Strings.Version format
                // instead of the bundle version.
                string version = Bootstrapper.IsAvailable ? Bootstrapper.Current.Engine.VersionVariables["WixBundleVersion"].ToString() : "Debug";
                return string.Format(Strings.Version, version);
            }
        }

        public string UIMessage
        {
            get
            {
                return _uiMessage;
            }
            set
            {
                if (_uiMessage != value)
                {
                    _uiMessage = value;
                    RaisePropertyChanged("UIMessage");
                }
            }
        }

        public string SpaceRequired
        {
            get
            {
                return _spaceRequired;
            }
            set
            {
                if (_spaceRequired != value)
                {
                    _spaceRequired = value;
                    RaisePropertyChanged("SpaceRequired");
                }
            }
        }

        public string SpaceAvailable
        {
            get
            {
                // Only the path's first character is used as the drive, e.g. "C:\Program Files
                // (x86)\EvdaLix" gives DriveInfo("C").
                DriveInfo drive = new DriveInfo(InstallPath.First().ToString());
                // Divides bytes by 2^30 and rounds to two decimals, e.g. 5368709120 bytes gives
                // "5GB".
                return Math.Round(drive.AvailableFreeSpace / 1073741824d, 2).ToString() + "GB";
            }
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected void RaiseInstallationProgress(int percentage, TimeSpan duration)
        {
            if (InstallationProgress != null)
            {
                InstallationProgress(this, new InstallationEventArgs(percentage, duration));
            }
        }

        private void Current_Progress(object sender, ProgressEventArgs e)
        {
            if (CancelCurrentProgress)
            {
                // Unsubscribing means only the first progress callback after a cancel request
                // returns Result.Cancel to the engine.
                Bootstrapper.Current.Progress -= Current_Progress;
                e.Result = Result.Cancel;
            }
        }

        private void Current_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // Engine callbacks are raised outside the UI thread, so the work is queued on the
            // bootstrapper's UI dispatcher.
            Bootstrapper.UIDispatcher.BeginInvoke(new Action(() =>
            {
                Logger.Log("Current_ApplyComplete: Status " + e.Status);
                // A non-negative status (an HRESULT) counts as success; negative values take the
                // failure path below.
                if (e.Status >= 0)
                {
                    RaiseInstallationProgress(100, TimeSpan.FromMilliseconds(500));
                    if (_currentAction == LaunchAction.Install)
                    {
                        // After an update the client starts with no arguments, and after a fresh
                        // install with "-reset"; an uninstall starts nothing.
                        if (_isUpdating)
                        {
                            StartEvdaLix("");
                        }
                        else
                        {
                            StartEvdaLix("-reset");
                        }
                    }
                    // Exit is deferred by a one-second timer, which outlasts the 500 ms duration
                    // passed with the final progress event.
                    Exit(ActionResult.Success);
                    return;
                }
                RaiseInstallationProgress(0, TimeSpan.FromMilliseconds(500));
                // A failure caused by the user's own cancel exits without the failure message box.
                if (!CancelCurrentProgress)
                {
                    MessageBox.Show(Strings.InstallationFailed);
                }
                Exit(ActionResult.Failure);
            }));
        }

        private void Current_PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            Bootstrapper.UIDispatcher.BeginInvoke(new Action(() =>
            {
                // Apply runs only after a successful plan; a failed plan does nothing further
                // here.
                if (e.Status >= 0)
                {
                    Bootstrapper.Current.Engine.Apply(IntPtr.Zero);
                }
            }));
        }

        public void Help()
        {
            // Starts the installed client with "-help", then leaves the bootstrapper with
            // UserExit.
            StartEvdaLix("-help");
            Exit(ActionResult.UserExit);
        }

        public void Install()
        {
            Logger.Log("Install");
            _currentAction = LaunchAction.Install;
            Bootstrapper.Current.ExecuteMsiMessage += Install_ExecuteMsiMessage;
            // Hands the chosen folder to the engine as a string variable before planning, since
            // Plan reads the engine's variables.
            Bootstrapper.Current.Engine.StringVariables["CustomInstallFolder"] = InstallPath;
            // Empty when the cache path cannot be built, because GetBootstrapperPath logs the
            // error and returns "".
            Bootstrapper.Current.Engine.StringVariables["BootstrapperPath"] = GetBootstrapperPath();
            Bootstrapper.Current.Engine.Plan(_currentAction);
            SendUIMessage(Strings.UnboxingBear);
            RaiseInstallationProgress(40, TimeSpan.FromSeconds(15));
            // Shows a second status line eight seconds after planning starts; the tick acts only
            // while no cancel has been requested.
            DispatcherTimer dt = new DispatcherTimer();
            dt.Interval = TimeSpan.FromSeconds(8);
            dt.Tick += (s, e) =>
            {
                if (!CancelCurrentProgress)
                {
                    SendUIMessage(Strings.BrushingFur);
                    dt.Stop();
                }
            };
            dt.Start();
        }

        private void Install_ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            if (!CancelCurrentProgress)
            {
                Bootstrapper.UIDispatcher.BeginInvoke(new Action(() =>
                {
                    // Only the first data field is matched; messages with no data are ignored, and
                    // unlisted values are just logged.
                    if (e.Data.Count > 0)
                    {
                        // Each recognised value advances the bar, e.g. "INSTALL" moves it to 80%
                        // over three seconds.
                        switch (e.Data[0])
                        {
                            case "INSTALL":
                                RaiseInstallationProgress(80, TimeSpan.FromSeconds(3));
                                SendUIMessage(Strings.CleaningPaws);
                                break;
                            case "EvdaLix.ico":
                                RaiseInstallationProgress(95, TimeSpan.FromSeconds(3));
                                SendUIMessage(Strings.GreasingTunnels);
                                break;
                        }
                        Logger.Log("MSI: " + e.Data[0]);
                    }
                }));
            }
        }

        public void Uninstall()
        {
            Logger.Log("Uninstall");
            KillTB();
            _currentAction = LaunchAction.Uninstall;
            Bootstrapper.Current.ExecuteMsiMessage += Uninstall_ExecuteMsiMessage;
            Bootstrapper.Current.Engine.Plan(_currentAction);
            SendUIMessage(Strings.UninstallBearFur);
            RaiseInstallationProgress(40, TimeSpan.FromSeconds(15));
            DispatcherTimer dt = new DispatcherTimer();
            dt.Interval = TimeSpan.FromSeconds(8);
            dt.Tick += (s, e) =>
            {
                if (!CancelCurrentProgress)
                {
                    SendUIMessage(Strings.UninstallClawMarks);
                    dt.Stop();
                }
            };
            dt.Start();
        }

        private void Uninstall_ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            if (!CancelCurrentProgress)
            {
                // Uses the same marshalling and matching as Install_ExecuteMsiMessage, with
                // uninstall percentages of 50, 60 and 95.
                Bootstrapper.UIDispatcher.BeginInvoke(new Action(() =>
                {
                    if (e.Data.Count > 0)
                    {
                        switch (e.Data[0])
                        {
                            case "INSTALL":
                                RaiseInstallationProgress(50, TimeSpan.FromSeconds(2));
                                SendUIMessage(Strings.UninstallTears);
                                break;
                            case "RenmeLin.Client.exe":
                                RaiseInstallationProgress(60, TimeSpan.FromSeconds(2));
                                SendUIMessage(Strings.UninstallBearBack);
                                break;
                            case "EvdaLix.ico":
                                SendUIMessage(Strings.UninstallGirlfriend);
                                RaiseInstallationProgress(95, TimeSpan.FromSeconds(10));
                                break;
                        }
                        Logger.Log("MSI: " + e.Data[0]);
                    }
                }));
            }
        }

        public void Update()
        {
            Logger.Log("Update");
            // Must be set before Apply finishes so that ApplyComplete starts the client without
            // "-reset".
            _isUpdating = true;
            KillTB();
            // The existing install folder from the registry replaces the current path before the
            // lists are copied, since the copy reads from InstallPath.
            InstallPath = GetCurrentInstallPath();
            // Runs after KillTB and before Plan, so the lists are copied before the engine runs.
            SaveConfigurationFiles();
            _currentAction = LaunchAction.Install;
            Bootstrapper.Current.ExecuteMsiMessage += Update_ExecuteMsiMessage;
            Bootstrapper.Current.Engine.StringVariables["CustomInstallFolder"] = InstallPath;
            Bootstrapper.Current.Engine.StringVariables["BootstrapperPath"] = GetBootstrapperPath();
            // Tells the engine the folder where SaveConfigurationFiles put the saved domain lists.
            Bootstrapper.Current.Engine.StringVariables["CustomTempFolder"] = TempFolder;
            Bootstrapper.Current.Engine.Plan(_currentAction);
            SendUIMessage(Strings.UnboxingBear);
            RaiseInstallationProgress(40, TimeSpan.FromSeconds(15));
            DispatcherTimer dt = new DispatcherTimer();
            dt.Interval = TimeSpan.FromSeconds(15);
            dt.Tick += (s, e) =>
            {
                if (!CancelCurrentProgress)
                {
                    SendUIMessage(Strings.BrushingFur);
                    // Adds a line to the status text when the registry check below finds no
                    // release value at or above 378389.
                    if (!IsFramework45Installed())
                    {
                        SendUIMessage(Strings.UpdateFramework);
                    }
                    dt.Stop();
                }
            };
            dt.Start();
        }

        private void SaveConfigurationFiles()
        {
            // Any failure is logged and swallowed, so the update goes on without the copies.
            // Missing lists are skipped, and earlier copies are overwritten. The install path may
            // or may not end with a separator: the registry's does, the default doesn't.
            try
            {
                if (!Directory.Exists(TempFolder))
                {
                    Directory.CreateDirectory(TempFolder);
                }
                if (File.Exists(Path.Combine(InstallPath, DOMAIN_INCLUSION)))
                {
                    FileInfo inclusion = new FileInfo(Path.Combine(InstallPath, DOMAIN_INCLUSION));
                    inclusion.CopyTo(TempFolder + "\\domains.txt", true);
                }
                if (File.Exists(Path.Combine(InstallPath, DOMAIN_EXCLUSION)))
                {
                    FileInfo exclusion = new FileInfo(Path.Combine(InstallPath, DOMAIN_EXCLUSION));
                    exclusion.CopyTo(TempFolder + "\\domainsEx.txt", true);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error SaveConfigurationFiles: " + ex.Message);
            }
        }

        private void Update_ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            if (!CancelCurrentProgress)
            {
                Bootstrapper.UIDispatcher.BeginInvoke(new Action(() =>
                {
                    if (e.Data.Count > 0)
                    {
                        switch (e.Data[0])
                        {
                            case "PublishProduct":
                                // The bar moves 60, 80, 95 and then 100 on the first four
                                // messages; case 3 sets -1 so the increment below brings the count
                                // back to 0, and a fifth message starts again at 60.
                                switch (_publishProductCount)
                                {
                                    case 0:
                                        RaiseInstallationProgress(60, TimeSpan.FromSeconds(2));
                                        SendUIMessage(Strings.CleaningPaws);
                                        break;
                                    case 1:
                                        RaiseInstallationProgress(80, TimeSpan.FromSeconds(2));
                                        break;
                                    case 2:
                                        RaiseInstallationProgress(95, TimeSpan.FromSeconds(2));
                                        SendUIMessage(Strings.GreasingTunnels);
                                        break;
                                    case 3:
                                        RaiseInstallationProgress(100, TimeSpan.FromSeconds(2));
                                        _publishProductCount = -1;
                                        break;
                                }
                                _publishProductCount++;
                                break;
                            case "LaunchEvdaLix":
                                // This hides the wizard window when the MSI reports
                                // LaunchEvdaLix.
                                Bootstrapper.Hide();
                                break;
                        }
                        Logger.Log("MSI: " + e.Data[0]);
                    }
                }));
            }
        }

        public void Cancel()
        {
            Logger.Log("Cancel");
            // The flag makes the next engine progress callback cancel, stops message handlers and
            // timers from updating the UI, and stops ApplyComplete from showing the failure box.
            CancelCurrentProgress = true;
            // Winds the progress bar back to 0 over ten seconds.
            RaiseInstallationProgress(0, TimeSpan.FromSeconds(10));
        }

        private void LoadPackageInfo()
        {
            string dataFile = "BootstrapperApplicationData.xml";
            XDocument document = XDocument.Load(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + dataFile);
            // Picks the first element anywhere in the document whose Package attribute is
            // "RenmeLin.Setup"; if none matches, package is null and the next line throws inside
            // the constructor.
            XElement package = document.Descendants().FirstOrDefault(e => e.Attribute("Package") != null && e.Attribute("Package").Value == "RenmeLin.Setup");
            // InstalledSize is in bytes and is divided by 2^20 and rounded to a whole number, e.g.
            // 15728640 gives "15MB".
            SpaceRequired = Math.Round(double.Parse(package.Attribute("InstalledSize").Value) / 1048576d) + "MB";
        }

        private void SendUIMessage(string message)
        {
            // Each message becomes its own newline-terminated line, so after "A" and then "B" the
            // text is "A\nB\n".
            UIMessage = UIMessage + message + "\n";
            Logger.Log(message);
        }

        private string GetBootstrapperPath()
        {
            try
            {
                // Builds CommonApplicationData\Package Cache\<GUID folder>\<OutputName>, where the
                // GUID folder comes from this assembly's own location.
                return string.Format("{0}\\Package Cache\\{1}\\{2}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GetBootstrapperId(), Bootstrapper.Current.Engine.StringVariables["OutputName"]);
            }
            catch (Exception ex)
            {
                Logger.Log("Error GetBootstrapperPath: " + ex.Message);
            }
            return "";
        }

        private string GetBootstrapperId()
        {
            Guid guid = Guid.NewGuid();
            string location = GetType().Assembly.Location;
            // Returns the first backslash-separated path segment that parses as a GUID, or null if
            // there is none.
            return location.Split('\\').FirstOrDefault(part => Guid.TryParse(part, out guid));
        }

        private void Exit(ActionResult result)
        {
            Logger.Log("Exit: " + result.ToString());
            // The timer stops itself after its first tick, so Bootstrapper.Exit runs exactly once,
            // one second later.
            DispatcherTimer dt = new DispatcherTimer();
            dt.Interval = TimeSpan.FromSeconds(1);
            dt.Tick += (s, args) =>
            {
                Bootstrapper.Exit(result);
                dt.Stop();
            };
            dt.Start();
        }

        public string GetCurrentInstallPath()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvdaLix"))
            {
                if (key != null)
                {
                    object folder = key.GetValue("InstallFolder");
                    if (folder != null)
                    {
                        // Returned exactly as stored, so callers that append a file name depend on
                        // the stored value's trailing separator.
                        return folder.ToString();
                    }
                }
            }
            return "";
        }

        private void KillTB()
        {
            // Every running process with any of the three names is killed; exceptions from Kill
            // are not caught here.
            var processes = Process.GetProcesses().Where(p => p.ProcessName == "RenmeLin.Client" || p.ProcessName == "RenmeLin" || p.ProcessName == "EvdaLix");
            foreach (Process process in processes)
            {
                process.Kill();
            }
        }

        public void StartEvdaLix(string args = "")
        {
            try
            {
                Logger.Log("StartEvdaLix");
                // Reads the registry each time, so during an update it sees whatever folder the
                // installer has just recorded.
                string exePath = GetCurrentInstallPath() + "RenmeLin.Client.exe";
                if (File.Exists(exePath))
                {
                    Process.Start(new ProcessStartInfo(exePath, args) { WorkingDirectory = GetCurrentInstallPath() });
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error StartEvdaLix: " + ex.Message);
            }
        }

        private bool IsFramework45Installed()
        {
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
                {
                    // Reads the 32-bit registry view; a missing key, a missing value or a non-int
                    // value throws and is reported as false.
                    return (int)key.GetValue("Release") >= 378389;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
