// Stand-in for Silverlight's System.IO.IsolatedStorage.IsolatedStorageSettings, which the .NET
// Framework lacks: a key/value store kept in the user's isolated storage, with the members the
// client and RenmeLin.Common call.
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private const string FILE_NAME = "__LocalSettings";
        private static IsolatedStorageSettings _applicationSettings;
        private readonly Dictionary<string, object> _settings;

        private IsolatedStorageSettings()
        {
            _settings = new Dictionary<string, object>();
            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    if (store.FileExists(FILE_NAME))
                    {
                        using (var stream = store.OpenFile(FILE_NAME, FileMode.Open, FileAccess.Read))
                        {
                            _settings = (Dictionary<string, object>)new BinaryFormatter().Deserialize(stream);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable store starts empty, as after Clear.
            }
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (_applicationSettings == null)
                {
                    _applicationSettings = new IsolatedStorageSettings();
                }
                return _applicationSettings;
            }
        }

        public object this[string key]
        {
            get { lock (_settings) { return _settings[key]; } }
            set { lock (_settings) { _settings[key] = value; } }
        }

        public bool Contains(string key)
        {
            lock (_settings) { return _settings.ContainsKey(key); }
        }

        public void Add(string key, object value)
        {
            lock (_settings) { _settings.Add(key, value); }
        }

        public bool Remove(string key)
        {
            lock (_settings) { return _settings.Remove(key); }
        }

        public void Clear()
        {
            lock (_settings) { _settings.Clear(); }
        }

        /// <summary>
        /// Settings reach the file only when Save is called; Silverlight's class also writes them
        /// when the application exits, which this stub never does.
        /// </summary>
        public void Save()
        {
            lock (_settings)
            {
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                using (var stream = store.OpenFile(FILE_NAME, FileMode.Create, FileAccess.Write))
                {
                    new BinaryFormatter().Serialize(stream, _settings);
                }
            }
        }
    }
}
