/*
 * Covers how screens are assigned to zones, which zone the tray shows, and the diagnostic drag log
 * that only records while it is running.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace SovietRoom.Tests
{
    public class EditionTests
    {
        /// <summary>
        /// Left lies at negative x, to the left of Middle, and Right starts where Middle ends, so
        /// the three rectangles form a row of screens with different sizes.
        /// </summary>
        private static readonly Rectangle Left = new Rectangle(-1920, 0, 1920, 1080);
        private static readonly Rectangle Middle = new Rectangle(0, 0, 2560, 1440);
        private static readonly Rectangle Right = new Rectangle(2560, 0, 1280, 1024);

        /// <summary>
        /// The expected values alternate between zone and bounds, so N displays need 2N arguments,
        /// checked in order.
        /// </summary>
        private static void AssertDisplays(List<SceneDisplay> displays, params object[] expected)
        {
            Assert.Equal(expected.Length / 2, displays.Count);
            for (int index = 0; index < displays.Count; index++)
            {
                Assert.Equal((ZoneId)expected[index * 2], displays[index].Zone);
                Assert.Equal((Rectangle)expected[index * 2 + 1], displays[index].Bounds);
            }
        }

        [Fact]
        public void SelectDisplaysPutsTheCarpetOnThePrimaryAndTheBalconyOnTheFirstOther()
        {
            // No screens gives an empty list, even without a primary index.
            Assert.Empty(Edition.SelectDisplays(new Rectangle[0], -1, false, ZoneId.Carpet));
            AssertDisplays(Edition.SelectDisplays(new Rectangle[] { Middle }, 0, true, ZoneId.Balcony), ZoneId.Balcony, Middle);
            // Middle is the primary (index 1), so it gets the Carpet and Left gets the Balcony.
            AssertDisplays(Edition.SelectDisplays(new Rectangle[] { Left, Middle }, 1, false, ZoneId.Carpet), ZoneId.Carpet, Middle, ZoneId.Balcony, Left);
            // With the flag set, the same two screens swap zones.
            AssertDisplays(Edition.SelectDisplays(new Rectangle[] { Left, Middle }, 1, true, ZoneId.Carpet), ZoneId.Balcony, Middle, ZoneId.Carpet, Left);
            // A third screen keeps its plain desktop, and a missing primary counts as screen 0.
            AssertDisplays(Edition.SelectDisplays(new Rectangle[] { Left, Middle, Right }, -1, false, ZoneId.Carpet), ZoneId.Carpet, Left, ZoneId.Balcony, Middle);
        }

        [Fact]
        public void TrayZoneIsTheShownZoneOnOneScreenAndTheDefaultOnMore()
        {
            Assert.Equal(ZoneId.Balcony, Edition.TrayZone(ZoneId.Balcony, 1));
            // With two screens the shown zone is ignored and the default is returned.
            Assert.Equal(Edition.DefaultZone, Edition.TrayZone(ZoneId.Balcony, 2));
        }

        [Fact]
        public void DragTraceWritesOnlyWhileStartedAndStaysOffWhereItCannotWrite()
        {
            // A fresh folder under temp, named with a GUID, keeps parallel or repeated runs apart;
            // Start is expected to create it.
            string directory = Path.Combine(Path.GetTempPath(), "sovietroom-trace-" + System.Guid.NewGuid().ToString("N"));
            string log = Path.Combine(directory, "drag-diagnostics.log");
            DragTrace.Start(directory);
            Assert.True(DragTrace.Enabled);
            DragTrace.Write("drop-Carpet", "reason=accepted");
            DragTrace.Stop();
            Assert.False(DragTrace.Enabled);
            DragTrace.Write("drop-Carpet", "after-stop");
            // A single line proves that the write after Stop was dropped.
            string[] lines = File.ReadAllLines(log);
            Assert.Single(lines);
            Assert.Contains("drop-Carpet reason=accepted", lines[0]);

            // A file where the folder should be cannot hold the log.
            DragTrace.Start(log);
            Assert.False(DragTrace.Enabled);
            DragTrace.Stop();
            // Removes the temporary folder and the log inside it.
            Directory.Delete(directory, true);
        }
    }
}
