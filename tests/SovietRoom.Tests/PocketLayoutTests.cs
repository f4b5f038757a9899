/*
 * Tests how shortcut positions inside a pocket are found, refilled and scaled on a 1920x1080
 * screen, and how zoom values are cleaned up.
 */
using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace SovietRoom.Tests
{
    public class PocketLayoutTests
    {
        /// <summary>
        /// Positions are fractions of the screen, so an X of 0.8 is 1536 pixels across.
        /// </summary>
        private const int Width = 1920;
        private const int Height = 1080;

        private static ShortcutItem Item(string id, PointF position)
        {
            return new ShortcutItem { Id = id, Zone = ZoneId.Carpet, X = position.X, Y = position.Y };
        }

        [Fact]
        public void TryFindTakesTheDesiredPointWhenFreeElseTheNearestFreeSpot()
        {
            List<ShortcutItem> items = new List<ShortcutItem>();
            PointF first;
            // In an empty pocket the result is just the desired point, clamped into the zone.
            Assert.True(PocketLayout.TryFind(items, ZoneId.Carpet, 0.8f, 0.4f, null, Width, Height, 1f, out first));
            Assert.Equal(PocketLayout.ClampPosition(ZoneId.Carpet, 0.8f, 0.4f, Width, Height, 1f), first);
            items.Add(Item("a", first));

            PointF second;
            // The same point is now taken by "a", so a different spot must be returned.
            Assert.True(PocketLayout.TryFind(items, ZoneId.Carpet, 0.8f, 0.4f, null, Width, Height, 1f, out second));
            RectangleF taken = PocketLayout.ItemBounds(items[0], Width, Height, 1f);
            RectangleF placed = PocketLayout.ItemBounds(Item("b", second), Width, Height, 1f);
            RectangleF overlap = RectangleF.Intersect(taken, placed);
            // The 0.01 tolerance lets the cells touch at the edges without counting as an overlap.
            Assert.False(overlap.Width > 0.01f && overlap.Height > 0.01f);
            // The nearest free spot is a neighbouring cell, not a far corner.
            Assert.True(System.Math.Abs(second.X - first.X) * Width <= taken.Width * 2f);
            Assert.True(System.Math.Abs(second.Y - first.Y) * Height <= taken.Height * 2f);

            // The item's own place does not block it.
            PointF same;
            // Passing "a" as the id to skip means its own cell is not treated as taken.
            Assert.True(PocketLayout.TryFind(items, ZoneId.Carpet, first.X, first.Y, "a", Width, Height, 1f, out same));
            Assert.Equal(first, same);
        }

        [Fact]
        public void TryFindFailsWhenThePocketIsFullOrACellDoesNotFit()
        {
            List<ShortcutItem> items = new List<ShortcutItem>();
            PointF position = new PointF(1f, 1f);
            // Fills the pocket at zoom 2 until no spot is left; the 1000 cap stops the loop if the
            // pocket never fills.
            while (items.Count < 1000 && PocketLayout.TryFind(items, ZoneId.Carpet, 0.8f, 0.4f, null, Width, Height, 2f, out position))
                items.Add(Item(items.Count.ToString(), position));
            Assert.InRange(items.Count, 2, 999);
            // On failure the output position is reset to PointF.Empty.
            Assert.Equal(PointF.Empty, position);

            // On a 200x150 area at zoom 4 not even one cell fits in the balcony.
            Assert.False(PocketLayout.TryFind(new List<ShortcutItem>(), ZoneId.Balcony, 0.7f, 0.7f, null, 200, 150, 4f, out position));
        }

        [Fact]
        public void TryReflowFailsWhenTheItemsOutnumberTheGrid()
        {
            List<ShortcutItem> items = new List<ShortcutItem>();
            PointF position;
            while (items.Count < 1000 && PocketLayout.TryFind(items, ZoneId.Carpet, 0.8f, 0.4f, null, Width, Height, 1f, out position))
                items.Add(Item(items.Count.ToString(), position));
            Dictionary<string, PointF> layout;
            // A layout filled at zoom 1 can be refilled at zoom 1, with a position for each item.
            Assert.True(PocketLayout.TryReflow(items, ZoneId.Carpet, Width, Height, 1f, out layout));
            Assert.Equal(items.Count, layout.Count);
            // At zoom 2 the cells are larger, so the same items no longer fit the grid.
            Assert.False(PocketLayout.TryReflow(items, ZoneId.Carpet, Width, Height, 2f, out layout));
        }

        [Fact]
        public void NormalizeZoomResetsInvalidValuesAndClampsTheRest()
        {
            // Zero, NaN and infinity fall back to 1, while finite values are clamped to the range
            // 0.5 to 4: for example -3 becomes 0.5 and 10 becomes 4.
            Assert.Equal(1f, PocketLayout.NormalizeZoom(0f));
            Assert.Equal(1f, PocketLayout.NormalizeZoom(float.NaN));
            Assert.Equal(1f, PocketLayout.NormalizeZoom(float.PositiveInfinity));
            Assert.Equal(0.5f, PocketLayout.NormalizeZoom(-3f));
            Assert.Equal(4f, PocketLayout.NormalizeZoom(10f));
            Assert.Equal(1.3f, PocketLayout.NormalizeZoom(1.3f));
        }
    }
}
