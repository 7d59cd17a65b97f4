/*
 * Lists the programs registered under the local machine's Uninstall key, in both the 32-bit and
 * 64-bit registry views, and picks out those whose names match a fixed list of products.
 * GetConflictApps gathers the entries that IsProgramVisible keeps and returns at most one match
 * per listed name. UninstallApp takes one such entry, splits its uninstall string into folder,
 * executable and arguments, and runs it, blocking until the uninstaller exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;
using RenmeLin.Models;

namespace RenmeLin.Common
{
    public class DiagnoseUtils
    {

        const string registry_key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Each subkey is one registration. Only those passing IsProgramVisible become an App,
        /// built from the display name and uninstall string.
        /// </summary>
        static IEnumerable<App> GetInstalledProgramsFromRegistry(RegistryView registryView)
        {
            List<App> apps = new List<App>();
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView)
                   .OpenSubKey(registry_key))
            {
                foreach (string subkey_name in key.GetSubKeyNames())
                {
                    using (RegistryKey subkey = key.OpenSubKey(subkey_name))
                    {
                        if (IsProgramVisible(subkey))
                        {
                            apps.Add(new App((string)subkey.GetValue("DisplayName"),
                            (string)subkey.GetValue("UninstallString")));
                        }
                    }
                }
            }
            return apps;
        }

        /// <summary>
        /// Returns false when there is no uninstall string or starting the process throws, and true
        /// once the process has exited, whatever its exit code. Double quotes are stripped from
        /// app.UninstallLink in place, so the caller's object keeps the changed string.
        /// </summary>
        public static bool UninstallApp(App app)
        {
            if (app.UninstallLink == null)
                return false;
            app.UninstallLink = app.UninstallLink.Replace("\"", "");

            string cmd;
            string path;
            string arguments;
            // The MsiExec test is case-sensitive, so a link spelled msiexec.exe takes the regular
            // branch.
            if (!app.UninstallLink.Contains("MsiExec.exe"))
            {
                // regular installer: the folder ends at the last backslash before ".exe", in any
                // case, so a path among the arguments stays with them
                int exeEnd = app.UninstallLink.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4;
                path = app.UninstallLink.Substring(0, app.UninstallLink.LastIndexOf("\\", exeEnd - 1) + 1); // path
                cmd = app.UninstallLink.Substring(path.Length, exeEnd - path.Length); // command without its arguments
                arguments = app.UninstallLink.Substring(exeEnd); // arguments
            }
            else
            {
                // msi install
                path = "";
                cmd = "MsiExec.exe"; // command 
                // cmd.IndexOf(".exe") is 7, so arguments start at position 11 of the link.
                // MsiExec.exe /X{id} gives " /X{id}".
                arguments = app.UninstallLink.Substring(cmd.IndexOf(".exe") + 4); // arguments
            }

            try
            {
                ProcessStartInfo startInfo;
                if (arguments.Length > 0)
                {
                    startInfo = new ProcessStartInfo((path + cmd), arguments)
                    {
                        CreateNoWindow = false,
                        UseShellExecute = false,
                        RedirectStandardOutput = false,
                    };
                }
                else
                {
                    startInfo = new ProcessStartInfo((path + cmd))
                    {
                        CreateNoWindow = false,
                        UseShellExecute = false,
                        RedirectStandardOutput = false,
                    };
                }

                using (Process uninstallProcess = new Process()
                {
                    StartInfo = startInfo,
                    EnableRaisingEvents = true,
                })
                {
                    uninstallProcess.Exited += uninstallProcess_Exited;
                    uninstallProcess.StartInfo.Verb = "runas";
                    uninstallProcess.Start();
                    // This blocks the caller until the uninstaller ends. The Exited handler logs
                    // when that happens.
                    uninstallProcess.WaitForExit();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        static void uninstallProcess_Exited(object sender, EventArgs e)
        {
            Logger.Log("uninstall done ", Logger.LogType.OTHER);
        }

        /// <summary>
        /// An entry is kept only if it has a non-empty DisplayName, no ReleaseType, no
        /// ParentDisplayName, no SystemComponent value of any kind (even zero hides it), and a name
        /// without Windows Driver Package.
        /// </summary>
        static bool IsProgramVisible(RegistryKey subkey)
        {
            string displayName = (string)subkey.GetValue("DisplayName");
            string releaseType = (string)subkey.GetValue("ReleaseType");
            object systemComponent = subkey.GetValue("SystemComponent");
            string parentDisplayName = (string)subkey.GetValue("ParentDisplayName");

            return
                !String.IsNullOrEmpty(displayName)
                && String.IsNullOrEmpty(releaseType)
                && String.IsNullOrEmpty(parentDisplayName)
                && systemComponent == null
                && !displayName.Contains("Windows Driver Package");
        }

        public static List<App> GetConflictApps()
        {
            List<App> installedApps = new List<App>();
            installedApps.AddRange(GetInstalledProgramsFromRegistry(RegistryView.Registry32));
            installedApps.AddRange(GetInstalledProgramsFromRegistry(RegistryView.Registry64));

            List<String> checkList = new List<string>()
            {
                "Spotflux",
                "proXPN",
                "VyprVPN",
                "PrivateTunnel",
            };

            // Matching is a case-insensitive substring search, over the 32-bit entries first and
            // then the 64-bit ones. A matched name is removed from checkList, so each name yields
            // at most one App. For example, two VyprVPN entries give one result.
            List<App> conflicts = new List<App>();
            string found = string.Empty;
            foreach (App app in installedApps)
            {
                foreach (string str in checkList)
                {
                    if (app.Name.ToLower().Contains(str.ToLower()))
                    {
                        conflicts.Add(app);
                        found = str;
                        break;
                    }
                }
                if (found != string.Empty)
                {
                    checkList.Remove(found);
                    found = string.Empty;
                }
            }
            return conflicts;

        }
    }
}
