/*
 * Observable timing of one named test. Callers set TickStart and TickEnd in milliseconds, and
 * Seconds, MBs and Mbps are recomputed from them and the file size on every read. The file size
 * starts at 1, and ChangeFileSize resets both ticks.
 */
using System;

namespace RenmeLin.Models
{
    public class SpeedTest : ModelBase
    {
        public string Name
        {
            get;
            private set;
        }

        private double _tickStart;

        public double TickStart
        {
            get
            {
                return _tickStart;
            }
            set
            {
                if (_tickStart != value)
                {
                    _tickStart = value;
                    RaisePropertyChanged("TickStart");
                }
            }
        }

        private double _tickEnd;

        public double TickEnd
        {
            get
            {
                return _tickEnd;
            }
            set
            {
                if (_tickEnd != value)
                {
                    _tickEnd = value;
                    RaisePropertyChanged("TickEnd");
                    // Seconds, MBs and Mbps depend on TickEnd, so they are raised with it.
                    // TickStart does not raise them, so setting TickStart after TickEnd leaves bound
                    // views stale.
                    RaisePropertyChanged("Seconds");
                    RaisePropertyChanged("MBs");
                    RaisePropertyChanged("Mbps");
                }
            }
        }

        public double Seconds
        {
            get
            {
                double res = (TickEnd - TickStart) / 1000.0;
                // An unset end, or an end before the start, yields 0 rather than a negative time.
                return res > 0 ? res : 0d;
            }
        }

        public double MBs
        {
            get
            {
                // Example: size 10, TickStart 1000 and TickEnd 3000 give 2 seconds and 5.00. A
                // zero duration returns 0 instead of dividing by zero.
                return Seconds > 0 ? Math.Round(_fileSize / Seconds, 2) : 0;
            }
        }

        public double Mbps
        {
            get
            {
                // Multiplies the already-rounded MBs, so 5.00 becomes 40.
                return MBs * 8;
            }
        }

        private int _fileSize = 1;

        public SpeedTest(string name)
        {
            Name = name;
        }

        public void ChangeFileSize(int size)
        {
            _fileSize = size;
            Clear();
        }

        public void Clear()
        {
            // TickStart is zeroed first so that TickEnd's setter, which raises the derived values,
            // runs last. If TickEnd is already 0, no derived-value notification is raised.
            TickStart = 0;
            TickEnd = 0;
        }
    }
}
