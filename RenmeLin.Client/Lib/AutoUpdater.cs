using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenmeLin.Common;
using RenmeLin.Models;

namespace RenmeLin.Client.Lib
{
    /// <summary>
    /// The update feed is a JSON UpdateInfo ({"Version": "2.1.0", "Url": "https://.../setup.exe"})
    /// at the website root, which the appSettings key "DomainBase" can point elsewhere.
    /// </summary>
    public static class AutoUpdater
    {
        private const string UPDATE_FILE = "update.json";
        private const string RELEASE_NOTE = "releasenotes/";

        /// <summary>
        /// A build is a beta when its informational version carries a pre-release tag, e.g.
        /// "2.1.0-beta".
        /// </summary>
        public static bool IsBeta
        {
            get
            {
                var info = Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute;
                return info != null && info.InformationalVersion.Contains("-");
            }
        }

        public static string GetReleaseNote()
        {
            return Utils.GetBaseWebsite() + RELEASE_NOTE;
        }

        /// <summary>
        /// Reads the feed and, when it names a newer version than the running one, downloads the
        /// installer into the data folder and returns the feed with LocalPath set. Null when there
        /// is nothing newer or any step fails (logged).
        /// </summary>
        public static async Task<UpdateInfo> CheckForUpdate()
        {
            try
            {
                using (var client = new WebClient())
                {
                    var update = JsonConvert.DeserializeObject<UpdateInfo>(await client.DownloadStringTaskAsync(Utils.GetBaseWebsite() + UPDATE_FILE));
                    var current = new UpdateInfo(Assembly.GetEntryAssembly().GetName().Version.ToString(), null);
                    if (update == null || !update.IsNewer(current))
                    {
                        return null;
                    }

                    update.LocalPath = Path.Combine(Utils.GetApplicationDataDirectory(), Path.GetFileName(new Uri(update.Url).LocalPath));
                    await client.DownloadFileTaskAsync(update.Url, update.LocalPath);
                    Logger.Log("Update downloaded: " + update.Version, Logger.LogType.Info);
                    return update;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return null;
        }
    }
}
