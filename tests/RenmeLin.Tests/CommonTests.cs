/*
 * Tests of RenmeLin.Common helpers that act on the machine they run on: the encrypted log, values
 * kept in isolated storage, uninstall entries in the registry and starting an uninstaller, along
 * with the validation queue, speed-test maths and version comparison. Some tests change real
 * state, writing under HKEY_LOCAL_MACHINE, into isolated storage and into temp folders, and delete
 * their registry keys and folders in finally blocks. The uninstall test writes a /bin/sh script
 * and runs chmod on it, so it needs both to be present.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using RenmeLin.Common;
using RenmeLin.Common.Validation;
using RenmeLin.Models;
using Xunit;

namespace RenmeLin.Tests
{
    public class CommonTests
    {
        [Fact]
        public void Logger_WritesAnEncryptedLineThatGetLogFilesReturns()
        {
            // The Guid makes the line unique, so a match can only come from this call.
            string line = "log test " + Guid.NewGuid();
            Logger.Log(line, Logger.LogType.Info);

            string found = null;
            foreach (var file in Logger.GetLogFiles())
            {
                using (file)
                {
                    foreach (var entry in XDocument.Load(file.Stream).Root.Elements("log"))
                    {
                        // Each log element holds Base64 text of UTF-8 bytes protected with DPAPI
                        // at machine scope and no extra entropy; it is decoded and unprotected
                        // before the search.
                        var text = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(entry.Value), null, DataProtectionScope.LocalMachine));
                        if (text.Contains(line))
                        {
                            // The loop does not stop at a match; the last matching entry is kept.
                            found = text;
                        }
                    }
                }
            }
            Assert.NotNull(found);
            Assert.StartsWith("Info at : ", found);
        }

        [Fact]
        public void StorageHelper_KeepsCountriesAndSelectedCountry()
        {
            var countries = new ObservableCollection<Country> { new Country(0, "ca", "Canada"), new Country(1, "fr", "France") };
            StorageHelper.SaveObject("STORE_COUNTRIES", countries);
            StorageHelper.SaveObject("STORE_SELECTED_COUNTRY", countries[1]);
            StorageHelper.SaveObject("STORE_INTELLIBEAR", DnsMode.Exclusion);

            var restored = StorageHelper.GetObject<ObservableCollection<Country>>("STORE_COUNTRIES");
            Assert.Equal(new[] { "ca", "fr" }, restored.Select(c => c.Code));
            Assert.Equal("France", StorageHelper.GetObject<Country>("STORE_SELECTED_COUNTRY").Name);
            Assert.Equal(DnsMode.Exclusion, StorageHelper.GetObject<DnsMode>("STORE_INTELLIBEAR"));

            StorageHelper.DeleteObject("STORE_SELECTED_COUNTRY");
            Assert.False(StorageHelper.HasObject("STORE_SELECTED_COUNTRY"));
            // A key never saved gives null for a reference type rather than throwing.
            Assert.Null(StorageHelper.GetObject<NetworkConfiguration>("STORE_NETWORK_MISSING"));
        }

        [Fact]
        public void SafeSave_RoundTripsThroughTheSettingsAndMissingKeyIsEmpty()
        {
            Utils.SafeSave("STORE_TEST_PASS", "s3cret");
            Assert.True(System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Contains("STORE_TEST_PASS"));
            // The value kept in the settings under the key is not the plain text; SafeRestore
            // turns it back, and a key never saved restores as an empty string.
            Assert.NotEqual("s3cret", System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings["STORE_TEST_PASS"]);
            Assert.Equal("s3cret", Utils.SafeRestore("STORE_TEST_PASS"));
            Assert.Equal(string.Empty, Utils.SafeRestore("STORE_TEST_NONE"));
        }

        [Fact]
        public void GetConflictApps_FindsAConflictOnceAndSkipsSystemComponents()
        {
            string root = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // Two uninstall entries are made: one named like a conflicting VPN, and one with
            // SystemComponent set to 1, which the scan must skip.
            using (var key = Registry.LocalMachine.CreateSubKey(root + @"\TestVypr"))
            {
                key.SetValue("DisplayName", "VyprVPN 2.0");
                key.SetValue("UninstallString", @"C:\Vypr\uninstall.exe /S");
            }
            using (var key = Registry.LocalMachine.CreateSubKey(root + @"\TestSpotflux"))
            {
                key.SetValue("DisplayName", "Spotflux");
                key.SetValue("SystemComponent", 1);
            }
            try
            {
                var conflicts = DiagnoseUtils.GetConflictApps();
                Assert.Single(conflicts, a => a.Name == "VyprVPN 2.0");
                Assert.DoesNotContain(conflicts, a => a.Name == "Spotflux");
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(root + @"\TestVypr");
                Registry.LocalMachine.DeleteSubKeyTree(root + @"\TestSpotflux");
            }
        }

        [Fact]
        public void UninstallApp_StartsTheUninstallerWithItsArguments()
        {
            // An uninstaller, its extension in upper case, that records the arguments it was
            // started with.
            string dir = Path.Combine(Path.GetTempPath(), "uninstall" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string uninstaller = Path.Combine(dir, "uninstall.EXE");
            // The script writes all its arguments, joined by spaces, to args.txt in its own
            // folder, so the asserts can read what the uninstaller was given.
            File.WriteAllText(uninstaller, "#!/bin/sh\nprintf '%s\\n' \"$*\" > \"$(dirname \"$0\")/args.txt\"\n");
            // chmod +x makes the script runnable, and WaitForExit ensures that is done before
            // UninstallApp starts it.
            System.Diagnostics.Process.Start("chmod", "+x \"" + uninstaller + "\"").WaitForExit();
            try
            {
                // A quoted path ending in .EXE in upper case must be split from the /S that
                // follows it.
                Assert.True(DiagnoseUtils.UninstallApp(new App("Other VPN", "\"" + dir + "\\uninstall.EXE\" /S")));
                Assert.Equal("/S", File.ReadAllText(Path.Combine(dir, "args.txt")).Trim());

                // A folder among the arguments stays with them. (Mono reads a backslash in the
                // argument string as an escape: D:\\Logs arrives as D:\Logs.)
                Assert.True(DiagnoseUtils.UninstallApp(new App("Other VPN", dir + "\\uninstall.EXE /S /D=D:\\\\Logs")));
                Assert.Equal("/S /D=D:\\Logs", File.ReadAllText(Path.Combine(dir, "args.txt")).Trim());
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ValidationQueue_GivesFirstOutstandingErrorThenNull()
        {
            var queue = new ValidationQueue();
            queue.AddValidation(new ValidationObject("Email", "Email is required."));
            queue.AddValidation(new ValidationObject("Password", "Password is required."));
            // Pop gives the first validation that still has an error and does not remove it, so a
            // second Pop gives the same one.
            Assert.Equal("Email is required.", queue.Pop().Error);
            Assert.Equal("Email is required.", queue.Pop().Error);

            // Adding an empty error under a name already queued clears that name's error, so Pop
            // moves on to Password and then gives null.
            queue.AddValidation(new ValidationObject("Email", string.Empty));
            Assert.Equal("Password is required.", queue.Pop().Error);
            queue.AddValidation(new ValidationObject("Password", string.Empty));
            Assert.Null(queue.Pop());
        }

        [Fact]
        public void SpeedTest_ComputesRateAndNeverDividesByZero()
        {
            var test = new SpeedTest("local");
            test.ChangeFileSize(10);
            test.TickStart = 1000;
            var changed = new System.Collections.Generic.List<string>();
            // The handler is attached after TickStart, so only changes caused by setting TickEnd
            // are recorded.
            test.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // Setting TickEnd computes the rate: 2500 ticks counted as 2.5 seconds give 10 / 2.5 =
            // 4 MBs, and Mbps is eight times that, 32.
            test.TickEnd = 3500;
            Assert.Equal(4.0, test.MBs);
            Assert.Equal(32.0, test.Mbps);
            // Views bound to the rates refresh when the end tick arrives.
            Assert.Contains("MBs", changed);
            Assert.Contains("Mbps", changed);

            test.ChangeFileSize(5);
            // Changing the size clears the rate: 5 over the same 2.5 seconds would give 2, yet MBs
            // reads 0.
            Assert.Equal(0, test.MBs);
            test.TickStart = 2000;
            test.TickEnd = 1000;
            // An end before the start gives 0 seconds, not a negative time.
            Assert.Equal(0, test.Seconds);
        }

        [Fact]
        public void UpdateInfo_IsNewerOnlyForAStrictlyGreaterParsableVersion()
        {
            Assert.True(new UpdateInfo("2.1.0", null).IsNewer(new UpdateInfo("2.0.11", null)));
            // An equal version is not newer, and a version that does not parse as numbers is never
            // newer, without an exception.
            Assert.False(new UpdateInfo("2.0.11", null).IsNewer(new UpdateInfo("2.0.11", null)));
            Assert.False(new UpdateInfo("beta", null).IsNewer(new UpdateInfo("2.0", null)));
        }
    }
}
