using System;

namespace RenmeLin.Installer.Model {
    public static class Logger {
        private static string _logPath;

        public static string LogPath {
            get {
                // Built once and kept, so every Log call in this process appends to the same
                // timestamped file.
                if (string.IsNullOrWhiteSpace(_logPath)) {
                    _logPath = string.Format("{0}\\EvdaLix_Installer_{1}.log", System.IO.Path.GetTempPath(), DateTime.Now.Ticks.ToString());
                }
                return _logPath;
            }
        }

        public static void Log(string log) {
            // Any write failure is ignored, so logging never throws to the caller.
            try {
                System.IO.File.AppendAllText(LogPath, log + Environment.NewLine);
            } catch {
            }
        }
    }

    public class InstallationEventAgrs : EventArgs {

        public int Percentage { get; private set; }
        public TimeSpan Duration { get; private set; }

        public InstallationEventAgrs(int percentage, TimeSpan duration) {
            Percentage = percentage;
            Duration = duration;
        }
    }
}
