/*
 * Keeps the user's domain include and exclude lists as text files in the application data
 * directory, mirrors them into bindable collections, and saves them with a TCP flag into a
 * per-user protected settings file. The add and remove commands only edit the files. A
 * FileSystemWatcher started in the constructor rereads a file after each change and replaces the
 * matching collection, so the lists shown follow the files. While IsBusy is true, a new add or
 * remove command does nothing. SavePreferences and LoadSettings move the file bytes into and out
 * of a serialized ProtectedSettings, and Reset saves before it deletes the files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using RenmeLin.Common;
using RenmeLin.Client.Lib;
using RenmeLin.Client.Views;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.Messaging;
using RenmeLin.Models;

namespace RenmeLin.Client.ViewModel
{
    /// <summary>
    /// Binary-serialized snapshot of the preferences: the TCP flag plus the raw bytes of each
    /// domain file, null when that file did not exist at save time. The nested binder lets only
    /// this type be read back.
    /// </summary>
    [Serializable]
    public class ProtectedSettings
    {
        public bool ForceTCP { get; set; }
        public byte[] Domain { get; set; }
        public byte[] DomainEx { get; set; }
    }
    public class PreferencesViewModel : ViewModelBase
    {
        /// <summary>
        /// Amount of retries allowed reading domain file which might be under write access.
        /// </summary>
        private const int READ_RETRY = 5;
        /// <summary>
        /// Kept in a field so the watcher stays referenced and keeps raising events for the life of
        /// this view model; ConfigureWatchers sets it once.
        /// </summary>
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Both paths sit in the directory the watcher observes, and the Changed and Deleted
        /// handlers compare event paths against these exact strings.
        /// </summary>
        public string DomainFileFullPath { get { return Utils.GetApplicationDataDirectory() + @"\domains.txt"; } }
        public string DomainExFileFullPath { get { return Utils.GetApplicationDataDirectory() + @"\domainsEx.txt"; } }

        /// <summary>
        /// Looks up the locator in application resources on every access; IsFullVersion,
        /// LoadSettings and SavePreferences reach MainViewModel through it.
        /// </summary>
        public ViewModelLocator Locator { get { return Application.Current.Resources["Locator"] as ViewModelLocator; } }
        /// <summary>
        /// True only when a user is registered and its FullVersion field is the string "1"; any
        /// other value, including null, counts as not full.
        /// </summary>
        public bool IsFullVersion { get { return Locator.MainViewModel.RegisteredUser != null && Locator.MainViewModel.RegisteredUser.FullVersion == "1"; } }

        /// <summary>
        /// Needs both the full version and platform support; IsFullVersion is computed and raises
        /// no notification of its own, so the constructor raises one for this property when a
        /// registration message arrives.
        /// </summary>
        public bool CanUseIntellibear
        {
            get { return IsFullVersion && IntellibearSupported; }
        }

        public bool IntellibearSupported { 
            get 
            {
                // In the INTELLIBEAR_NOT_SUPPORTED test mode, this property and the two below
                // report false without asking the real helpers.
                if (Utils.UITestMode != null 
                    && Utils.UITestMode == UITestMode.INTELLIBEAR_NOT_SUPPORTED)
                    return false;

                return IntelliHelper.GetInstance().IntellibearSupported; 
            } 
        }

        public bool VigilantSupported
        {
            get
            {
                if (Utils.UITestMode != null
                    && Utils.UITestMode == UITestMode.INTELLIBEAR_NOT_SUPPORTED)
                    return false;

                // Supported only while the proxy configuration for the current user's SID is not
                // enabled.
                ProxyConfig conf = InternetSettings.GetProxyConfig(MaintenanceHelper.CurrentUserSID);
                return !conf.IsEnabled;
            }
        }

        public bool WifiMonitorAvailable
        {
            get
            {
                if (Utils.UITestMode != null
                    && Utils.UITestMode == UITestMode.INTELLIBEAR_NOT_SUPPORTED)
                    return false;

                return NetworkMonitor.GetInstance().WifiMonitorAvailable;
            }
        }

        private bool isBusy;
        /// <summary>
        /// Guard for the add and remove commands: each returns at once while this is true, and sets
        /// it back to false when done, even after a logged exception.
        /// </summary>
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    RaisePropertyChanged("IsBusy");
                }
            }
        }
        public string DisplayName { get { return Utils.SafeRestore("STORE_USER"); } }
        public string Version { get { return "EvdaLix v" + Assembly.GetEntryAssembly().GetName().Version.ToString(); } }

        /// <summary>
        /// Replaced wholesale by the watcher handlers rather than edited in place, so bindings see
        /// a property change; the add and remove commands check duplicates against this copy.
        /// </summary>
        private ObservableCollection<string> _currentDomains = new ObservableCollection<string>();
        public ObservableCollection<string> CurrentDomains
        {
            get { return _currentDomains; }
            set
            {
                if (_currentDomains != value)
                {
                    _currentDomains = value;
                    RaisePropertyChanged("CurrentDomains");
                }
            }
        }

        private ObservableCollection<string> _currentExcludeDomains = new ObservableCollection<string>();
        public ObservableCollection<string> CurrentExcludeDomains
        {
            get { return _currentExcludeDomains; }
            set
            {
                if (_currentExcludeDomains != value)
                {
                    _currentExcludeDomains = value;
                    RaisePropertyChanged("CurrentExcludeDomains");
                }
            }
        }

        private string _domainToAdd;
        public string DomainToAdd
        {
            get { return _domainToAdd; }
            set
            {
                if (_domainToAdd != value)
                {
                    _domainToAdd = value;
                    RaisePropertyChanged("DomainToAdd");
                }
            }
        }

        private string _domainToExclude;
        public string DomainToExclude
        {
            get { return _domainToExclude; }
            set
            {
                if (_domainToExclude != value)
                {
                    _domainToExclude = value;
                    RaisePropertyChanged("DomainToExclude");
                }
            }
        }

        /// <summary>
        /// Has no backing field: the mode lives in the IntelliHelper singleton, and the
        /// notification fires only when the new value differs from the helper's current one.
        /// </summary>
        public DnsMode DnsMode
        {
            get { return IntelliHelper.GetInstance().GetMode(); }
            set
            {
                if (IntelliHelper.GetInstance().GetMode() != value)
                {
                    IntelliHelper.GetInstance().SetMode(value);
                    RaisePropertyChanged("DnsMode");
                }
            }
        }

        public RelayCommand AddDomainCommand { get; set; }
        public RelayCommand<object> RemoveDomainCommand { get; set; }

        public RelayCommand AddExcludeDomainCommand { get; set; }
        public RelayCommand<object> RemoveExcludeDomainCommand { get; set; }

        public PreferencesViewModel()
        {
            // Listens for string messages; only MESS_IS_REGISTERED is handled, and it makes
            // bindings re-read CanUseIntellibear after the registration state changes.
            Messenger.Default.Register<string>(this, (param) =>
            {
                switch (param)
                {
                    case MessengerSettings.MESS_IS_REGISTERED:
                        RaisePropertyChanged(() => CanUseIntellibear);
                        break;
                    default:
                        break;
                }
            });

            AddDomainCommand = new RelayCommand(() => AddDomain());
            // Null parameters are ignored; anything else is turned into a string, so the bound
            // list item itself can be passed in.
            RemoveDomainCommand = new RelayCommand<object>((domain) => { if (domain != null) RemoveDomain(domain.ToString()); });

            AddExcludeDomainCommand = new RelayCommand(() => AddDomainEx());
            RemoveExcludeDomainCommand = new RelayCommand<object>((domain) => { if (domain != null) RemoveDomainEx(domain.ToString()); });

            // Runs at construction, so both files exist and the watcher is live before any command
            // or LoadSettings call.
            WatchDomainFiles();
        }

        /// <summary>
        /// Restores a saved snapshot: sets the TCP flag on the main view model and overwrites each
        /// domain file whose stored bytes are non-null. Those writes match the watcher filter, so
        /// the collections are refreshed by watcher_Changed, not here. Does nothing when no
        /// readable snapshot exists.
        /// </summary>
        public void LoadSettings()
        {
            Logger.Log("LoadSettings");
            ProtectedSettings settings = ReadAsProtectedData();
            if (settings != null)
            {
                Locator.MainViewModel.IsTcp = settings.ForceTCP;

                if (settings.Domain != null)
                {
                    File.WriteAllBytes(DomainFileFullPath, settings.Domain);
                }

                if (settings.DomainEx != null)
                {
                    File.WriteAllBytes(DomainExFileFullPath, settings.DomainEx);
                }
            }
        }

        /// <summary>
        /// Captures the current TCP flag and the raw bytes of each domain file; a missing file
        /// leaves its field null, which LoadSettings later skips instead of writing an empty file.
        /// </summary>
        public void SavePreferences()
        {
            Logger.Log("SavePreferences");
            ProtectedSettings settings = new ProtectedSettings();
            settings.ForceTCP = Locator.MainViewModel.IsTcp;

            if (File.Exists(DomainFileFullPath))
            {
                settings.Domain = File.ReadAllBytes(DomainFileFullPath);
            }

            if (File.Exists(DomainExFileFullPath))
            {
                settings.DomainEx = File.ReadAllBytes(DomainExFileFullPath);
            }

            SaveAsProtectedData(settings);
        }

        /// <summary>
        /// Saving first keeps the current lists and TCP flag in the protected file, so a later
        /// LoadSettings can bring them back after the files are deleted here. Deleting fires
        /// watcher_Deleted, which empties the collections; CheckFile recreates the files on the
        /// next add or remove.
        /// </summary>
        public void Reset()
        {
            SavePreferences();
            DnsMode = DnsMode.Normal;

            if (File.Exists(DomainFileFullPath))
            {
                File.Delete(DomainFileFullPath);
            }

            if (File.Exists(DomainExFileFullPath))
            {
                File.Delete(DomainExFileFullPath);
            }
        }

        /// <summary>
        /// Returns null when no user is stored, when the file is absent, when
        /// ProtectedDataManager.Unprotect yields null, or when any step throws, including the
        /// binder rejecting an unexpected type; exceptions are logged, not rethrown.
        /// </summary>
        private ProtectedSettings ReadAsProtectedData()
        {
            try
            {
                string username = Utils.SafeRestore("STORE_USER");

                if (!String.IsNullOrWhiteSpace(username))
                {
                    // The file name is the user name's hash code, so a hash of -42 gives
                    // "-42.dat"; SaveAsProtectedData builds the name the same way, so both methods
                    // use the same file.
                    string filename = String.Format("{0}.dat", username.GetHashCode());
                    string path = Path.Combine(Utils.GetApplicationDataDirectory(), filename);
                    byte[] protectedData;

                    if (File.Exists(path))
                    {
                        protectedData = File.ReadAllBytes(path);
                        byte[] data = ProtectedDataManager.Unprotect(username, protectedData);

                        if (data != null)
                        {
                            using (MemoryStream mem = new MemoryStream())
                            {
                                BinaryFormatter bnFormatter = new BinaryFormatter();
                                // Any type name other than ProtectedSettings makes the binder
                                // throw, and that exception lands in the catch below.
                                bnFormatter.Binder = new ProtectedSettingsBinder();

                                mem.Write(data, 0, data.Length);
                                // Rewinds after writing, since Deserialize reads from the stream's
                                // current position.
                                mem.Seek(0, System.IO.SeekOrigin.Begin);
                                return (ProtectedSettings)bnFormatter.Deserialize(mem);
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return null;
        }

        /// <summary>
        /// Writes nothing when no user is stored; failures are logged and swallowed, so callers get
        /// no signal that the snapshot was not saved.
        /// </summary>
        private void SaveAsProtectedData(ProtectedSettings settings)
        {
            try
            {
                string username = Utils.SafeRestore("STORE_USER");

                if (!String.IsNullOrWhiteSpace(username))
                {
                    BinaryFormatter bnFormatter = new BinaryFormatter();

                    using (MemoryStream mem = new MemoryStream())
                    {
                        bnFormatter.Serialize(mem, settings);

                        byte[] data = mem.ToArray();

                        string filename = String.Format("{0}.dat", username.GetHashCode());
                        string path = Path.Combine(Utils.GetApplicationDataDirectory(), filename);
                        // The user name is passed to Protect along with the bytes, and
                        // ReadAsProtectedData passes the same name to Unprotect.
                        byte[] buffer = ProtectedDataManager.Protect(username, data);
                        File.WriteAllBytes(path, buffer);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }


        /// <summary>
        /// Files are created first so the initial reads below find them; the watcher starts before
        /// the reads, so a change made between the two steps is still reported.
        /// </summary>
        private void WatchDomainFiles()
        {
            CheckFile(DomainFileFullPath);
            CheckFile(DomainExFileFullPath);

            ConfigureWatchers();
            CurrentDomains = ReadDomainFile(DomainFileFullPath);
            CurrentExcludeDomains = ReadDomainFile(DomainExFileFullPath);
        }

        /// <summary>
        /// Tries up to six times, because the counter runs from 0 through 5 inclusive, and sleeps
        /// 100 ms after each failure in case another writer holds the file. After the last failure
        /// it logs and returns an empty collection, which callers treat like an empty file.
        /// </summary>
        private ObservableCollection<string> ReadDomainFile(string path)
        {
            int safety = 0;
            while (safety <= READ_RETRY)
            {
                try 
                {
                    // Each line becomes one entry, with blank lines and letter case kept as they
                    // are.
                    return File.ReadAllLines(path).ToObservableCollection();
                }
                catch 
                {
                    safety++;
                    System.Threading.Thread.Sleep(100);   
                    continue;
                }
            }

            Logger.Log("Unable to read domains.txt");
            return new ObservableCollection<string>();

        }

        

        /// <summary>
        /// A failure here is only logged; the collections keep their initial contents and get no
        /// live updates.
        /// </summary>
        private void ConfigureWatchers()
        {
            try
            {
                _watcher = new FileSystemWatcher();
                _watcher.Path = Utils.GetApplicationDataDirectory();

                // Watch for changes in LastAccess and LastWrite times, and  
                // the renaming of files or directories.  
                _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                    | NotifyFilters.LastWrite | NotifyFilters.LastAccess;

                // Only watch the domain files
                _watcher.Filter = "domains*.txt";

                // Add event handlers for Modify and Delete
                _watcher.Changed += new FileSystemEventHandler(watcher_Changed);
                // FileSystemWatcher raises both events on thread-pool threads, so the handlers
                // below run off the UI thread.
                _watcher.Deleted += new FileSystemEventHandler(watcher_Deleted);

                // Enable the event handlers  
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Clears only the collection whose file path matches exactly; other files in the directory
        /// that match the filter are ignored.
        /// </summary>
        private void watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (e.FullPath == DomainFileFullPath)
            {
                CurrentDomains = new ObservableCollection<string>();
            }
            else if (e.FullPath == DomainExFileFullPath)
            {
                CurrentExcludeDomains = new ObservableCollection<string>();
            }
        }

        /// <summary>
        /// Rereads the whole file on each event, and one write can raise several events. A list
        /// that grew, for example from 3 lines to 4, also asks PreferencesWindow to scroll its
        /// list; a shorter or equal list is swapped in without that message.
        /// </summary>
        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (e.FullPath == DomainFileFullPath)
            {
                var newDomainFile = ReadDomainFile(DomainFileFullPath);
                if (newDomainFile.Count > CurrentDomains.Count)
                {
                    CurrentDomains = newDomainFile;
                    Messenger.Default.Send<string, PreferencesWindow>("PREF_CURRENT_DOMAIN_SCROLL");
                }
                else
                {
                    CurrentDomains = newDomainFile;
                }
            }
            else if (e.FullPath == DomainExFileFullPath)
            {
                var newDomainFile = ReadDomainFile(DomainExFileFullPath);
                if (newDomainFile.Count > CurrentExcludeDomains.Count)
                {
                    CurrentExcludeDomains = newDomainFile;
                    Messenger.Default.Send<string, PreferencesWindow>("PREF_CURRENT_DOMAIN_EX_SCROLL");
                }
                else
                {
                    CurrentExcludeDomains = newDomainFile;
                }
            }

        }
        /// <summary>
        /// Appends one line to the domains file and leaves CurrentDomains to the watcher. The input
        /// box is cleared only when a line was written, so an invalid or duplicate entry stays for
        /// the user to edit.
        /// </summary>
        private void AddDomain()
        {
            if (!IsBusy)
            {
                IsBusy = true;
                try
                {
                    // Recreates the file if Reset or anything else deleted it, since AppendText
                    // follows.
                    CheckFile(DomainFileFullPath);
                
                    string domainToAdd = ValidateAndStripDomain(DomainToAdd);

                    // The duplicate check ignores case and runs against the in-memory list, which
                    // reflects the file as of the watcher's last read.
                    if (domainToAdd != null
                        && !CurrentDomains.Any((a) => a.ToLower() == domainToAdd.ToLower()))
                    {
                        using (StreamWriter sw = File.AppendText(DomainFileFullPath))
                        {
                            sw.WriteLine(domainToAdd);
                        }

                        DomainToAdd = "";
                    }
                }
                catch (Exception ex)
                {
                    // A file held by the watcher must not leave IsBusy set, or every later edit
                    // is ignored.
                    Logger.LogException(ex);
                }

                IsBusy = false;
            }
        }

        /// <summary>
        /// Same flow as AddDomain, applied to the exclude file and list.
        /// </summary>
        private void AddDomainEx()
        {
            if (!IsBusy)
            {
                IsBusy = true;
                try
                {
                    CheckFile(DomainExFileFullPath);

                    string domainToExclude = ValidateAndStripDomain(DomainToExclude);

                    if (domainToExclude != null
                        && !CurrentExcludeDomains.Any((a) => a.ToLower() == domainToExclude.ToLower()))
                    {
                        using (StreamWriter sw = File.AppendText(DomainExFileFullPath))
                        {
                            sw.WriteLine(domainToExclude);
                        }
                        DomainToExclude = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }

                IsBusy = false;
            }
        }

        private string ValidateAndStripDomain(string domain)
        {
            if (string.IsNullOrEmpty(domain))
            {
                return null;
            }

            // The dot test runs on the raw input, before the scheme and path are removed.
            int nameIndex = domain.IndexOf(".");

            if (nameIndex == -1)
            {
                return null;
            }

            domain = domain.Replace("http://","");
            domain = domain.Replace("https://", "");

            // It will probably at the end , so put it in this order
            string[] charCheck = new string[]{ "?", "/" };
            

            // Int32.MaxValue marks that neither character was found, in which case the string is
            // returned whole.
            int index = Int32.MaxValue;

            foreach (string checker in charCheck)
            {
                int resultIndex = domain.IndexOf(checker);
                if (resultIndex != -1 && resultIndex < index)
                    index = resultIndex;
                
            }
            
            if (index != Int32.MaxValue)
                return domain.Substring(0, index);
                
            return domain;
        }

        /// <summary>
        /// Acts only when CurrentDomains holds the domain, ignoring case. The file is then
        /// rewritten without every line that matches ignoring case, so case variants and repeats
        /// all go, and the remaining lines keep their order.
        /// </summary>
        private void RemoveDomain(string domain)
        {
            if (!IsBusy)
            {
                IsBusy = true;
                try
                {
                    CheckFile(DomainFileFullPath);

                    if (!String.IsNullOrWhiteSpace(domain)
                       && CurrentDomains.Any((a) => a.ToLower() == domain.ToLower()))
                    {
                        string[] domains = File.ReadAllLines(DomainFileFullPath);
                        List<String> newDomains = new List<String>();

                        foreach (string tempDomain in domains)
                        {
                            if (tempDomain.ToLower() != domain.ToLower())
                                newDomains.Add(tempDomain);
                        }

                        File.WriteAllLines(DomainFileFullPath, newDomains.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }

                IsBusy = false;
            }
        }

        /// <summary>
        /// Same flow as RemoveDomain, applied to the exclude file and list.
        /// </summary>
        private void RemoveDomainEx(string domain)
        {
            if (!IsBusy)
            {
                IsBusy = true;
                try
                {
                    CheckFile(DomainExFileFullPath);

                    if (!String.IsNullOrWhiteSpace(domain)
                       && CurrentExcludeDomains.Any((a) => a.ToLower() == domain.ToLower()))
                    {
                        string[] domains = File.ReadAllLines(DomainExFileFullPath);
                        List<String> newDomains = new List<String>();

                        foreach (string tempDomain in domains)
                        {
                            if (tempDomain.ToLower() != domain.ToLower())
                                newDomains.Add(tempDomain);
                        }

                        File.WriteAllLines(DomainExFileFullPath, newDomains.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }

                IsBusy = false;
            }
        }


        /// <summary>
        /// Check if a file exists at the specificed path. If not, create.
        /// </summary>
        /// <param name="path"></param>
        private void CheckFile(string path)
        {
            if (!File.Exists(path))
            {
                // The using disposes the stream File.Create returns, releasing the handle before
                // callers append to or read the new empty file.
                using (File.Create(path)) { };
            }
        }

        /// <summary>
        /// Restricts deserialization of the protected settings file to the settings type.
        /// </summary>
        private sealed class ProtectedSettingsBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only the full type name is compared; the assembly name is not checked.
                if (typeName == typeof(ProtectedSettings).FullName)
                    return typeof(ProtectedSettings);

                throw new SerializationException("Unexpected type in protected settings: " + typeName);
            }
        }
    }
}
