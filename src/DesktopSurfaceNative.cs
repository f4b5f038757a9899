/*
 * Wraps the user32 calls that DesktopSurface needs. Snapshot lists top-level windows, and the
 * children of Progman and WorkerW, as DesktopWindowInfo records in Z order. RequestWallpaperHost
 * asks Progman for its wallpaper window. MapPhysicalScreenBounds turns a monitor rectangle into a
 * parent's client coordinates. ReadStyle and WriteStyle pick the 32-bit or 64-bit window-long
 * entry point by IntPtr.Size, and ComesBefore walks the sibling chain. The raw imports marked
 * internal are called directly from other classes, for example the wheel router's IsWindow and
 * IsWindowVisible checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace SovietRoom
{
    /// <summary>
    /// The user32 calls behind DesktopSurface. Callers that read the last Win32 error get entry
    /// points declared with SetLastError.
    /// </summary>
    internal static class DesktopSurfaceNative
    {
        /// <summary>
        /// GWL_STYLE and GWL_EXSTYLE are the GetWindowLong indexes; GW_HWNDNEXT and GW_CHILD are
        /// the GetWindow commands used for walking siblings and children.
        /// </summary>
        private const int GwlStyle = -16;
        private const int GwlExStyle = -20;
        private const uint GwHwndNext = 2;
        private const uint GwChild = 5;
        private const uint SpawnWallpaperHost = 0x052C;
        /// <summary>
        /// SMTO_ABORTIFHUNG lets SendMessageTimeout return at once when the receiving thread is
        /// judged hung, instead of waiting out the full timeout.
        /// </summary>
        private const uint SmtoNormal = 0x0000;
        private const uint SmtoAbortIfHung = 0x0002;

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(NativeDesktop.EnumWindowsProc callback, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr window, uint command);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, StringBuilder name, int maximum);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

        /// <summary>
        /// A 32-bit user32 exports only GetWindowLong and SetWindowLong, and a 64-bit one also
        /// exports the Ptr forms. ReadLong and WriteStyle choose between the pairs by IntPtr.Size.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
        private static extern int GetWindowLong32(IntPtr window, int index);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr", SetLastError = true)]
        private static extern IntPtr GetWindowLongPtr64(IntPtr window, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern int SetWindowLong32(IntPtr window, int index, int value);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr64(IntPtr window, int index, IntPtr value);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int MapWindowPoints(IntPtr from, IntPtr to, ref NativeDesktop.NativeRect points, uint count);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetWindowDpiAwarenessContext(IntPtr window);

        [DllImport("user32.dll")]
        internal static extern bool AreDpiAwarenessContextsEqual(IntPtr first, IntPtr second);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

        /// <summary>
        /// Binding kernel32's SetLastError under another name lets MapPhysicalScreenBounds reset
        /// the thread's error code to 0 before its call.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetLastError")]
        internal static extern void ClearLastError(uint code);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr SetParent(IntPtr child, IntPtr parent);

        [DllImport("user32.dll")]
        internal static extern IntPtr GetParent(IntPtr window);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetLayeredWindowAttributes(IntPtr window, uint colorKey, byte alpha, uint flags);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

        [DllImport("user32.dll")]
        internal static extern bool IsWindow(IntPtr window);

        [DllImport("user32.dll")]
        internal static extern bool IsWindowVisible(IntPtr window);

        /// <summary>
        /// Top-level windows in Z order, each Progman and WorkerW followed by its direct children
        /// in their own Z order; DesktopSurfacePolicy reads the list's order as Z order.
        /// </summary>
        internal static List<DesktopWindowInfo> Snapshot()
        {
            List<IntPtr> topLevel = new List<IntPtr>();
            // Handles are only collected inside the callback, and returning true keeps the
            // enumeration going. The slower Describe calls run after EnumWindows has finished.
            EnumWindows(delegate(IntPtr window, IntPtr ignored) { topLevel.Add(window); return true; }, IntPtr.Zero);
            List<DesktopWindowInfo> result = new List<DesktopWindowInfo>();
            foreach (IntPtr window in topLevel)
            {
                DesktopWindowInfo info = Describe(window, IntPtr.Zero);
                result.Add(info);
                // Children are listed only under Progman and WorkerW. Each child entry gets that
                // window as its Parent, while top-level entries keep IntPtr.Zero.
                if (info.ClassName != "Progman" && info.ClassName != "WorkerW") continue;
                // GW_CHILD yields the topmost child and GW_HWNDNEXT steps to the next one below
                // it, so the children come out top to bottom.
                for (IntPtr child = GetWindow(window, GwChild); child != IntPtr.Zero; child = GetWindow(child, GwHwndNext))
                    result.Add(Describe(child, window));
            }
            return result;
        }

        private static DesktopWindowInfo Describe(IntPtr window, IntPtr parent)
        {
            // The class name is cut off at the 256-character buffer. If GetClassName fails the
            // builder stays empty, and ClassName is then "".
            StringBuilder name = new StringBuilder(256);
            GetClassName(window, name, name.Capacity);
            uint process;
            NativeDesktop.GetWindowThreadProcessId(window, out process);
            DesktopWindowInfo info = new DesktopWindowInfo();
            info.Handle = window;
            info.Parent = parent;
            info.ClassName = name.ToString();
            info.ProcessId = process;
            info.ExtendedStyle = ReadLong(window, GwlExStyle);
            info.Visible = IsWindowVisible(window);
            return info;
        }

        /// <summary>
        /// Asks Progman to create its wallpaper WorkerW. The timeout keeps a hung Explorer from
        /// blocking the start.
        /// </summary>
        internal static void RequestWallpaperHost()
        {
            IntPtr progman = FindWindow("Progman", null);
            if (progman == IntPtr.Zero) return;
            IntPtr ignored;
            // Both the reply and the return value are ignored. The call waits at most 1000 ms, and
            // it returns sooner if Progman's thread is hung.
            SendMessageTimeout(progman, SpawnWallpaperHost, IntPtr.Zero, IntPtr.Zero, SmtoNormal | SmtoAbortIfHung, 1000, out ignored);
        }

        /// <summary>
        /// The monitor's screen rectangle in the parent's client coordinates. MapWindowPoints
        /// returns 0 both on failure and for a zero offset, so the last error tells them apart.
        /// </summary>
        internal static Rectangle MapPhysicalScreenBounds(IntPtr parent, Rectangle screenBounds)
        {
            NativeDesktop.NativeRect rect = new NativeDesktop.NativeRect();
            rect.Left = screenBounds.Left;
            rect.Top = screenBounds.Top;
            rect.Right = screenBounds.Right;
            rect.Bottom = screenBounds.Bottom;
            ClearLastError(0);
            // Passing 2 as the count maps the RECT as its two corner points. For example, with the
            // parent's client origin at screen (100, 50), the screen corner (1920, 0) becomes
            // (1820, -50).
            if (MapWindowPoints(IntPtr.Zero, parent, ref rect, 2) == 0)
            {
                int error = Marshal.GetLastWin32Error();
                if (error != 0) throw new Win32Exception(error, "MapWindowPoints");
            }
            return rect.Rectangle;
        }

        internal static int ReadStyle(IntPtr window)
        {
            // Only the low 32 bits are kept, and they hold all the style flags. The unchecked cast
            // lets a set top bit become a negative int.
            return unchecked((int)ReadLong(window, GwlStyle));
        }

        internal static void WriteStyle(IntPtr window, int style)
        {
            // new IntPtr(int) sign-extends, so the 64-bit call writes the same 32 style bits. The
            // previous value and any error are not checked.
            if (IntPtr.Size == 8) SetWindowLongPtr64(window, GwlStyle, new IntPtr(style));
            else SetWindowLong32(window, GwlStyle, style);
        }

        private static long ReadLong(IntPtr window, int index)
        {
            // On 32-bit the int result widens to long with its sign, so callers see the same value
            // on both sizes.
            return IntPtr.Size == 8 ? GetWindowLongPtr64(window, index).ToInt64() : GetWindowLong32(window, index);
        }

        /// <summary>
        /// True when lower follows upper among its siblings in Z order.
        /// </summary>
        internal static bool ComesBefore(IntPtr upper, IntPtr lower)
        {
            // A zero or destroyed handle on either side gives false rather than a walk.
            if (upper == IntPtr.Zero || lower == IntPtr.Zero || !IsWindow(upper) || !IsWindow(lower)) return false;
            // Only the windows below upper are visited. If lower is above upper, or is not its
            // sibling, the walk runs off the end and returns false.
            for (IntPtr next = GetWindow(upper, GwHwndNext); next != IntPtr.Zero; next = GetWindow(next, GwHwndNext))
            {
                if (next == lower) return true;
            }
            return false;
        }
    }
}
