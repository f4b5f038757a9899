/*
 * Polls a DesktopIconReader on a background STA thread and caches a copy of each successful
 * result, stamped with the Stopwatch time taken just before that read. TryGetFreshBounds returns
 * copies only while the cache is younger than the maximum age. The gate lock guards snapshot,
 * capturedAt and disposed between the worker and its callers. Dispose only marks the monitor
 * disposed and signals stop. The worker then leaves its wait, and its finally block clears the
 * snapshot and closes the event, so the event is never closed while the worker could still wait on
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;

namespace SovietRoom
{
    // Reads the desktop icon rectangles in screen coordinates; false when they are unknown.
    internal delegate bool DesktopIconReader(out List<Rectangle> bounds);

    // Icon bounds are read on a worker thread; the last snapshot is
    // served until it grows too old.
    internal sealed class DesktopIconMonitor : IDisposable
    {
        private readonly object gate = new object();
        private readonly ManualResetEvent stop =
            new ManualResetEvent(false);
        private readonly DesktopIconReader reader;
        private readonly int intervalMilliseconds;
        /// <summary>
        /// Kept in seconds because an age is Stopwatch ticks divided by Stopwatch.Frequency; for
        /// example, 2000 ms becomes 2.0.
        /// </summary>
        private readonly double maximumAgeSeconds;
        private List<Rectangle> snapshot;
        /// <summary>
        /// Taken before the read starts, so a slow read makes the snapshot count as older, not
        /// younger.
        /// </summary>
        private long capturedAt;
        private bool disposed;

        /// <summary>
        /// Polls every 500 ms and serves a snapshot for up to 2000 ms after its read began, so a
        /// few failed reads in a row go unnoticed by callers.
        /// </summary>
        internal DesktopIconMonitor()
            : this(DesktopIcons.TryGetBounds, 500, 2000)
        {
        }

        internal DesktopIconMonitor(DesktopIconReader reader,
            int intervalMilliseconds, int maximumAgeMilliseconds)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            if (intervalMilliseconds <= 0)
            {
                throw new ArgumentOutOfRangeException("intervalMilliseconds");
            }
            if (maximumAgeMilliseconds <= 0)
            {
                throw new ArgumentOutOfRangeException("maximumAgeMilliseconds");
            }
            this.reader = reader;
            this.intervalMilliseconds = intervalMilliseconds;
            maximumAgeSeconds = maximumAgeMilliseconds / 1000.0;
            Thread thread = new Thread(ReadLoop);
            thread.Name = "SovietRoom desktop icon bounds";
            thread.IsBackground = true;
            // Accessibility calls run on an STA worker.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// With a 2-second limit, a snapshot captured 2.5 s ago gives false and null, while one
        /// captured 1.5 s ago gives a copy that the caller may change freely.
        /// </summary>
        internal bool TryGetFreshBounds(out List<Rectangle> bounds)
        {
            lock (gate)
            {
                bounds = null;
                if (disposed || snapshot == null) return false;
                double age = (double)(Stopwatch.GetTimestamp() - capturedAt) /
                    Stopwatch.Frequency;
                if (age > maximumAgeSeconds) return false;
                bounds = new List<Rectangle>(snapshot);
                return true;
            }
        }

        private void ReadLoop()
        {
            try
            {
                while (true)
                {
                    lock (gate) { if (disposed) return; }
                    try
                    {
                        long timestamp = Stopwatch.GetTimestamp();
                        List<Rectangle> current;
                        if (reader(out current) && current != null)
                        {
                            lock (gate)
                            {
                                // Checked again because Dispose may run during the read; storing
                                // the result afterwards would bring back the snapshot that Dispose
                                // cleared.
                                if (disposed) return;
                                snapshot = new List<Rectangle>(current);
                                capturedAt = timestamp;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Keep the last snapshot until it becomes stale.
                    }
                    // Returns true as soon as Dispose sets stop, so shutdown does not wait out the
                    // interval.
                    if (stop.WaitOne(intervalMilliseconds)) return;
                }
            }
            finally
            {
                lock (gate)
                {
                    disposed = true;
                    snapshot = null;
                    stop.Close();
                }
            }
        }

        /// <summary>
        /// Does not wait for the worker. A read already in progress still finishes, but the check
        /// under the lock discards its result.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                snapshot = null;
                stop.Set();
            }
        }
    }
}
