using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The canvases share WinForms state and DragTrace is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SovietRoom.Tests
{
    internal static class WinFormsHelper
    {
        internal static readonly string AssetsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");

        /// <summary>
        /// Runs the message loop, so the canvas timers tick, until the condition holds or time runs out.
        /// </summary>
        internal static bool PumpUntil(Func<bool> condition, Action eachStep = null)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 5000) return false;
                Application.DoEvents();
                if (eachStep != null) eachStep();
                System.Threading.Thread.Sleep(5);
            }
            return true;
        }

        /// <summary>
        /// Calls a control's protected input handler, as its window procedure would.
        /// </summary>
        internal static void Raise(Control control, string handler, EventArgs arguments)
        {
            MethodInfo method = control.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { arguments.GetType() }, null);
            method.Invoke(control, new object[] { arguments });
        }

        internal static MouseEventArgs Mouse(MouseButtons button, PointF point, int clicks)
        {
            return new MouseEventArgs(button, clicks, (int)point.X, (int)point.Y, 0);
        }

        /// <summary>
        /// A canvas hosted as DesktopHost hosts it: docked in a shown SceneWindow.
        /// </summary>
        internal static SceneWindow Host(ZoneId zone, SceneState state, RoomData data)
        {
            SceneCanvas canvas = new SceneCanvas(zone, state, data, AssetsDirectory);
            SceneWindow window = new SceneWindow(new Rectangle(0, 0, 1280, 720), canvas, delegate { }, delegate { });
            window.Show();
            PumpUntil(delegate { return canvas.Width == 1280 && canvas.IsHandleCreated; });
            return window;
        }

        internal static PointF Center(RectangleF rectangle)
        {
            return new PointF(rectangle.X + rectangle.Width / 2f, rectangle.Y + rectangle.Height / 2f);
        }
    }
}
