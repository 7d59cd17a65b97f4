/*
 * Holds static helpers for the client. They cover platform checks, the user data and install
 * paths, the website root, the OS name read through WMI, process killing, browser launch, the
 * local IPv4 address and an e-mail check. They also run start-at-logon through schtasks.exe and
 * store DPAPI-protected strings in isolated application settings. Most helpers that touch the
 * system catch exceptions, log them through Logger and return a fallback value, so callers get an
 * empty string, -1 or false instead of an exception.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RenmeLin.Common
{
    public static class Utils
    {
        /// <summary>
        /// This is the folder name appended to the roaming ApplicationData path in
        /// GetApplicationDataDirectory.
        /// </summary>
        private const string APP_FOLDER = "EvdaLix";

        /// <summary>
        /// The same task name is used to query, create and delete, which keeps the three schtasks
        /// calls pointing at one task.
        /// </summary>
        private const string TASK_NAME = "EvdaLix";

        /// <summary>
        /// This root is returned when IsProd is true and no DomainBase setting exists.
        /// </summary>
        private const string WEBSITE_BASE = "https://evdalix.example/";

        /// <summary>
        /// This root is returned only when IsProd is false and DomainBase is not set.
        /// </summary>
        private const string WEBSITE_BASE_STAGING = "https://staging.evdalix.example/";

        /// <summary>
        /// False points the program at the staging hosts and shows the debug console.
        /// </summary>
        public static bool IsProd
        {
            // The getter returns true, so the staging root is reached only through the DomainBase
            // setting.
            get { return true; }
        }

        public static bool IsGodModeUnlocked { get; set; }

        /// <summary>
        /// Null in normal runs; set by the -uitest switch.
        /// </summary>
        public static UITestMode? UITestMode { get; set; }

        public static bool IsHigherThanXp
        {
            // Vista is version 6.0, while XP is 5.1 and XP x64 is 5.2, so 5 >= 6 is false and
            // XP-era systems give false.
            get { return Environment.OSVersion.Version.Major >= 6; }
        }

        /// <summary>
        /// The NDIS 6 adapter and its OpenVPN build (v3) run from Vista on; XP keeps v2.
        /// </summary>
        public static bool IsAdapterV3
        {
            get { return IsHigherThanXp; }
        }

        public static bool Is64bit()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// Per-user data folder, created when missing and given without a trailing separator.
        /// </summary>
        public static string GetApplicationDataDirectory()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), APP_FOLDER);
            // Directory.CreateDirectory does nothing for an existing folder, so every call can be
            // repeated and callers can write into the path right away.
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Install folder, ending with a separator.
        /// </summary>
        public static string GetAppDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// The appSettings key "DomainBase" overrides the website root.
        /// </summary>
        public static string GetBaseWebsite()
        {
            // The ?? operator replaces only null, so a DomainBase key that is present but empty is
            // returned as an empty string.
            return ConfigurationManager.AppSettings["DomainBase"] ?? (IsProd ? WEBSITE_BASE : WEBSITE_BASE_STAGING);
        }

        public static bool PingEvdaLix()
        {
            return NetworkHelper.TestWebNavigation(GetBaseWebsite(), 5000);
        }

        public static string GetOSFriendlyName()
        {
            try
            {
                // On failure, or when the query returns no rows, the method falls back to
                // Environment.OSVersion.ToString(), which gives a form like "Microsoft Windows NT
                // 6.1.7601 Service Pack 1".
                using (var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject os in searcher.Get())
                    {
                        // Returning inside the loop means only the first object's Caption is used.
                        return os["Caption"].ToString().Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("OS name: " + ex.Message, Logger.LogType.Warning);
            }
            return Environment.OSVersion.ToString();
        }

        public static void FindAndKillProcess(string processName)
        {
            // The name has to be given without ".exe". Each match is killed separately, so a
            // failure on one process is logged and the loop goes on to the next.
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                try
                {
                    process.Kill();
                    // This waits at most 5 seconds. A timeout is not reported, so the process may
                    // still be running when the method returns.
                    process.WaitForExit(5000);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, Logger.LogType.PROCESS);
                }
            }
        }

        public static void LaunchBrowser(string url)
        {
            try
            {
                // UseShellExecute has to be true for a URL to open in the default browser, because
                // without the shell Process.Start treats the string as an executable path.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public static string GetLocalIPAddress()
        {
            // The result is the first IPv4 address in the host's DNS entry. Which adapter it
            // belongs to depends on that order, and an empty string comes back when the host has
            // no IPv4 address.
            var address = Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return address == null ? string.Empty : address.ToString();
        }

        public static bool IsValidEmail(string email)
        {
            return !string.IsNullOrWhiteSpace(email)
                && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        #region Start with Windows (scheduled task)
        public static bool IsStartupEnabled()
        {
            // schtasks /Query exits with 0 only when the task exists. Any other code counts as
            // disabled, including -1 when schtasks cannot be started.
            return RunSchtasks("/Query /TN \"" + TASK_NAME + "\"") == 0;
        }

        public static void CreateTask(string commandLine)
        {
            // /F overwrites an existing task, and /SC ONLOGON with /RL HIGHEST runs it at logon
            // with highest rights. Quotes inside the command are escaped so they survive inside
            // the quoted /TR value, so "C:\A\x.exe" becomes \"C:\A\x.exe\".
            RunSchtasks(string.Format("/Create /F /RL HIGHEST /SC ONLOGON /TN \"{0}\" /TR \"{1}\"", TASK_NAME, commandLine.Replace("\"", "\\\"")));
        }

        public static void RemoveTask()
        {
            RunSchtasks("/Delete /F /TN \"" + TASK_NAME + "\"");
        }

        /// <summary>
        /// Returns the exit code, or -1 when schtasks cannot be started. WaitForExit has no
        /// timeout, so the caller blocks until schtasks ends.
        /// </summary>
        private static int RunSchtasks(string arguments)
        {
            try
            {
                var info = new ProcessStartInfo("schtasks.exe", arguments) { UseShellExecute = false, CreateNoWindow = true };
                using (var process = Process.Start(info))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, Logger.LogType.PROCESS);
                return -1;
            }
        }
        #endregion

        #region Protected settings
        /// <summary>
        /// Stores the value DPAPI-protected for the current user in the application settings,
        /// under the key itself.
        /// </summary>
        public static void SafeSave(string key, string value)
        {
            var settings = IsolatedStorageSettings.ApplicationSettings;
            // A null value is stored as the empty string. No entropy is passed, and CurrentUser
            // scope means only the same Windows user can read the value back.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value ?? string.Empty), null, DataProtectionScope.CurrentUser);
            // The bytes are stored as Base64 text, which SafeRestore expects to find under the
            // key.
            settings[key] = Convert.ToBase64String(data);
            // Save writes the settings to storage at once, so the value outlives the process.
            settings.Save();
        }

        /// <summary>
        /// Empty when the key is absent or cannot be read.
        /// </summary>
        public static string SafeRestore(string key)
        {
            try
            {
                var settings = IsolatedStorageSettings.ApplicationSettings;
                if (!settings.Contains(key))
                {
                    return string.Empty;
                }
                // A stored value that is not a string, is not valid Base64, or was protected by
                // another user throws here. The catch block then turns that into an empty string.
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String((string)settings[key]), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return string.Empty;
            }
        }
        #endregion
    }
}
