/*
 * Tracks a transfer's byte count against a total size and reports each change, with a percentage,
 * to a subclass through Updated. Setting Size restarts the count, while setting Transferred
 * recomputes the percentage and notifies only when the value changes. ATimeProgressListener sits
 * between and forwards updates to UpdatedTime no more often than its interval, except when the
 * transfer is at Value.Zero or Percent is 100.
 */
using System;
using FenvoTra.Utils;

namespace FenvoTra.IO.Listener
{
    public abstract class AProgressListener : IProgressListener
    {
        /// <summary>
        /// The field is set directly, so no Updated call is made and Percent keeps its default
        /// until Size or Transferred is set.
        /// </summary>
        public AProgressListener(long size)
        {
            this.size = size;
        }

        private long size;

        public long Size
        {
            get
            {
                return size;
            }
            set
            {
                size        = value;
                transferred = Value.Zero;
                percent     = (byte)(size == Value.Zero ? 100 : Value.Zero);

                Updated(transferred, size, percent);
            }
        }

        private long transferred;

        public long Transferred
        {
            get
            {
                return transferred;
            }
            set
            {
                // Setting the same value again is ignored, so repeated reports of one position
                // send no duplicate Updated call.
                if (transferred == value)
                    return;

                // Example: 250 of 1000 bytes gives 25; the byte cast truncates the float, so 999
                // of 1000 gives 99.
                transferred = value;
                // A zero size counts as complete, as in Size.
                percent     = (byte)(size == Value.Zero ? 100 : (float)transferred / size * 100f);

                Updated(transferred, size, percent);
            }
        }

        private byte percent;
        public byte Percent { get { return percent; } }

        protected abstract void Updated(long transferred, long size, byte percent);
    }

    public abstract class ATimeProgressListener : AProgressListener
    {
        public ATimeProgressListener(long size, long interval) : base(size)
        {
            // Converts milliseconds to DateTime ticks.
            this.interval = TimeSpan.TicksPerMillisecond * interval;
        }

        /// <summary>
        /// Held in ticks: an interval of 500 ms is stored as 5,000,000, and Interval converts it
        /// back to milliseconds.
        /// </summary>
        private readonly long interval;
        public long Interval { get { return interval / TimeSpan.TicksPerMillisecond; } }

        /// <summary>
        /// time0 starts at zero, so the first update is always forwarded. It moves only on
        /// forwarded calls, so skipped updates do not push the next report back.
        /// </summary>
        private long time0;

        protected override void Updated(long transferred, long size, byte percent)
        {
            long time   = DateTime.UtcNow.Ticks;
            long passed = time - time0;

            // Percent reads the value the base class stored just before calling Updated, so it
            // matches the percent argument.
            if (passed < interval && transferred != Value.Zero && Percent != 100)
                return;

            this.UpdatedTime(transferred, size, percent);

            time0 = time;
        }

        protected abstract void UpdatedTime(long transferred, long size, byte percent);
    }
}
