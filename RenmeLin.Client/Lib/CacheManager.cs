/*
 * Keeps one cache directory under the application data directory, emptied when the shared instance
 * is first created. Byte arrays are written into it as randomly named files, and callers get back
 * each file's full path.
 */
using System;
using System.IO;
using RenmeLin.Common;

namespace RenmeLin.Client.Lib {

  public class CacheManager {

    private static CacheManager singletonInstance;

    public static CacheManager GetInstance() {
      if (singletonInstance == null) {
        singletonInstance = new CacheManager();
      }
      return singletonInstance;
    }

    public string Path {
      get {
        return Utils.GetApplicationDataDirectory() + @"\cache";
      }
    }

    private CacheManager() {
      Clear();
    }

    public string Add(byte[] data) {
      CheckDirectory();
      // GetRandomFileName gives a fresh name on each call, so adding the same bytes twice produces
      // two files.
      string filename = Path + @"\" + System.IO.Path.GetRandomFileName();
      File.WriteAllBytes(filename, data);
      return filename;
    }

    public void Clear() {
      CheckDirectory();
      string[] files = Directory.GetFiles(Path, "*.*", SearchOption.AllDirectories);
      foreach (string file in files) {
        try {
          // Files that cannot be deleted are skipped and stay in the cache.
          File.Delete(file);
        }
        catch (Exception) {
        }
      }
    }

    private void CheckDirectory() {
      if (!Directory.Exists(Path)) {
        Directory.CreateDirectory(Path);
      }
    }

  }
}
