/*
 * Stores objects by key as XML files in the user's isolated store for this assembly, one file per
 * key, using DataContractSerializer. Every public method takes the same static lock and opens a
 * fresh store handle, so calls from threads of this process run one at a time. A key maps straight
 * to a path: the key "session" becomes "objects/session.xml". A read of a missing key gives
 * default(T). A save replaces the whole file. DeleteAll empties the folder but leaves the folder
 * itself.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;

namespace RenmeLin.Common
{
    /// <summary>
    /// Keyed object store in the user's isolated storage, one file a key, written with the data
    /// contract serializer so that types with private setters come back whole.
    /// </summary>
    public static class StorageHelper
    {
        /// <summary>
        /// Every object file lives in this one subfolder, which is why DeleteAll can clear the
        /// whole store by listing it.
        /// </summary>
        private const string FOLDER = "objects";

        /// <summary>
        /// Shared by all five public methods, so a save and a read of the same key never overlap
        /// within this process.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// The key is used as given, without escaping, so it has to be a valid file name.
        /// </summary>
        private static string GetPath(string key)
        {
            return FOLDER + "/" + key + ".xml";
        }

        public static bool HasObject(string key)
        {
            lock (_lock)
            {
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    return store.FileExists(GetPath(key));
                }
            }
        }

        /// <summary>
        /// Default of T when the key is absent.
        /// </summary>
        public static T GetObject<T>(string key)
        {
            lock (_lock)
            {
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    // For reference types default(T) is null, and for value types it is the zero
                    // value, such as 0 for int.
                    if (!store.FileExists(GetPath(key)))
                    {
                        return default(T);
                    }
                    using (var stream = store.OpenFile(GetPath(key), FileMode.Open, FileAccess.Read))
                    {
                        // T must be the same type that SaveObject was called with, because the
                        // serializer checks the root element against typeof(T).
                        return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
                    }
                }
            }
        }

        public static void SaveObject<T>(string key, T value)
        {
            lock (_lock)
            {
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    // OpenFile does not create missing folders, so the folder is created first.
                    // The call does nothing when the folder already exists.
                    store.CreateDirectory(FOLDER);
                    // FileMode.Create truncates an existing file, so a shorter new value leaves
                    // none of the older, longer XML behind.
                    using (var stream = store.OpenFile(GetPath(key), FileMode.Create, FileAccess.Write))
                    {
                        new DataContractSerializer(typeof(T)).WriteObject(stream, value);
                    }
                }
            }
        }

        public static void DeleteObject(string key)
        {
            lock (_lock)
            {
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    if (store.FileExists(GetPath(key)))
                    {
                        store.DeleteFile(GetPath(key));
                    }
                }
            }
        }

        public static void DeleteAll()
        {
            lock (_lock)
            {
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    if (store.DirectoryExists(FOLDER))
                    {
                        // GetFileNames returns bare names without the folder, so the folder prefix
                        // is added back before each delete.
                        foreach (string file in store.GetFileNames(FOLDER + "/*"))
                        {
                            store.DeleteFile(FOLDER + "/" + file);
                        }
                    }
                }
            }
        }
    }
}
