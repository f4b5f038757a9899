/*
 * Draws one zone's room, its hiding place with the shortcuts in it, and the animated cover, and
 * turns mouse, drag-and-drop and Ctrl+wheel input into changes or events. Opening and closing set
 * target flags on the shared SceneState. A 16 ms timer then steps the drawn values toward those
 * targets, and UpdateAccess raises StateChanged whenever InteractionRules.CanAccess flips. Items
 * are placed, drawn and hit-tested through PocketLayout from fractions of the canvas size. Moving
 * an item inside the place raises LayoutChanged, and dropping files raises FilesImported with the
 * drop point given as fractions. Zoom is only requested through ZoomRequested and read back from
 * RoomData, and each Repaint also raises SceneInvalidated so that other surfaces redraw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace SovietRoom
{
    /// <summary>
    /// One zone's scene: the room, its hiding place with the shortcuts in it, and the cover (the
    /// carpet, or the curtain and the door) over it. All canvases share one SceneState and one
    /// RoomData; the DesktopSurfaces draw the same scene through PaintScene.
    /// </summary>
    internal sealed class SceneCanvas : Control
    {
        // Geometry as fractions of the canvas; PocketLayout.PocketBounds lies inside each cover.
        private static readonly RectangleF CarpetCover = RectangleF.FromLTRB(0.62966514f, 0.078639746f, 0.9796651f, 0.78533477f);
        /// <summary>
        /// Each axis scales on its own. At 1920×1080 the curtain covers (1209.6, 108) with a size
        /// of 441.6 × 885.6 px.
        /// </summary>
        private static readonly RectangleF CurtainCover = RectangleF.FromLTRB(0.63f, 0.10f, 0.86f, 0.92f);
        /// <summary>
        /// The closed leaf runs from DoorLeft to DoorHinge, which is 0.186 of the canvas width, and
        /// it is drawn leftward from the hinge.
        /// </summary>
        private const float DoorLeft = 0.654f;
        private const float DoorHinge = 0.84f;
        private const float DoorTop = 0.16f;
        private const float DoorBottom = 0.90f;
        /// <summary>
        /// This is the leaf's thickness as a width fraction, seen as a dark edge while the door
        /// turns.
        /// </summary>
        private const float DoorThickness = 0.0042f;
        /// <summary>
        /// At full opening cos 79° ≈ 0.191, so the leaf shrinks to about 0.0355 of the width, or 68
        /// px at 1920. The edge grows to about 7.9 px.
        /// </summary>
        private const float DoorOpenDegrees = 79f;
        // The drawn-aside curtain keeps this share of its width, gathered left of the doorway.
        private const float CurtainGathered = 0.08f;
        /// <summary>
        /// Each 16 ms tick adds or removes 0.08, so a full 0→1 run takes 13 ticks: twelve steps
        /// reach about 0.96 and the thirteenth clamps to 1.
        /// </summary>
        private const float AnimationStep = 0.08f;
        /// <summary>
        /// One wheel notch, a delta of 120, changes the zoom by 0.1.
        /// </summary>
        private const float ZoomStep = 0.1f;

        internal ZoneId Zone { get; private set; }
        private readonly SceneState state;
        private readonly RoomData data;
        private readonly Image background;
        private readonly Image cover;
        private readonly Image door;
        private readonly Timer animation;
        private readonly Timer statusTimer;
        /// <summary>
        /// Icons are cached by path, ignoring case. The canvas owns them, and they are disposed
        /// when RefreshData drops a path or when the canvas is disposed.
        /// </summary>
        private readonly Dictionary<string, Icon> icons = new Dictionary<string, Icon>(StringComparer.OrdinalIgnoreCase);
        private readonly ContextMenuStrip returnMenu;
        private readonly ToolStripItem returnItem;
        /// <summary>
        /// This is the item the return menu was opened for. The menu's click handler takes it and
        /// clears it.
        /// </summary>
        private ShortcutItem menuItem;
        /// <summary>
        /// A left press inside the accessible place stores the item under the pointer here, and
        /// null over empty space.
        /// </summary>
        private ShortcutItem pressedItem;
        private Point pressPoint;
        private Point dragPoint;
        /// <summary>
        /// This becomes true once the pointer has left the drag slop around pressPoint. Until then
        /// the press is only a click.
        /// </summary>
        private bool dragging;
        /// <summary>
        /// This is true while the current drag would be accepted; it brightens the fill and border
        /// of the place.
        /// </summary>
        private bool dropHover;
        /// <summary>
        /// This holds the last traced drop decision, so the trace writes only changes.
        /// </summary>
        private string lastDropTrace;
        private string zoomStatus;
        /// <summary>
        /// This is the last CanAccess value seen. UpdateAccess compares against it so that
        /// StateChanged fires only on a real change.
        /// </summary>
        private bool accessible;

        /// <summary>
        /// When IsDesktopSource is null no path counts as a desktop source, so drops are never
        /// Move.
        /// </summary>
        internal Func<string, bool> IsDesktopSource;
        internal Action<float> ZoomRequested;
        /// <summary>
        /// When this returns true, OnMouseWheel leaves Ctrl+wheel to the router.
        /// </summary>
        internal Func<bool> WheelRouterActive;

        internal event EventHandler SceneInvalidated;
        internal event EventHandler StateChanged;
        internal event EventHandler LayoutChanged;
        internal event EventHandler<ShortcutEventArgs> ShortcutActivated;
        internal event EventHandler<ShortcutEventArgs> ShortcutReturnRequested;
        internal event EventHandler<ImportEventArgs> FilesImported;

        internal SceneCanvas(ZoneId zone, SceneState state, RoomData data, string assetsDirectory)
        {
            if (state == null) throw new ArgumentNullException("state");
            if (data == null) throw new ArgumentNullException("data");
            Zone = zone;
            this.state = state;
            this.data = data;
            try
            {
                // The carpet zone loads two images and any other zone loads three. door stays null
                // for the carpet, and only PaintDoorway, which runs for non-carpet zones, reads
                // it.
                if (zone == ZoneId.Carpet)
                {
                    background = LoadImage(assetsDirectory, "carpet-room.png");
                    cover = LoadImage(assetsDirectory, "carpet.png");
                }
                else
                {
                    background = LoadImage(assetsDirectory, "balcony-room.png");
                    cover = LoadImage(assetsDirectory, "curtain.png");
                    door = LoadImage(assetsDirectory, "door.png");
                }
            }
            catch
            {
                // A throwing constructor never reaches Dispose, so the images already loaded are
                // released here before the exception goes on.
                DisposeImages();
                throw;
            }
            // All drawing is custom and double-buffered. ResizeRedraw is needed because every
            // shape scales with the client size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            AllowDrop = true;
            // Seeding the access flag here means the first UpdateAccess raises StateChanged only
            // if access actually changes.
            accessible = InteractionRules.CanAccess(state, zone);
            animation = new Timer();
            animation.Interval = 16;
            animation.Tick += delegate { StepAnimation(); };
            statusTimer = new Timer();
            statusTimer.Interval = 2000;
            statusTimer.Tick += delegate
            {
                // The status text is one-shot: it clears itself and the timer stops after 2 s.
                statusTimer.Stop();
                zoomStatus = null;
                Repaint();
            };
            returnMenu = new ContextMenuStrip();
            returnItem = returnMenu.Items.Add("Вернуть на рабочий стол", null, delegate
            {
                // The field is taken and cleared before the event is raised, so a stale item
                // cannot be returned twice.
                ShortcutItem item = menuItem;
                menuItem = null;
                if (item != null && ShortcutReturnRequested != null) ShortcutReturnRequested(this, new ShortcutEventArgs(item));
            });
        }

        internal float PocketZoom
        {
            // The zoom is read from RoomData on every use and never cached here, so a change made
            // elsewhere shows on the next paint.
            get { return PocketLayout.GetZoom(data, Zone); }
        }

        /// <summary>
        /// The open place in screen coordinates, where the wheel router sends Ctrl+wheel; empty
        /// while the place is not accessible.
        /// </summary>
        internal Rectangle ZoomScreenBounds
        {
            get
            {
                // RectangleToScreen needs a window handle, so a canvas without one, like a closed
                // place, reports empty and gets no wheel routing.
                if (!InteractionRules.CanAccess(state, Zone) || !IsHandleCreated) return Rectangle.Empty;
                return RectangleToScreen(Rectangle.Round(PocketLayout.PocketBounds(Zone, Width, Height)));
            }
        }

        private static Image LoadImage(string directory, string name)
        {
            string path = Path.Combine(directory, name);
            if (!File.Exists(path)) throw new FileNotFoundException("Не найден файл оформления сцены: " + path, path);
            // A copy is kept so the file itself is not locked while the room runs.
            using (Image loaded = Image.FromFile(path)) return new Bitmap(loaded);
        }

        private static RectangleF ToPixels(RectangleF fraction, float width, float height)
        {
            // For example, the fraction (0.5, 0.25, 0.1, 0.2) at 1000×800 becomes (500, 200, 100,
            // 160).
            return new RectangleF(fraction.X * width, fraction.Y * height, fraction.Width * width, fraction.Height * height);
        }

        private Rectangle CoverBounds(int width, int height)
        {
            return Rectangle.Round(ToPixels(Zone == ZoneId.Carpet ? CarpetCover : CurtainCover, width, height));
        }

        internal void PaintScene(Graphics graphics, Rectangle bounds)
        {
            // Sizes are clamped to 1 so that a zero-sized target still gets positive geometry.
            int width = Math.Max(1, bounds.Width);
            int height = Math.Max(1, bounds.Height);
            // The saved state undoes the translation, so a surface that paints into a larger
            // Graphics keeps its own transform.
            GraphicsState saved = graphics.Save();
            try
            {
                graphics.TranslateTransform(bounds.X, bounds.Y);
                graphics.DrawImage(background, new Rectangle(0, 0, width, height));
                if (InteractionRules.CanAccess(state, Zone))
                {
                    Rectangle pocket = Rectangle.Round(PocketLayout.PocketBounds(Zone, width, height));
                    // A drag that would be accepted raises the fill alpha from 40 to 90. It also
                    // turns the border from 1.5 px at alpha 170 into 3 px at alpha 255.
                    using (Brush fill = new SolidBrush(Color.FromArgb(dropHover ? 90 : 40, Color.White)))
                        graphics.FillRectangle(fill, pocket);
                    using (Pen border = new Pen(Color.FromArgb(dropHover ? 255 : 170, Color.White), dropHover ? 3f : 1.5f))
                        graphics.DrawRectangle(border, pocket);
                }
                // The shortcuts lie in the place; the cover drawn next hides them where it is.
                PaintItems(graphics, width, height);
                // Drawing order is background, place, items, cover and then status. The cover
                // therefore hides the items, and the zoom status stays above everything.
                if (Zone == ZoneId.Carpet) PaintCarpet(graphics, width, height);
                else PaintDoorway(graphics, width, height);
                if (zoomStatus != null) PaintStatus(graphics, width, height);
            }
            finally
            {
                graphics.Restore(saved);
            }
        }

        private void PaintCarpet(Graphics graphics, int width, int height)
        {
            // The carpet is lifted from the bottom edge; at 1 nothing of it is left over the niche.
            RectangleF carpet = ToPixels(CarpetCover, width, height);
            // At 1080 px height the carpet is about 763 px tall, so at Carpet = 0.5 it is drawn in
            // 381.6 px. The whole image is squeezed into that height rather than cropped, and
            // under half a pixel nothing is drawn.
            float shown = carpet.Height * (1f - state.Carpet);
            if (shown > 0.5f) graphics.DrawImage(cover, new RectangleF(carpet.X, carpet.Y, carpet.Width, shown));
        }

        private void PaintDoorway(Graphics graphics, int width, int height)
        {
            // The leaf turns on its hinge at DoorHinge; seen from the room its width shrinks with
            // the cosine and its edge shows with the sine of the angle.
            double angle = state.Door * DoorOpenDegrees * Math.PI / 180d;
            // The leaf spans hinge − leaf to hinge, and the edge strip sits just left of it.
            float leaf = (float)((DoorHinge - DoorLeft) * Math.Cos(angle)) * width;
            float edge = (float)(DoorThickness * Math.Sin(angle)) * width;
            float top = DoorTop * height;
            float leafHeight = (DoorBottom - DoorTop) * height;
            float hinge = DoorHinge * width;
            if (leaf > 0.5f) graphics.DrawImage(door, new RectangleF(hinge - leaf, top, leaf, leafHeight));
            if (edge > 0.5f)
            {
                using (Brush brush = new SolidBrush(Color.FromArgb(60, 40, 25)))
                    graphics.FillRectangle(brush, hinge - leaf - edge, top, edge, leafHeight);
            }
            RectangleF curtain = ToPixels(CurtainCover, width, height);
            // At Curtain 0 the full width is shown; at 1 only 0.08 of it is. At 1920 that is 441.6
            // px against about 35.3 px, with the image scaled into that width.
            float shown = curtain.Width * (1f - (1f - CurtainGathered) * state.Curtain);
            graphics.DrawImage(cover, new RectangleF(curtain.X, curtain.Y, shown, curtain.Height));
        }

        private void PaintItems(Graphics graphics, int width, int height)
        {
            // Icon, label and font sizes all follow the zoom stored for this zone.
            float zoom = PocketZoom;
            using (Font font = new Font(Font.FontFamily, PocketLayout.FontSize(width, zoom), GraphicsUnit.Pixel))
            using (StringFormat format = new StringFormat())
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Near;
                format.Trimming = StringTrimming.EllipsisWord;
                format.FormatFlags = StringFormatFlags.LineLimit;
                foreach (ShortcutItem item in data.Items)
                {
                    // RoomData holds the items of every zone, so null items and items of other
                    // zones are skipped.
                    if (item == null || item.Zone != Zone) continue;
                    RectangleF iconBounds = PocketLayout.IconBounds(item, width, height, zoom);
                    RectangleF labelBounds = PocketLayout.LabelBounds(item, width, height, zoom);
                    // Only the drawing is shifted by the pointer's travel since the press. item.X
                    // and item.Y stay unchanged until a successful drop.
                    if (dragging && item == pressedItem)
                    {
                        // The dragged item follows the pointer.
                        iconBounds.Offset(dragPoint.X - pressPoint.X, dragPoint.Y - pressPoint.Y);
                        labelBounds.Offset(dragPoint.X - pressPoint.X, dragPoint.Y - pressPoint.Y);
                    }
                    graphics.DrawIcon(ItemIcon(item.Path), Rectangle.Round(iconBounds));
                    // A dark shadow under light text keeps the name readable on any background.
                    RectangleF shadow = labelBounds;
                    shadow.Offset(1f, 1f);
                    graphics.DrawString(item.Name, font, Brushes.Black, shadow, format);
                    graphics.DrawString(item.Name, font, Brushes.White, labelBounds, format);
                }
            }
        }

        private void PaintStatus(Graphics graphics, int width, int height)
        {
            RectangleF pocket = PocketLayout.PocketBounds(Zone, width, height);
            using (Font font = new Font(Font.FontFamily, PocketLayout.FontSize(width, 1f), GraphicsUnit.Pixel))
            {
                SizeF size = graphics.MeasureString(zoomStatus, font);
                // The box is centred horizontally on the place, 6 px below its top, with 6 px of
                // padding on each side and 3 px above and below the text.
                RectangleF box = new RectangleF(pocket.X + (pocket.Width - size.Width) / 2f - 6f, pocket.Y + 6f, size.Width + 12f, size.Height + 6f);
                using (Brush back = new SolidBrush(Color.FromArgb(190, Color.Black)))
                    graphics.FillRectangle(back, box);
                graphics.DrawString(zoomStatus, font, Brushes.White, box.X + 6f, box.Y + 3f);
            }
        }

        private Icon ItemIcon(string path)
        {
            Icon icon;
            // Fallback icons are cached too, so a path whose icon could not be read is not tried
            // again while it stays in the cache.
            if (path != null && icons.TryGetValue(path, out icon)) return icon;
            icon = null;
            try
            {
                if (File.Exists(path)) icon = Icon.ExtractAssociatedIcon(path);
            }
            catch (Exception) { }
            // Folders and files whose icon cannot be read show the system application icon.
            if (icon == null) icon = (Icon)SystemIcons.Application.Clone();
            if (path != null) icons[path] = icon;
            return icon;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            PaintScene(e.Graphics, ClientRectangle);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // PaintScene covers the whole client area.
        }

        private void Repaint()
        {
            // Timers or events can still fire after disposal, and invalidating a disposed control
            // is avoided.
            if (IsDisposed) return;
            Invalidate();
            // SceneInvalidated lets each DesktopSurface that draws this scene repaint its copy as
            // well.
            if (SceneInvalidated != null) SceneInvalidated(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises StateChanged when the place becomes accessible or stops being so.
        /// </summary>
        private void UpdateAccess()
        {
            bool now = InteractionRules.CanAccess(state, Zone);
            if (now == accessible) return;
            accessible = now;
            if (StateChanged != null) StateChanged(this, EventArgs.Empty);
        }

        internal void TogglePocket()
        {
            // The carpet toggles on its own target. The balcony counts as open only when both its
            // curtain and door targets are set, so a half-set state opens fully.
            bool opening = Zone == ZoneId.Carpet ? !state.CarpetTarget : !(state.CurtainTarget && state.DoorTarget);
            if (!opening)
            {
                ClosePocket();
                return;
            }
            if (Zone == ZoneId.Carpet) state.CarpetTarget = true;
            else
            {
                state.CurtainTarget = true;
                state.DoorTarget = true;
            }
            StartAnimation();
        }

        internal void ClosePocket()
        {
            if (Zone == ZoneId.Carpet) state.CarpetTarget = false;
            else InteractionRules.SetCurtainTarget(state, false);
            // A drag in progress is cancelled because the place is closing under it.
            EndDrag();
            StartAnimation();
        }

        private void StartAnimation()
        {
            UpdateAccess();
            Repaint();
            // StepAnimation stops the timer once nothing moves.
            if (!IsDisposed) animation.Start();
        }

        private void StepAnimation()
        {
            bool moved;
            if (Zone == ZoneId.Carpet) moved = Approach(ref state.Carpet, state.CarpetTarget);
            else
            {
                // Opening draws the curtain aside before the door moves; closing shuts the door
                // before the curtain comes back.
                bool doorMoved = (state.Curtain >= 0.98f || !state.DoorTarget) && Approach(ref state.Door, state.DoorTarget);
                bool curtainMoved = (state.CurtainTarget || state.Door <= 0f) && Approach(ref state.Curtain, state.CurtainTarget);
                moved = doorMoved || curtainMoved;
            }
            // The tick on which nothing moved still repaints and re-checks access before the timer
            // stays stopped.
            if (!moved) animation.Stop();
            Repaint();
            UpdateAccess();
        }

        private static bool Approach(ref float value, bool target)
        {
            float goal = target ? 1f : 0f;
            // Exact comparison is reliable because Approach clamps the values to exactly 0 or 1.
            if (value == goal) return false;
            value = target ? Math.Min(1f, value + AnimationStep) : Math.Max(0f, value - AnimationStep);
            return true;
        }

        /// <summary>
        /// A new region over the cover, the only area where the window takes input; the caller
        /// owns it.
        /// </summary>
        internal Region GetInteractiveRegion()
        {
            // The region is in client coordinates. At 1920×1080 the carpet cover rounds to (1209,
            // 85, 672, 763).
            return new Region(CoverBounds(Width, Height));
        }

        private ShortcutItem HitItem(Point point)
        {
            float zoom = PocketZoom;
            // Searched from the last drawn, which lies on top.
            for (int index = data.Items.Count - 1; index >= 0; index--)
            {
                ShortcutItem item = data.Items[index];
                if (item != null && item.Zone == Zone && PocketLayout.ItemBounds(item, Width, Height, zoom).Contains(point)) return item;
            }
            return null;
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // Double-clicks are ignored while any canvas is dragging an item.
            if (e.Button != MouseButtons.Left || state.IsDragging) return;
            // When the place is open, a double-click on an item only launches it, and only if
            // CanLaunch allows it; it never toggles the cover.
            ShortcutItem item = InteractionRules.CanAccess(state, Zone) ? HitItem(e.Location) : null;
            if (item != null)
            {
                if (InteractionRules.CanLaunch(state, item) && ShortcutActivated != null) ShortcutActivated(this, new ShortcutEventArgs(item));
                return;
            }
            // A double-click anywhere else inside the cover toggles the place, and one outside the
            // cover does nothing.
            if (CoverBounds(Width, Height).Contains(e.Location)) TogglePocket();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Presses are tracked only while the place is open, so a closed place cannot start a
            // drag.
            if (e.Button != MouseButtons.Left || !InteractionRules.CanAccess(state, Zone)) return;
            pressedItem = HitItem(e.Location);
            pressPoint = e.Location;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (pressedItem == null || (e.Button & MouseButtons.Left) == 0) return;
            if (!dragging)
            {
                Size slop = SystemInformation.DragSize;
                // The slop is half of DragSize each way. With a 4×4 DragSize, a movement of 2 px
                // or less keeps it a click.
                if (Math.Abs(e.X - pressPoint.X) <= slop.Width / 2 && Math.Abs(e.Y - pressPoint.Y) <= slop.Height / 2) return;
                // Access is checked again because the place may have closed between the press and
                // this move.
                if (!InteractionRules.CanAccess(state, Zone))
                {
                    pressedItem = null;
                    return;
                }
                dragging = true;
                // The flag lives on the shared SceneState, so every canvas sees the drag, for
                // example to ignore double-clicks.
                state.IsDragging = true;
                UpdateAccess();
            }
            dragPoint = e.Location;
            Repaint();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The right button opens the return menu whatever the left button is doing.
            if (e.Button == MouseButtons.Right)
            {
                ShowReturnMenu(e.Location);
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            ShortcutItem item = pressedItem;
            bool moved = dragging;
            // IsDragging is cleared first, so the place is accessible again when LayoutChanged
            // reaches DesktopHost.
            EndDrag();
            // A plain click, or a drag that started on empty space, ends here with no change.
            if (!moved || item == null) return;
            float zoom = PocketZoom;
            // Releasing outside the place cancels the move, and the item stays where it was.
            if (!PocketLayout.PocketBounds(Zone, Width, Height).Contains(e.Location)) return;
            RectangleF icon = PocketLayout.IconBounds(item, Width, Height, zoom);
            // The new icon centre is the old centre plus the pointer's travel. For example, a
            // centre at (1400, 300) moved by (+50, −20) on 1920×1080 gives the fractions (0.755,
            // 0.259).
            float centerX = icon.X + icon.Width / 2f + e.X - pressPoint.X;
            float centerY = icon.Y + icon.Height / 2f + e.Y - pressPoint.Y;
            PointF position;
            // If TryFind finds no position the item stays put. Otherwise the returned position is
            // stored and listeners are told through LayoutChanged.
            if (!PocketLayout.TryFind(data.Items, Zone, centerX / Width, centerY / Height, item.Id, Width, Height, zoom, out position)) return;
            item.X = position.X;
            item.Y = position.Y;
            if (LayoutChanged != null) LayoutChanged(this, EventArgs.Empty);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Escape cancels the drag and leaves the item at its old place. The key reaches this
            // handler only while the canvas has focus.
            if (e.KeyCode == Keys.Escape) EndDrag();
        }

        /// <summary>
        /// Ends a press or drag without moving anything; the item stays where it was.
        /// </summary>
        private void EndDrag()
        {
            pressedItem = null;
            // The pressed item is cleared even for a mere press. Access and repaint change only if
            // a drag had started.
            if (!dragging) return;
            dragging = false;
            state.IsDragging = false;
            UpdateAccess();
            Repaint();
        }

        private void ShowReturnMenu(Point location)
        {
            if (!InteractionRules.CanAccess(state, Zone)) return;
            ShortcutItem item = HitItem(location);
            if (item == null) return;
            menuItem = item;
            // The same menu item either returns the shortcut to the desktop or removes a
            // reference-only entry, depending on IsReferenceOnly.
            returnItem.Text = ShortcutStore.IsReferenceOnly(item) ? "Убрать ссылку из комнаты" : "Вернуть на рабочий стол";
            returnMenu.Show(this, location);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // With the router installed it has handled this wheel already.
            if ((ModifierKeys & Keys.Control) == 0 || (WheelRouterActive != null && WheelRouterActive())) return;
            HandleZoomWheel(e.Delta, e.Location);
        }

        internal bool HandleZoomWheel(int delta, Point client)
        {
            if (!InteractionRules.CanAccess(state, Zone) || !PocketLayout.PocketBounds(Zone, Width, Height).Contains(client)) return false;
            // Starting from 1.0, a delta of 120 gives 1.1, −240 gives 0.8, and 60 gives 1.05. The
            // value is clamped to the PocketLayout limits before rounding, and true is returned
            // even when clamping leaves it unchanged.
            float next = PocketZoom + ZoomStep * delta / 120f;
            // Rounded so that steps up and down land on the same values.
            next = (float)Math.Round(Math.Max(PocketLayout.MinimumZoom, Math.Min(PocketLayout.MaximumZoom, next)), 2);
            // The canvas stores no zoom. PocketZoom shows whatever RoomData holds after the
            // request.
            if (ZoomRequested != null) ZoomRequested(next);
            return true;
        }

        internal void ShowZoomStatus(string text)
        {
            zoomStatus = text;
            // Stopping first restarts the 2 s countdown for each new message.
            statusTimer.Stop();
            statusTimer.Start();
            Repaint();
        }

        /// <summary>
        /// The items changed: icons of items that are gone are dropped, and the scene repainted.
        /// </summary>
        internal void RefreshData()
        {
            // Icons for paths still used by any zone's items are kept. The keys are copied into a
            // list so the dictionary can be changed inside the loop.
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ShortcutItem item in data.Items)
                if (item != null && item.Path != null) paths.Add(item.Path);
            foreach (string path in new List<string>(icons.Keys))
            {
                if (paths.Contains(path)) continue;
                icons[path].Dispose();
                icons.Remove(path);
            }
            Repaint();
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            UpdateDrop(e);
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            UpdateDrop(e);
        }

        protected override void OnDragLeave(EventArgs e)
        {
            base.OnDragLeave(e);
            SetDropHover(false);
            // Resetting the trace makes the next drag log its first decision again.
            lastDropTrace = null;
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            string[] paths;
            Point client;
            // The decision is worked out again at drop time instead of being taken from the last
            // DragOver.
            DragDropEffects effect = UpdateDrop(e, out paths, out client);
            SetDropHover(false);
            lastDropTrace = null;
            if (effect == DragDropEffects.None) return;
            // The drop point goes out as fractions of the canvas size, and Math.Max guards against
            // a zero width or height.
            if (FilesImported != null) FilesImported(this, new ImportEventArgs(Zone, paths, client.X / (float)Math.Max(1, Width), client.Y / (float)Math.Max(1, Height)));
        }

        private void UpdateDrop(DragEventArgs e)
        {
            string[] paths;
            Point client;
            UpdateDrop(e, out paths, out client);
        }

        private DragDropEffects UpdateDrop(DragEventArgs e, out string[] paths, out Point client)
        {
            string reason;
            // DragEventArgs gives X and Y in screen coordinates, so they are converted to client
            // coordinates before testing against the place.
            client = PointToClient(new Point(e.X, e.Y));
            DragDropEffects effect = DropEffect(e, client, out paths, out reason);
            e.Effect = effect;
            SetDropHover(effect != DragDropEffects.None);
            if (DragTrace.Enabled)
            {
                // One line for each new decision, not for every DragOver.
                string line = "reason=" + reason + "; effect=" + effect.ToString();
                if (line != lastDropTrace) DragTrace.Write("drop-" + Zone.ToString(), line);
                lastDropTrace = line;
            }
            return effect;
        }

        /// <summary>
        /// What a drop here would do: Move when every path is on the desktop, else Copy when every
        /// path is a shortcut, else Link; None on the fabric, the door leaf or a closed place.
        /// </summary>
        private DragDropEffects DropEffect(DragEventArgs e, Point client, out string[] paths, out string reason)
        {
            paths = null;
            if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                reason = "no-file-drop";
                return DragDropEffects.None;
            }
            if (!InteractionRules.CanAccess(state, Zone))
            {
                reason = "closed";
                return DragDropEffects.None;
            }
            if (!PocketLayout.PocketBounds(Zone, Width, Height).Contains(client))
            {
                reason = "outside-pocket";
                return DragDropEffects.None;
            }
            paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0)
            {
                reason = "no-paths";
                return DragDropEffects.None;
            }
            bool desktop = true;
            bool shortcuts = true;
            reason = "accepted";
            foreach (string path in paths)
            {
                string canonical;
                // One invalid path rejects the whole drop, and the reason comes from
                // TryValidateImportPath.
                if (!ShortcutStore.TryValidateImportPath(path, out canonical, out reason)) return DragDropEffects.None;
                // A desktop path is the canonical one returned by validation, not the raw path
                // that was dropped.
                desktop = desktop && IsDesktopSource != null && IsDesktopSource(canonical);
                shortcuts = shortcuts && File.Exists(canonical) && ShortcutStore.IsShortcutFile(canonical);
            }
            // Two shortcuts from the desktop give Move, one shortcut from elsewhere gives Copy,
            // and a folder from elsewhere gives Link.
            DragDropEffects wanted = desktop ? DragDropEffects.Move : shortcuts ? DragDropEffects.Copy : DragDropEffects.Link;
            // There is no fallback: if the source does not offer the chosen effect, the drop is
            // refused.
            if ((e.AllowedEffect & wanted) == 0)
            {
                reason = "effect-not-allowed";
                return DragDropEffects.None;
            }
            return wanted;
        }

        private void SetDropHover(bool hover)
        {
            if (dropHover == hover) return;
            dropHover = hover;
            Repaint();
        }

        /// <summary>
        /// Writes carpet-closed.png, carpet-open.png, balcony-closed.png and balcony-open.png at
        /// 1920×1080, each with an empty room and its zone all closed or all open.
        /// </summary>
        internal static void RenderPreview(string assetsDirectory, string outputDirectory)
        {
            Directory.CreateDirectory(outputDirectory);
            foreach (ZoneId zone in new ZoneId[] { ZoneId.Carpet, ZoneId.Balcony })
            {
                foreach (bool open in new bool[] { false, true })
                {
                    SceneState preview = new SceneState();
                    // Targets and values are set together, so each preview shows a finished state
                    // with no animation.
                    preview.CarpetTarget = preview.CurtainTarget = preview.DoorTarget = open;
                    preview.Carpet = preview.Curtain = preview.Door = open ? 1f : 0f;
                    // An empty RoomData means no shortcuts are drawn. PaintScene does not need a
                    // window handle, so the canvas never gets one.
                    using (SceneCanvas canvas = new SceneCanvas(zone, preview, new RoomData(), assetsDirectory))
                    using (Bitmap bitmap = new Bitmap(1920, 1080))
                    {
                        // The canvas is sized to the bitmap so that any geometry read from Width
                        // and Height matches the painted bounds.
                        canvas.Size = bitmap.Size;
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                            canvas.PaintScene(graphics, new Rectangle(Point.Empty, bitmap.Size));
                        // The file name comes from the zone name in lower case, giving for example
                        // balcony-open.png.
                        bitmap.Save(Path.Combine(outputDirectory, zone.ToString().ToLowerInvariant() + (open ? "-open.png" : "-closed.png")), ImageFormat.Png);
                    }
                }
            }
        }

        private void DisposeImages()
        {
            // The null checks cover a constructor that failed part-way, and the carpet zone, which
            // has no door image.
            if (background != null) background.Dispose();
            if (cover != null) cover.Dispose();
            if (door != null) door.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timers are stopped before the images are disposed, so no tick can paint with
                // a disposed image.
                animation.Stop();
                animation.Dispose();
                statusTimer.Stop();
                statusTimer.Dispose();
                returnMenu.Dispose();
                foreach (Icon icon in icons.Values) icon.Dispose();
                icons.Clear();
                DisposeImages();
            }
            base.Dispose(disposing);
        }
    }
}
