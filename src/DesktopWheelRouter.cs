using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SovietRoom
{
    internal sealed class DesktopWheelTarget
    {
        internal readonly IntPtr Handle;
        internal readonly Rectangle Area;

        internal DesktopWheelTarget(IntPtr handle, Rectangle area)
        {
            Handle = handle;
            Area = area;
        }
    }

    /// <summary>
    /// Routes Ctrl+wheel over the desktop to the canvas under it. Desktop icons and Explorer take
    /// the wheel before the room's windows see it, so a low-level mouse hook catches it first. The
    /// hook runs on a thread of its own that pumps messages, so a busy UI thread never delays
    /// other programs' mouse input beyond the one wheel it handles.
    /// </summary>
    internal sealed class DesktopWheelRouter : IDisposable
    {
        private const int WhMouseLowLevel = 14;
        private const int WmMouseWheel = 0x020A;
        private const int WmQuit = 0x0012;
        private const int VkControl = 0x11;

        private delegate IntPtr LowLevelMouseProc(int code, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint
        {
            internal int X, Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LowLevelMouse
        {
            internal NativePoint Point;
            internal uint MouseData;
            internal uint Flags;
            internal uint Time;
            internal IntPtr ExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeMessage
        {
            internal IntPtr Window;
            internal uint Message;
            internal IntPtr WParam;
            internal IntPtr LParam;
            internal uint Time;
            internal NativePoint Point;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int hookType, LowLevelMouseProc callback, IntPtr module, uint threadId);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);

        [DllImport("user32.dll")]
        private static extern int GetMessage(out NativeMessage message, IntPtr window, uint minimum, uint maximum);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref NativeMessage message);

        [DllImport("user32.dll")]
        private static extern IntPtr DispatchMessage(ref NativeMessage message);

        [DllImport("user32.dll")]
        private static extern bool PostThreadMessage(uint threadId, uint message, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string name);

        private readonly Control dispatcher;
        private readonly Func<Point, int, bool> handler;
        // Native code keeps only a function pointer, so the delegate is held here until the hook
        // is gone.
        private readonly LowLevelMouseProc callback;
        private readonly Thread thread;
        private readonly ManualResetEvent started = new ManualResetEvent(false);
        private DesktopWheelTarget[] targets = new DesktopWheelTarget[0];
        private IntPtr hook;
        private uint threadId;
        private volatile bool disposed;

        internal DesktopWheelRouter(Control dispatcher, Func<Point, int, bool> handler)
        {
            if (dispatcher == null) throw new ArgumentNullException("dispatcher");
            if (handler == null) throw new ArgumentNullException("handler");
            this.dispatcher = dispatcher;
            this.handler = handler;
            callback = HookProc;
            thread = new Thread(Run);
            thread.Name = "SovietRoom wheel router";
            thread.IsBackground = true;
            thread.Start();
            started.WaitOne();
        }

        /// <summary>
        /// False when the hook could not be set; the canvases then take Ctrl+wheel themselves.
        /// </summary>
        internal bool IsInstalled
        {
            get { return hook != IntPtr.Zero && !disposed; }
        }

        internal void UpdateTargets(IEnumerable<DesktopWheelTarget> replacement)
        {
            // A new array is swapped in whole, so the hook thread always reads a complete list.
            DesktopWheelTarget[] copy = new List<DesktopWheelTarget>(replacement).ToArray();
            Interlocked.Exchange(ref targets, copy);
        }

        private void Run()
        {
            try
            {
                threadId = GetCurrentThreadId();
                hook = SetWindowsHookEx(WhMouseLowLevel, callback, GetModuleHandle(null), 0);
                if (hook == IntPtr.Zero) Program.Log(new Win32Exception(Marshal.GetLastWin32Error(), "SetWindowsHookEx(WH_MOUSE_LL)"));
            }
            catch (Exception ex)
            {
                Program.Log(ex);
            }
            finally
            {
                started.Set();
            }
            if (hook == IntPtr.Zero) return;
            // Low-level hooks are called through this thread's message loop, which runs until
            // Dispose posts WM_QUIT.
            NativeMessage message;
            while (GetMessage(out message, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
            UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
            GC.KeepAlive(callback);
        }

        private IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0 && !disposed && wParam.ToInt32() == WmMouseWheel && (GetAsyncKeyState(VkControl) & 0x8000) != 0)
            {
                LowLevelMouse data = (LowLevelMouse)Marshal.PtrToStructure(lParam, typeof(LowLevelMouse));
                Point screen = new Point(data.Point.X, data.Point.Y);
                // The wheel delta is the signed high word of mouseData.
                int delta = unchecked((short)(data.MouseData >> 16));
                foreach (DesktopWheelTarget target in targets)
                {
                    if (!target.Area.Contains(screen) || !DesktopSurfaceNative.IsWindow(target.Handle) || !DesktopSurfaceNative.IsWindowVisible(target.Handle)) continue;
                    bool handled = false;
                    try
                    {
                        handled = (bool)dispatcher.Invoke(new Func<bool>(delegate { return handler(screen, delta); }));
                    }
                    // ObjectDisposedException, a dispatcher already gone, is one of these.
                    catch (InvalidOperationException) { }
                    // A handled wheel is swallowed, so Explorer does not also resize its icons.
                    if (handled) return new IntPtr(1);
                    break;
                }
            }
            return CallNextHookEx(hook, code, wParam, lParam);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // The thread unhooks when its loop ends. The join is bounded because the hook thread
            // may be waiting in Invoke for this very thread.
            if (threadId != 0) PostThreadMessage(threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
            thread.Join(2000);
            started.Close();
        }
    }
}
