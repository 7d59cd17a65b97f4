/*
 * Attaches a new console to the process and points Console output at it with AutoFlush on, so each
 * write shows at once; any exception is logged as a warning.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RenmeLin.Common
{
    /// <summary>
    /// Opens a console window for the debug log of a windowed program.
    /// </summary>
    public static class ConsoleManager
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        public static void Show()
        {
            try
            {
                // AllocConsole returns false when the process already has a console, and Console
                // output is then left as it was.
                if (AllocConsole())
                {
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Console: " + ex.Message, Logger.LogType.Warning);
            }
        }
    }
}
