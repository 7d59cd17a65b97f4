/*
 * Reads and writes the ProxyEnable and ProxyServer values in a given user's Internet Settings key
 * under HKEY_USERS. Because the key is addressed by SID, the process can reach any loaded user's
 * hive and not just its own. After each write, WinINet is sent a settings-changed notice and then
 * a refresh. ProxyConfig carries the two values that are read back.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RenmeLin.Common
{
    public class ProxyConfig
    {
        public bool IsEnabled { get; set; }

        public string ProxyServer { get; set; }
    }

    /// <summary>
    /// A user's WinINet proxy, kept in HKEY_USERS\&lt;sid&gt;.
    /// </summary>
    public static class InternetSettings
    {
        /// <summary>
        /// The path begins with a backslash, so userSid + KEY forms the full subkey path, e.g.
        /// "&lt;sid&gt;\Software\...\Internet Settings".
        /// </summary>
        private const string KEY = @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;

        private const int INTERNET_OPTION_REFRESH = 37;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        public static ProxyConfig GetProxyConfig(string userSid)
        {
            using (RegistryKey key = Registry.Users.OpenSubKey(userSid + KEY))
            {
                if (key == null)
                {
                    // A missing key reads as no proxy: IsEnabled is false and ProxyServer is null.
                    return new ProxyConfig();
                }
                // Any ProxyEnable other than 1 counts as disabled, and an absent ProxyEnable reads
                // as 0; an absent ProxyServer reads as empty.
                return new ProxyConfig
                {
                    IsEnabled = Convert.ToInt32(key.GetValue("ProxyEnable", 0)) == 1,
                    ProxyServer = (string)key.GetValue("ProxyServer", string.Empty)
                };
            }
        }

        public static void SetProxyConfig(string userSid, int proxyEnable, string proxyServer)
        {
            // CreateSubKey opens the key, or creates it when it is missing, so the write also
            // works for a user who has no such key yet.
            using (RegistryKey key = Registry.Users.CreateSubKey(userSid + KEY))
            {
                key.SetValue("ProxyEnable", proxyEnable, RegistryValueKind.DWord);
                // A null server is stored as an empty string, since SetValue does not accept null.
                key.SetValue("ProxyServer", proxyServer ?? string.Empty);
            }
            Refresh();
        }

        /// <summary>
        /// Tells WinINet that the settings changed.
        /// </summary>
        public static void Refresh()
        {
            try
            {
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                // The settings-changed notice goes first and the refresh second; neither return
                // value is checked.
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            catch (Exception ex)
            {
                Logger.Log("WinINet refresh: " + ex.Message, Logger.LogType.PROXY);
            }
        }
    }
}
