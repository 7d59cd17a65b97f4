/*
 * Appends text lines to one log file in the user's temp folder, whose name is fixed on first use.
 */
using System;
using System.IO;

namespace RenmeLin.Installer.Model
{
    /// <summary>
    /// This is a simple class to log to temp file
    /// </summary>
    public static class Logger
    {
        static string _logPath;

        public static string LogPath
        {
            get
            {
                // The tick count makes the name distinct per run, and caching the name keeps every
                // later call in this process writing to the same file.
                if (string.IsNullOrWhiteSpace(_logPath))
                    _logPath = $"{System.IO.Path.GetTempPath()}\\EvdaLix_Installer_{DateTime.Now.Ticks.ToString()}.log";
                return _logPath;
            }
        }

        public static void Log(string log)
        {
            // Any I/O failure is swallowed, so logging can never throw into the installer's flow
            // and a failed line is simply lost.
            try
            {
                File.AppendAllText(LogPath, log + Environment.NewLine);
            }
            catch { }
        }
    }
}
