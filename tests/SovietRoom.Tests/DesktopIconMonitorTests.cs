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
            DesktopIconReader reader = delegate(out List<Rectangle> bounds)
            {
                // Only the first read succeeds; every later one fails.
                bounds = Interlocked.Increment(ref reads) == 1 ? new List<Rectangle> { new Rectangle(1, 2, 3, 4) } : null;
                return bounds != null;
            };
            using (DesktopIconMonitor monitor = new DesktopIconMonitor(reader, 20, 400))
            {
                List<Rectangle> first;
                Assert.True(WinFormsHelper.PumpUntil(delegate { return monitor.TryGetFreshBounds(out first); }));
                Assert.True(monitor.TryGetFreshBounds(out first));
                first.Clear();
                Assert.True(WinFormsHelper.PumpUntil(delegate { return Volatile.Read(ref reads) > 2; }));
                List<Rectangle> second;
                Assert.True(monitor.TryGetFreshBounds(out second));
                Assert.Equal(new Rectangle(1, 2, 3, 4), Assert.Single(second));

                Thread.Sleep(500);
                Assert.False(monitor.TryGetFreshBounds(out second));
                Assert.Null(second);
            }
        }
    }
}
