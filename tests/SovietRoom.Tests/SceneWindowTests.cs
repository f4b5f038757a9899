/*
 * Checks the click-through region of a shown SceneWindow placed at screen offset (100, 50): with
 * no icons the pocket centre is not clickable, and occluder rectangles, given in screen
 * coordinates, are shifted by that offset and cut out of the region.
 */
using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace SovietRoom.Tests
{
    public class SceneWindowTests
    {
        [Fact]
        public void InteractiveRegionIsEmptyWithoutIconsAndCutsOccludersAtTheWindowOffset()
        {
            SceneCanvas canvas = new SceneCanvas(ZoneId.Carpet, new SceneState(), new RoomData(), WinFormsHelper.AssetsDirectory);
            using (SceneWindow window = new SceneWindow(new Rectangle(100, 50, 1280, 720), canvas, delegate { }, delegate { }))
            {
                window.Show();
                // Waits until the canvas has been laid out at 1280 wide and the window sits at its
                // requested X.
                Assert.True(WinFormsHelper.PumpUntil(delegate { return canvas.Width == 1280 && window.Bounds.X == 100; }));
                PointF center = WinFormsHelper.Center(PocketLayout.PocketBounds(ZoneId.Carpet, 1280, 720));
                Point inside = Point.Round(center);

                window.UpdateInteractiveRegion(new List<Rectangle>(), false);
                Assert.False(window.Region.IsVisible(inside));

                // A 20×20 screen rectangle centred on the pocket centre plus the window offset, so
                // in window coordinates it covers inside but not a point 40 pixels to its right.
                Rectangle occluder = new Rectangle(inside.X + 100 - 10, inside.Y + 50 - 10, 20, 20);
                window.UpdateInteractiveRegion(new List<Rectangle> { occluder });
                Assert.False(window.Region.IsVisible(inside));
                Assert.True(window.Region.IsVisible(inside.X + 40, inside.Y));
                Assert.False(window.Region.IsVisible(5, 5));
            }
        }
    }
}
