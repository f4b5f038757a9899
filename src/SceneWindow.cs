/*
 * Borderless, topmost form that never activates and hosts a SceneCanvas filling its client area.
 * Its window Region is cut down to the canvas's interactive region minus occluding screen
 * rectangles. The region is rebuilt only when those inputs or the window's geometry change, and a
 * rebuilt region equal to the current one is discarded. Display and DPI changes, and a confirmed
 * end of session, are passed to the callbacks given at construction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SovietRoom
{
    internal sealed class SceneWindow : Form
    {
        private const int WsExToolWindow = 0x00000080;
        private const int WsExNoActivate = 0x08000000;
        private const int WmEndSession = 0x0016;
        private const int WmMouseActivate = 0x0021;
        private const int WmDisplayChange = 0x007E;
        private const int WmDpiChanged = 0x02E0;
        private const int MaNoActivate = 3;

        internal readonly SceneCanvas Canvas;
        private readonly Action displayChanged;
        private readonly Action sessionEnded;
        /// <summary>
        /// Inputs of the last region update and the Region then assigned; RegionInputsMatch
        /// compares against them to skip rebuilding.
        /// </summary>
        private List<Rectangle> regionExclusions;
        private Rectangle regionBounds;
        private Size regionClientSize;
        private bool regionIconsKnown;
        private Region assignedRegion;

        internal SceneWindow(Rectangle bounds, SceneCanvas canvas,
            Action displayChanged, Action sessionEnded)
        {
            Canvas = canvas;
            this.displayChanged = displayChanged;
            this.sessionEnded = sessionEnded;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // AutoScaleMode None keeps the given bounds from being rescaled.
            AutoScaleMode = AutoScaleMode.None;
            TopMost = true;
            Bounds = bounds;
            BackColor = Color.Black;
            Text = canvas.Zone == ZoneId.Carpet
                ? "Советская комната — ковёр"
                : "Советская комната — лоджия";
            canvas.Dock = DockStyle.Fill;
            Controls.Add(canvas);
        }
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= WsExNoActivate | WsExToolWindow;
                return parameters;
            }
        }

        /// <summary>
        /// Overload for callers whose icon bounds are known.
        /// </summary>
        internal void UpdateInteractiveRegion(List<Rectangle> occluding)
        {
            UpdateInteractiveRegion(occluding, true);
        }

        // Exclusions are converted to window coordinates. When icon bounds
        // are unknown, the interactive region is emptied instead of keeping
        // stale exclusions.
        internal void UpdateInteractiveRegion(List<Rectangle> occluding,
            bool iconsKnown)
        {
            if (IsDisposed) return;
            // Skips all work when the exclusions, icon state, bounds, client size and assigned
            // Region are unchanged.
            if (RegionInputsMatch(occluding, iconsKnown)) return;
            Region scene = Canvas.GetInteractiveRegion();
            // With icons unknown, the region is empty, so no part of the window shows or takes
            // input until bounds are known again.
            if (!iconsKnown) scene.MakeEmpty();
            scene.Intersect(new Rectangle(Point.Empty, ClientSize));
            foreach (Rectangle rectangle in occluding)
            {
                Rectangle relative = rectangle;
                // For example, with the window at (1920, 0), an icon at screen (1950, 40) with
                // size 75 by 70 excludes (30, 40, 75, 70) in window coordinates.
                relative.Offset(-Bounds.Left, -Bounds.Top);
                scene.Exclude(relative);
            }
            Region previous = Region;
            bool changed = true;
            if (previous != null)
            {
                using (Graphics graphics = CreateGraphics())
                {
                    // A result equal to the current Region is disposed, and the existing one is
                    // kept.
                    changed = !previous.Equals(scene, graphics);
                }
            }
            if (!changed)
            {
                scene.Dispose();
                RememberRegionInputs(occluding, iconsKnown);
                return;
            }
            Region = scene;
            // The old Region is disposed only after the new one replaces it.
            if (previous != null) previous.Dispose();
            RememberRegionInputs(occluding, iconsKnown);
        }

        /// <summary>
        /// assignedRegion is compared by reference, so a Region replaced elsewhere forces a
        /// rebuild. Exclusions are compared in order, so the same rectangles in a different order
        /// count as a change.
        /// </summary>
        private bool RegionInputsMatch(List<Rectangle> exclusions, bool iconsKnown)
        {
            if (regionExclusions == null
                || regionIconsKnown != iconsKnown
                || regionBounds != Bounds
                || regionClientSize != ClientSize
                || !ReferenceEquals(assignedRegion, Region)
                || regionExclusions.Count != exclusions.Count) return false;
            for (int index = 0; index < exclusions.Count; index++)
            {
                if (regionExclusions[index] != exclusions[index]) return false;
            }
            return true;
        }

        private void RememberRegionInputs(List<Rectangle> exclusions, bool iconsKnown)
        {
            regionExclusions = new List<Rectangle>(exclusions);
            regionBounds = Bounds;
            regionClientSize = ClientSize;
            regionIconsKnown = iconsKnown;
            assignedRegion = Region;
        }

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WmMouseActivate)
            {
                message.Result = new IntPtr(MaNoActivate);
                return;
            }
            // After the callback, these messages still go on to base processing.
            if (message.Msg == WmDisplayChange ||
                message.Msg == WmDpiChanged)
            {
                displayChanged();
            }
            // A nonzero wParam means the session really is ending; the callback runs and base
            // handling is skipped.
            if (message.Msg == WmEndSession &&
                message.WParam != IntPtr.Zero)
            {
                sessionEnded();
                message.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref message);
        }
    }
}
