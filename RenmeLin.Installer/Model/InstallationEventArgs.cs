using System;

namespace RenmeLin.Installer.Model
{
    /// <summary>
    /// Event data carrying a progress percentage and a duration.
    /// </summary>
    public class InstallationEventArgs : EventArgs
    {
        public int Percentage { get; private set; }
        public TimeSpan Duration { get; private set; }

        /// <summary>
        /// Both values are stored unchecked, so a percentage outside 0–100 passes through, and both
        /// are read-only afterwards.
        /// </summary>
        public InstallationEventArgs(int percentage, TimeSpan duration)
        {
            Percentage = percentage;
            Duration = duration;
        }
    }
}
