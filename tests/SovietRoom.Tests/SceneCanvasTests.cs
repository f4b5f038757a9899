/*
 * Exercises the scene canvas through its public calls and, by reflection, through its protected
 * mouse and drag handlers, mostly on a canvas docked in a shown 1280×720 window from
 * WinFormsHelper.Host. Tests that depend on animation pump the message loop until the shared
 * SceneState reaches a target. The others set the state fields directly, and Open forces every
 * place fully open. Points are computed from PocketLayout bounds at the canvas size, so the
 * assertions follow the layout rather than fixed pixels. StateChanged, ShortcutActivated,
 * FilesImported and LayoutChanged are counted or collected to check how often each fires and with
 * what.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace SovietRoom.Tests
{
    public class SceneCanvasTests
    {
        /// <summary>
        /// Sets both the targets and the current fractions of carpet, curtain and door to fully
        /// open at once, so a test can act on an open place without waiting for any timer.
        /// </summary>
        private static void Open(SceneState state)
        {
            state.CarpetTarget = state.CurtainTarget = state.DoorTarget = true;
            state.Carpet = state.Curtain = state.Door = 1f;
        }

        [Fact]
        public void RenderPreviewWritesFourScenesWithTheOpenPlaceUncovered()
        {
            // A new GUID in the folder name keeps each run's preview files apart from earlier
            // runs.
            string output = Path.Combine(Path.GetTempPath(), "sovietroom-preview-" + Guid.NewGuid().ToString("N"));
            SceneCanvas.RenderPreview(WinFormsHelper.AssetsDirectory, output);
            // Only the carpet and balcony previews are checked; the lowercased zone name gives
            // file names such as carpet-closed.png and carpet-open.png.
            foreach (ZoneId zone in new ZoneId[] { ZoneId.Carpet, ZoneId.Balcony })
            {
                string name = zone.ToString().ToLowerInvariant();
                using (Bitmap closed = new Bitmap(Path.Combine(output, name + "-closed.png")))
                using (Bitmap open = new Bitmap(Path.Combine(output, name + "-open.png")))
                {
                    // Previews are rendered at 1920×1080 whatever size the hosting window has.
                    Assert.Equal(new Size(1920, 1080), closed.Size);
                    Assert.Equal(new Size(1920, 1080), open.Size);
                    // The pixel at the pocket centre must change colour between the closed and the
                    // open render, which shows the place is drawn uncovered.
                    PointF center = WinFormsHelper.Center(PocketLayout.PocketBounds(zone, 1920, 1080));
                    Assert.NotEqual(closed.GetPixel((int)center.X, (int)center.Y), open.GetPixel((int)center.X, (int)center.Y));
                }
            }
            Directory.Delete(output, true);
        }

        [Fact]
        public void TogglePocketOpensAndClosesTheCarpetThroughItsTimer()
        {
            SceneState state = new SceneState();
            using (SceneWindow window = WinFormsHelper.Host(ZoneId.Carpet, state, new RoomData()))
            {
                int changes = 0;
                // Counts StateChanged raises; the test expects exactly one per toggle once that
                // toggle's animation has finished, not one per timer tick.
                window.Canvas.StateChanged += delegate { changes++; };
                window.Canvas.TogglePocket();
                // TogglePocket only starts the animation, and the canvas timer moves state.Carpet,
                // so messages are pumped until InteractionRules reports the carpet accessible.
                Assert.True(WinFormsHelper.PumpUntil(delegate { return InteractionRules.CanAccess(state, ZoneId.Carpet); }));
                Assert.Equal(1, changes);
                window.Canvas.TogglePocket();
                // Closing counts as finished when the carpet fraction is exactly 0, and from then
                // on access must be refused.
                Assert.True(WinFormsHelper.PumpUntil(delegate { return state.Carpet == 0f; }));
                Assert.False(InteractionRules.CanAccess(state, ZoneId.Carpet));
                Assert.Equal(2, changes);
            }
        }

        [Fact]
        public void BalconyOpensTheCurtainBeforeTheDoorAndShutsTheDoorBeforeTheCurtain()
        {
            SceneState state = new SceneState();
            using (SceneWindow window = WinFormsHelper.Host(ZoneId.Balcony, state, new RoomData()))
            {
                bool doorBeforeCurtain = false;
                window.Canvas.TogglePocket();
                // The step callback runs after each pumped batch of messages and records any
                // moment when the door has begun to open while the curtain is still below 0.98.
                Assert.True(WinFormsHelper.PumpUntil(delegate { return InteractionRules.CanAccess(state, ZoneId.Balcony); },
                    delegate { if (state.Door > 0f && state.Curtain < 0.98f) doorBeforeCurtain = true; }));
                Assert.False(doorBeforeCurtain);

                bool curtainBeforeDoor = false;
                window.Canvas.TogglePocket();
                // On closing, any sample with the door still open and the curtain already below 1
                // fails, so the door must reach 0 before the curtain starts to move.
                Assert.True(WinFormsHelper.PumpUntil(delegate { return state.Curtain == 0f; },
                    delegate { if (state.Door > 0f && state.Curtain < 1f) curtainBeforeDoor = true; }));
                Assert.False(curtainBeforeDoor);
                Assert.Equal(0f, state.Door);
            }
        }

        [Fact]
        public void InteractiveRegionCoversThePlaceButNotTheCorner()
        {
            // A bare canvas with no window: setting Size alone must be enough for
            // GetInteractiveRegion to include the carpet pocket centre but not the top-left
            // corner.
            using (SceneCanvas canvas = new SceneCanvas(ZoneId.Carpet, new SceneState(), new RoomData(), WinFormsHelper.AssetsDirectory))
            {
                canvas.Size = new Size(1920, 1080);
                using (Region region = canvas.GetInteractiveRegion())
                {
                    Assert.True(region.IsVisible(WinFormsHelper.Center(PocketLayout.PocketBounds(ZoneId.Carpet, 1920, 1080))));
                    Assert.False(region.IsVisible(new Point(0, 0)));
                }
            }
        }

        /// <summary>
        /// Builds an item whose name equals its id, with a .lnk path in the temp folder that the
        /// test never creates, and X and Y as fractions between 0 and 1.
        /// </summary>
        private static ShortcutItem Item(string id, ZoneId zone, float x, float y)
        {
            return new ShortcutItem { Id = id, Name = id, Path = Path.Combine(Path.GetTempPath(), id + ".lnk"), Zone = zone, X = x, Y = y };
        }

        [Fact]
        public void DoubleClickOnAnItemLaunchesItOnlyWhileThePlaceIsOpen()
        {
            SceneState state = new SceneState();
            RoomData data = new RoomData();
            data.Items.Add(Item("a", ZoneId.Carpet, 0.8f, 0.4f));
            using (SceneWindow window = WinFormsHelper.Host(ZoneId.Carpet, state, data))
            {
                SceneCanvas canvas = window.Canvas;
                List<ShortcutItem> launched = new List<ShortcutItem>();
                canvas.ShortcutActivated += delegate(object sender, ShortcutEventArgs e) { launched.Add(e.Item); };
                // The target points to open but the fraction is only 0.5, so the carpet is half
                // open and a double-click on the icon must not launch it.
                state.CarpetTarget = true;
                state.Carpet = 0.5f;
                // Centre of the item's icon at zoom 1, taken at the canvas size that the window
                // gave it.
                PointF icon = WinFormsHelper.Center(PocketLayout.IconBounds(data.Items[0], canvas.Width, canvas.Height, 1f));
                // A click count of 2 is what marks the mouse arguments as a double-click.
                WinFormsHelper.Raise(canvas, "OnMouseDoubleClick", WinFormsHelper.Mouse(MouseButtons.Left, icon, 2));
                Assert.Empty(launched);

                Open(state);
                WinFormsHelper.Raise(canvas, "OnMouseDoubleClick", WinFormsHelper.Mouse(MouseButtons.Left, icon, 2));
                // Assert.Single returns the only launched item, which must be the very instance
                // held in data.Items.
                Assert.Same(data.Items[0], Assert.Single(launched));
            }
        }

        [Fact]
        public void DropOfAFileIsImportedOnlyInsideTheOpenPlace()
        {
            SceneState state = new SceneState();
            // A real, empty temp file stands for the dropped path and is deleted after the window
            // has been disposed.
            string file = Path.GetTempFileName();
            using (SceneWindow window = WinFormsHelper.Host(ZoneId.Balcony, state, new RoomData()))
            {
                SceneCanvas canvas = window.Canvas;
                List<ImportEventArgs> imports = new List<ImportEventArgs>();
                canvas.FilesImported += delegate(object sender, ImportEventArgs e) { imports.Add(e); };
                PointF inside = WinFormsHelper.Center(PocketLayout.PocketBounds(ZoneId.Balcony, canvas.Width, canvas.Height));
                // DragEventArgs carries screen coordinates, so the client point is rounded and
                // converted through PointToScreen; copy, move and link are all allowed, and no
                // effect is chosen yet.
                Func<PointF, DragEventArgs> drop = delegate(PointF client)
                {
                    Point screen = canvas.PointToScreen(Point.Round(client));
                    return new DragEventArgs(new DataObject(DataFormats.FileDrop, new string[] { file }), 0, screen.X, screen.Y, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link, DragDropEffects.None);
                };

                // While the balcony is closed, even the pocket centre refuses the drag at
                // DragEnter.
                DragEventArgs closed = drop(inside);
                WinFormsHelper.Raise(canvas, "OnDragEnter", closed);
                Assert.Equal(DragDropEffects.None, closed.Effect);

                Open(state);
                // A point at 82% of the width, level with the pocket centre, lies outside the
                // accepted area even with everything open, so DragOver must refuse it and DragDrop
                // must import nothing.
                DragEventArgs door = drop(new PointF(canvas.Width * 0.82f, inside.Y));
                WinFormsHelper.Raise(canvas, "OnDragOver", door);
                Assert.Equal(DragDropEffects.None, door.Effect);
                WinFormsHelper.Raise(canvas, "OnDragDrop", drop(new PointF(canvas.Width * 0.82f, inside.Y)));
                Assert.Empty(imports);

                DragEventArgs accepted = drop(inside);
                WinFormsHelper.Raise(canvas, "OnDragOver", accepted);
                // Inside the open pocket the canvas picks Link out of the allowed effects.
                Assert.Equal(DragDropEffects.Link, accepted.Effect);
                WinFormsHelper.Raise(canvas, "OnDragDrop", drop(inside));
                ImportEventArgs import = Assert.Single(imports);
                Assert.Equal(ZoneId.Balcony, import.Zone);
                Assert.Equal(new string[] { file }, import.Paths);
                // The import position is the drop point as a fraction of the canvas size, compared
                // to two decimals because the client point was rounded to whole pixels.
                Assert.Equal(inside.X / canvas.Width, import.X, 2);
                Assert.Equal(inside.Y / canvas.Height, import.Y, 2);
            }
            File.Delete(file);
        }

        [Fact]
        public void DraggingAnItemMovesItToAFreeSpotWithoutLaunchingIt()
        {
            SceneState state = new SceneState();
            Open(state);
            RoomData data = new RoomData();
            // Two items in the same place at different spots; the first is then dragged onto the
            // centre of the second.
            data.Items.Add(Item("a", ZoneId.Carpet, 0.7f, 0.2f));
            data.Items.Add(Item("b", ZoneId.Carpet, 0.9f, 0.6f));
            using (SceneWindow window = WinFormsHelper.Host(ZoneId.Carpet, state, data))
            {
                SceneCanvas canvas = window.Canvas;
                int layouts = 0;
                int launches = 0;
                canvas.LayoutChanged += delegate { layouts++; };
                canvas.ShortcutActivated += delegate { launches++; };
                ShortcutItem moving = data.Items[0];
                PointF from = WinFormsHelper.Center(PocketLayout.IconBounds(moving, canvas.Width, canvas.Height, 1f));
                PointF onto = WinFormsHelper.Center(PocketLayout.IconBounds(data.Items[1], canvas.Width, canvas.Height, 1f));

                // Mouse down on item a, then a move with the left button held to item b's centre,
                // which must put the shared state into dragging.
                WinFormsHelper.Raise(canvas, "OnMouseDown", WinFormsHelper.Mouse(MouseButtons.Left, from, 1));
                WinFormsHelper.Raise(canvas, "OnMouseMove", WinFormsHelper.Mouse(MouseButtons.Left, onto, 0));
                Assert.True(state.IsDragging);
                // A double-click that arrives mid-drag must not launch anything.
                WinFormsHelper.Raise(canvas, "OnMouseDoubleClick", WinFormsHelper.Mouse(MouseButtons.Left, onto, 2));
                Assert.Equal(0, launches);
                // Releasing the button ends the drag and must raise LayoutChanged exactly once.
                WinFormsHelper.Raise(canvas, "OnMouseUp", WinFormsHelper.Mouse(MouseButtons.Left, onto, 1));

                Assert.False(state.IsDragging);
                Assert.Equal(1, layouts);
                // The item must not stay at its start, and where its bounds meet b's the overlap
                // may exceed 0.01 in at most one direction, so touching edges pass but dropping on
                // top of b does not.
                Assert.NotEqual(0.7f, moving.X);
                RectangleF moved = PocketLayout.ItemBounds(moving, canvas.Width, canvas.Height, 1f);
                RectangleF other = PocketLayout.ItemBounds(data.Items[1], canvas.Width, canvas.Height, 1f);
                Assert.False(RectangleF.Intersect(moved, other).Width > 0.01f && RectangleF.Intersect(moved, other).Height > 0.01f);
            }
        }

        [Fact]
        public void ZoomWheelAsksForALargerZoomOnlyInsideThePlace()
        {
            SceneState state = new SceneState();
            Open(state);
            using (SceneWindow window = WinFormsHelper.Host(ZoneId.Carpet, state, new RoomData()))
            {
                SceneCanvas canvas = window.Canvas;
                List<float> requested = new List<float>();
                // ZoomRequested is assigned with = rather than subscribed with +=.
                canvas.ZoomRequested = delegate(float zoom) { requested.Add(zoom); };
                // A wheel delta of 120 at (5, 5), outside the pocket, is reported as not handled
                // and requests nothing.
                Assert.False(canvas.HandleZoomWheel(120, new Point(5, 5)));
                Assert.Empty(requested);
                PointF inside = WinFormsHelper.Center(PocketLayout.PocketBounds(ZoneId.Carpet, canvas.Width, canvas.Height));
                Assert.True(canvas.HandleZoomWheel(120, Point.Round(inside)));
                // The one request made must ask for more than the current PocketZoom.
                Assert.True(Assert.Single(requested) > canvas.PocketZoom);
            }
        }
    }
}
