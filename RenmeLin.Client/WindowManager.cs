using System;
using System.Runtime.InteropServices;

namespace RenmeLin.Client
{
    /// <summary>
    /// user32 calls that find, show, bring forward and send messages to a top-level window.
    /// </summary>
    public static class WindowManager
    {
        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, WindowShowStyle style);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }

    /// <summary>
    /// The SW_* values of ShowWindow.
    /// </summary>
    public enum WindowShowStyle : int
    {
        ShowNormal = 1
    }
}
