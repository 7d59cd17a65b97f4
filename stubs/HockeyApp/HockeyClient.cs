// Stand-in for the HockeyApp crash-report SDK (HockeySDK.WPF), which is not served and whose
// service is retired: the members the client's App calls. It lists the crash files found in its
// crash folder and sends nothing, as there is no service to send to.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace HockeyApp
{
    public class HockeyClient
    {
        private static readonly HockeyClient _current = new HockeyClient();
        public static HockeyClient Current { get { return _current; } }

        private string _appId = "";

        /// <summary>
        /// Crash files are looked for in %LOCALAPPDATA%\HockeyApp\&lt;app id&gt;.
        /// </summary>
        private string CrashFolder
        {
            get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "HockeyApp", _appId); }
        }

        public HockeyClient Configure(string appId)
        {
            _appId = appId;
            return this;
        }

        /// <summary>
        /// Nothing is sent, so the contact is not kept.
        /// </summary>
        public void SetContactInfo(string user, string email)
        {
        }

        public Task<IEnumerable<string>> GetCrashFileNamesAsync()
        {
            return Task.Run(() => Directory.Exists(CrashFolder) ? Directory.GetFiles(CrashFolder).AsEnumerable() : Enumerable.Empty<string>());
        }

        /// <summary>
        /// No network: the crash files stay where they are and false tells that none was sent.
        /// </summary>
        public Task<bool> SendCrashesAsync(bool sendAutomatically)
        {
            return Task.FromResult(false);
        }
    }
}
