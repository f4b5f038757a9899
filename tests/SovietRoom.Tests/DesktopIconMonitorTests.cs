/*
 * Checks that the icon monitor, driven by a scripted reader delegate, hands out copies of its last
 * good bounds and keeps serving them after reads begin to fail. It then checks that those bounds
 * are dropped once they grow too old.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Xunit;

namespace SovietRoom.Tests
{
    public class DesktopIconMonitorTests
    {
        [Fact]
        public void FreshSnapshotIsACopyAndAFailedReadKeepsItUntilItGoesStale()
        {
            int reads = 0;
            int failing = 0;
            // The two counters are shared with the monitor's reading thread, so they go through
            // Interlocked and Volatile rather than plain reads and writes.
            DesktopIconReader reader = delegate(out List<Rectangle> bounds)
            {
                // Reads succeed until the test turns them off; every later one fails.
                Interlocked.Increment(ref reads);
                bounds = Volatile.Read(ref failing) == 0 ? new List<Rectangle> { new Rectangle(1, 2, 3, 4) } : null;
                return bounds != null;
            };
            using (DesktopIconMonitor monitor = new DesktopIconMonitor(reader, 20, 1500))
            {
                List<Rectangle> first = null;
                Assert.True(SpinWait.SpinUntil(delegate { return monitor.TryGetFreshBounds(out first); }, 5000));
                Volatile.Write(ref failing, 1);
                int readsWhenFailing = Volatile.Read(ref reads);
                // Waiting for more than two further reads ensures that failed reads have really
                // happened before the snapshot is checked.
                Assert.True(SpinWait.SpinUntil(delegate { return Volatile.Read(ref reads) > readsWhenFailing + 2; }, 5000));
                Assert.True(monitor.TryGetFreshBounds(out first));
                // Clearing the returned list must leave the monitor's own snapshot intact, as the
                // next call shows.
                first.Clear();
                List<Rectangle> second;
                Assert.True(monitor.TryGetFreshBounds(out second));
                Assert.Equal(new Rectangle(1, 2, 3, 4), Assert.Single(second));

                // The 1600 ms sleep outlasts the 1500 passed to the constructor, so the last good
                // bounds now count as stale and are not returned.
                Thread.Sleep(1600);
                Assert.False(monitor.TryGetFreshBounds(out second));
                Assert.Null(second);
            }
        }
    }
}
