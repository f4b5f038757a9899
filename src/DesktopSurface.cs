/*
 * Reads the screen rectangles of Explorer's desktop icons through the oleacc accessibility API. It
 * also places a Windows Forms control as a native child inside Explorer's wallpaper layer, beneath
 * those icons. DesktopIcons walks from Progman and WorkerW top-level windows down to SysListView32
 * lists and collects bounds on an all-or-nothing basis. DesktopSurfacePolicy turns a snapshot of
 * DesktopWindowInfo records into a DesktopSurfacePlan. DesktopSurface.CreateAndShow applies that
 * plan while a DesktopSurfaceDpiScope holds the parent's DPI context on the calling thread. The
 * surface paints what its SceneCanvas draws, repaints on SceneInvalidated, refuses activation and
 * answers hit tests as transparent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Accessibility;

namespace SovietRoom
{
    /// <summary>
    /// Keeps no state between calls: each read enumerates the windows again and queries fresh
    /// accessible objects.
    /// </summary>
    internal static class DesktopIcons
    {
        private delegate bool EnumWindowsProc(IntPtr window,
            IntPtr parameter);

        /// <summary>
        /// The unsigned form of OBJID_CLIENT, which asks for the window's client-area accessible
        /// object.
        /// </summary>
        private const uint ObjectIdClient = 0xFFFFFFFC;
        private const int ChildIdSelf = 0;
        /// <summary>
        /// Either this bit or the offscreen bit makes TryGetVisibleState report the list or the
        /// icon as not visible.
        /// </summary>
        private const int StateInvisible = 0x00008000;
        private const int StateOffscreen = 0x00010000;

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback,
            IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent,
            EnumWindowsProc callback, IntPtr parameter);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr window);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window,
            StringBuilder name, int maximum);

        [DllImport("oleacc.dll")]
        private static extern int AccessibleObjectFromWindow(
            IntPtr window, uint objectId, ref Guid interfaceId,
            [MarshalAs(UnmanagedType.Interface)] out IAccessible accessible);

        [DllImport("oleacc.dll")]
        private static extern int AccessibleChildren(IAccessible accessible,
            int start, int count, [Out] [MarshalAs(
                UnmanagedType.LPArray, SizeParamIndex = 2)] object[] children,
            out int obtained);

        /// <summary>
        /// Throwing variant of TryGetBounds, for callers that treat missing bounds as an error.
        /// </summary>
        internal static List<Rectangle> GetBounds()
        {
            List<Rectangle> bounds;
            if (!TryGetBounds(out bounds))
            {
                throw new InvalidOperationException(
                    "Explorer desktop icon bounds are temporarily unavailable.");
            }
            return bounds;
        }

        /// <summary>
        /// Returns either every visible icon of every visible list or nothing. A vanished list, a
        /// failed read of any visible list, or one of the caught COM and interop exceptions gives
        /// false with null bounds; other exception types reach the caller. For example, with two
        /// lists, the first read with 12 icons and the second destroyed before its turn, the call
        /// returns false and drops the 12 rectangles. Hidden lists are skipped without failing.
        /// </summary>
        internal static bool TryGetBounds(out List<Rectangle> bounds)
        {
            bounds = null;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return false;
            }
            try
            {
                List<IntPtr> lists = FindDesktopLists();
                if (lists.Count == 0) return false;
                List<Rectangle> result = new List<Rectangle>();
                foreach (IntPtr window in lists)
                {
                    // A list that has vanished fails the whole call instead of being skipped, so
                    // the result never silently lacks a desktop list.
                    if (!IsWindow(window)) return false;
                    if (!IsWindowVisible(window)) continue;
                    // IsWindow is checked again after the read because a window destroyed mid-read
                    // could leave rectangles that belong to no live list.
                    if (!TryReadList(window, result) || !IsWindow(window))
                    {
                        return false;
                    }
                }
                bounds = result;
                return true;
            }
            catch (COMException) { return false; }
            catch (InvalidComObjectException) { return false; }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }

        /// <summary>
        /// Uses three nested enumerations: top-level Progman or WorkerW hosts, then
        /// SHELLDLL_DefView windows under them, then SysListView32 windows under those views.
        /// EnumChildWindows visits all descendants, not only direct children, so the Contains check
        /// stops a list reached along more than one path from being read twice. The return values
        /// of the inner enumerations are ignored.
        /// </summary>
        private static List<IntPtr> FindDesktopLists()
        {
            List<IntPtr> result = new List<IntPtr>();
            bool ok = EnumWindows(delegate (IntPtr host, IntPtr ignored)
            {
                string hostClass = WindowClass(host);
                if (hostClass != "Progman" && hostClass != "WorkerW") return true;
                EnumChildWindows(host, delegate (IntPtr view, IntPtr unused)
                {
                    if (WindowClass(view) != "SHELLDLL_DefView") return true;
                    EnumChildWindows(view, delegate (IntPtr child,
                        IntPtr parameter)
                    {
                        if (WindowClass(child) == "SysListView32" &&
                            !result.Contains(child))
                        {
                            result.Add(child);
                        }
                        return true;
                    }, IntPtr.Zero);
                    return true;
                }, IntPtr.Zero);
                return true;
            }, IntPtr.Zero);
            // If the top-level enumeration reports failure, any lists already found are discarded,
            // so callers see no lists rather than some of them.
            if (!ok) return new List<IntPtr>();
            return result;
        }

        /// <summary>
        /// On failure it returns "", which equals none of the class names the callers compare
        /// against, so a window that has gone is skipped.
        /// </summary>
        private static string WindowClass(IntPtr window)
        {
            StringBuilder name = new StringBuilder(256);
            if (GetClassName(window, name, name.Capacity) == 0) return "";
            return name.ToString();
        }

        /// <summary>
        /// Gathers rectangles in listBounds and appends them to result only after the whole list
        /// reads consistently, so a failure leaves result unchanged. A hidden list, or one with
        /// zero children, counts as success and adds nothing. The finally block releases every
        /// returned child and the list object on every path, including early returns.
        /// </summary>
        internal static bool TryReadList(IntPtr window,
            List<Rectangle> result)
        {
            IAccessible list = null;
            object[] children = null;
            try
            {
                Guid accessibleId = typeof(IAccessible).GUID;
                int hresult = AccessibleObjectFromWindow(window,
                    ObjectIdClient, ref accessibleId, out list);
                if (hresult != 0 || list == null) return false;
                bool listVisible;
                if (!TryGetVisibleState(list.get_accState(ChildIdSelf),
                    out listVisible)) return false;
                if (!listVisible) return true;
                int count = list.accChildCount;
                // A negative count, or one above 100000, is treated as a failed read rather than
                // used as an array size.
                if (count < 0 || count > 100000) return false;
                if (count == 0) return true;
                children = new object[count];
                int obtained;
                hresult = AccessibleChildren(list, ChildIdSelf, count,
                    children, out obtained);
                // A short read means the list changed while it was being read, so the pass fails
                // instead of mixing old and new children.
                if (hresult != 0 || obtained != count) return false;

                List<Rectangle> listBounds = new List<Rectangle>();
                foreach (object child in children)
                {
                    // A full IAccessible child is queried about itself with CHILDID_SELF. Any
                    // entry that is neither such an object nor a positive integer fails the whole
                    // list.
                    IAccessible childObject = child as IAccessible;
                    object childId = ChildIdSelf;
                    if (childObject == null)
                    {
                        // A simple child is exposed as an integer child ID
                        // on the list itself.
                        if (!(child is int) || (int)child <= 0) return false;
                        childObject = list;
                        childId = child;
                    }

                    bool visible;
                    if (!TryGetVisibleState(childObject.get_accState(childId),
                        out visible)) return false;
                    // Hidden or offscreen icons are left out without failing the list.
                    if (!visible) continue;

                    int locationLeft;
                    int locationTop;
                    int locationWidth;
                    int locationHeight;
                    childObject.accLocation(out locationLeft, out locationTop,
                        out locationWidth, out locationHeight, childId);
                    Rectangle bounds;
                    if (!TryCreateRectangle(locationLeft, locationTop,
                        locationWidth, locationHeight, out bounds))
                    {
                        return false;
                    }
                    listBounds.Add(bounds);
                }
                // If the child count changed while reading, the whole list
                // is discarded.
                if (list.accChildCount != count) return false;
                // The list's rectangles are published only here, after the child count was
                // confirmed unchanged.
                result.AddRange(listBounds);
                return true;
            }
            finally
            {
                if (children != null)
                {
                    foreach (object child in children) Release(child);
                }
                Release(list);
            }
        }

        /// <summary>
        /// Fails when the state is not a boxed int, so callers treat an unreadable state as a
        /// failed read rather than as visible. For example, state 0x00010000 gives visible false,
        /// and state 0x2 carries neither bit and gives true.
        /// </summary>
        internal static bool TryGetVisibleState(object state,
            out bool visible)
        {
            visible = false;
            if (!(state is int)) return false;
            visible = (((int)state) & (StateInvisible | StateOffscreen)) == 0;
            return true;
        }

        // Rejects empty or negative sizes and right or bottom edges that
        // overflow.
        internal static bool TryCreateRectangle(int left, int top,
            int width, int height, out Rectangle rectangle)
        {
            rectangle = Rectangle.Empty;
            if (width <= 0 || height <= 0) return false;
            // Computed in long so that an overflow is caught instead of wrapping: left 2147483000
            // with width 1000 sums to 2147484000, which is above int.MaxValue, so the method
            // returns false. Negative left and top values are accepted.
            if ((long)left + width > int.MaxValue ||
                (long)top + height > int.MaxValue) return false;
            rectangle = new Rectangle(left, top, width, height);
            return true;
        }

        /// <summary>
        /// Boxed integer child IDs and other non-COM values are skipped. For COM wrappers,
        /// ReleaseComObject drops the reference now instead of leaving it until finalization.
        /// </summary>
        private static void Release(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                Marshal.ReleaseComObject(value);
            }
        }
    }

    /// <summary>
    /// One window from a snapshot. A zero Parent marks a top-level window, and the list order
    /// matters because the policy compares positions by index.
    /// </summary>
    internal sealed class DesktopWindowInfo
    {
        internal IntPtr Handle;
        internal IntPtr Parent;
        internal string ClassName;
        internal uint ProcessId;
        /// <summary>
        /// Extended style bits; the policy tests them for the layered and no-redirection-bitmap
        /// flags.
        /// </summary>
        internal long ExtendedStyle;
        internal bool Visible;
    }

    /// <summary>
    /// Output of DesktopSurfacePolicy.TrySelect. It holds the parent to attach to, the shell view
    /// and WorkerW that IsAttached later checks against, the Z-order insert-after handle (zero in
    /// the non-layered case), the owning process ID that IsAttached compares against, and whether
    /// the layered arrangement applies.
    /// </summary>
    internal sealed class DesktopSurfacePlan
    {
        internal IntPtr Parent;
        internal IntPtr ShellView;
        internal IntPtr Worker;
        internal IntPtr InsertAfter;
        internal uint ProcessId;
        internal bool Layered;
    }

    internal static class DesktopSurfacePolicy
    {
        private const long WsExLayered = 0x00080000;
        private const long WsExNoRedirectionBitmap = 0x00200000;

        /// <summary>
        /// The host is the first top-level Progman with a nonzero process ID, and every window the
        /// plan uses must belong to that process. The host's no-redirection-bitmap bit chooses
        /// between the layered arrangement and the separate-WorkerW arrangement. Neither branch
        /// falls back to the other.
        /// </summary>
        internal static bool TrySelect(IList<DesktopWindowInfo> windows,
            out DesktopSurfacePlan plan)
        {
            plan = null;
            if (windows == null) return false;
            DesktopWindowInfo host = null;
            foreach (DesktopWindowInfo window in windows)
            {
                if (window.Parent == IntPtr.Zero && window.ClassName == "Progman" &&
                    window.ProcessId != 0)
                { host = window; break; }
            }
            if (host == null) return false;

            // Progman without a redirection bitmap: ShellView is layered and
            // a visible WorkerW child follows it. The surface goes between
            // them.
            if ((host.ExtendedStyle & WsExNoRedirectionBitmap) != 0)
            {
                DesktopWindowInfo view = Child(windows, host.Handle, "SHELLDLL_DefView");
                DesktopWindowInfo worker = Child(windows, host.Handle, "WorkerW");
                // Every condition must hold, or selection fails. The host and worker must be
                // visible in the snapshot, both children must share the host's process, the view
                // must be layered, the view must be listed before the worker, and no shell view
                // may sit under the worker. For example, if the WorkerW is listed before
                // SHELLDLL_DefView, IndexOf gives it the smaller index and TrySelect returns
                // false.
                if (view == null || worker == null || !host.Visible ||
                    !worker.Visible || view.ProcessId != host.ProcessId ||
                    worker.ProcessId != host.ProcessId ||
                    (view.ExtendedStyle & WsExLayered) == 0 ||
                    windows.IndexOf(view) >= windows.IndexOf(worker) ||
                    Child(windows, worker.Handle, "SHELLDLL_DefView") != null) return false;
                plan = new DesktopSurfacePlan
                {
                    Parent = host.Handle, ShellView = view.Handle,
                    Worker = worker.Handle, InsertAfter = view.Handle,
                    ProcessId = host.ProcessId, Layered = true
                };
                return true;
            }

            // Otherwise the first top-level WorkerW after the window holding
            // ShellView is the wallpaper layer.
            for (int shellIndex = 0; shellIndex < windows.Count; shellIndex++)
            {
                // Scans in snapshot order for a top-level Progman or WorkerW of the host's process
                // that holds a shell view of that same process.
                DesktopWindowInfo containerWindow = windows[shellIndex];
                if (containerWindow.Parent != IntPtr.Zero ||
                    containerWindow.ProcessId != host.ProcessId) continue;
                if (containerWindow.ClassName != "Progman" &&
                    containerWindow.ClassName != "WorkerW") continue;
                DesktopWindowInfo shellView = Child(windows,
                    containerWindow.Handle, "SHELLDLL_DefView");
                if (shellView == null || shellView.ProcessId != host.ProcessId) continue;
                // Only the first top-level WorkerW after the container is considered. If it is
                // hidden, belongs to another process or holds its own shell view, selection fails
                // rather than trying a later one. If no WorkerW follows, the outer scan moves on
                // to the next container.
                for (int index = shellIndex + 1; index < windows.Count; index++)
                {
                    DesktopWindowInfo worker = windows[index];
                    if (worker.Parent != IntPtr.Zero || worker.ClassName != "WorkerW") continue;
                    if (!worker.Visible || worker.ProcessId != host.ProcessId ||
                        Child(windows, worker.Handle, "SHELLDLL_DefView") != null) return false;
                    // The worker itself becomes the parent, so there is no sibling to insert after
                    // and no layering. ShellView records the view that was found, which IsAttached
                    // later reaches through its parent.
                    plan = new DesktopSurfacePlan
                    {
                        Parent = worker.Handle, ShellView = shellView.Handle,
                        Worker = worker.Handle, InsertAfter = IntPtr.Zero,
                        ProcessId = host.ProcessId, Layered = false
                    };
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Linear search that returns the first direct child with the given class in snapshot
        /// order, or null. Only Parent is compared, so grandchildren never match.
        /// </summary>
        private static DesktopWindowInfo Child(IList<DesktopWindowInfo> windows,
            IntPtr parent, string cls)
        {
            foreach (DesktopWindowInfo window in windows)
            {
                if (window.Parent == parent && window.ClassName == cls) return window;
            }
            return null;
        }
    }

    // Native child window placed in Explorer's wallpaper layer, beneath the
    // desktop icons.
    internal sealed class DesktopSurface : Control
    {
        private const int WsPopup = unchecked((int)0x80000000);
        private const int WsChild = 0x40000000;
        private const int WsVisible = 0x10000000;
        private const int WsClipSiblings = 0x04000000;
        private const int WsExNoParentNotify = 0x00000004;
        private const int WsExTransparent = 0x00000020;
        private const int WsExToolWindow = 0x00000080;
        private const int WsExLayered = 0x00080000;
        private const int WsExNoActivate = 0x08000000;
        private const int WmMouseActivate = 0x0021;
        private const int WmNcHitTest = 0x0084;
        private const int MaNoActivate = 3;
        private const int HtTransparent = -1;
        private const uint LwaAlpha = 0x2;
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoZOrder = 0x0004;
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpFrameChanged = 0x0020;
        private const uint SwpShowWindow = 0x0040;

        /// <summary>
        /// Requested rectangle in screen coordinates; at attach time MapPhysicalScreenBounds maps
        /// it into the coordinates used to position the child.
        /// </summary>
        private readonly Rectangle screenBounds;
        private readonly SceneCanvas source;
        /// <summary>
        /// The plan is assigned before the handle exists. attached becomes true only after
        /// SetParent and positioning succeed, and it goes back to false when the handle is
        /// destroyed or the control is disposed.
        /// </summary>
        private DesktopSurfacePlan attachment;
        private bool attached;
        private IntPtr parentDpi;
        private IntPtr childDpi;
        private Rectangle parentBounds;
        /// <summary>
        /// Name of the last step begun; CreateAndShow reports it in the diagnostic when creation
        /// fails.
        /// </summary>
        private string stage = "CreateControl";

        /// <summary>
        /// Starts hidden, so creating the handle later does not show it. The subscription to
        /// SceneInvalidated is removed in Dispose.
        /// </summary>
        internal DesktopSurface(Rectangle screenBounds, SceneCanvas sourceCanvas)
        {
            if (sourceCanvas == null) throw new ArgumentNullException("sourceCanvas");
            if (screenBounds.Width < 1 || screenBounds.Height < 1)
            {
                throw new ArgumentOutOfRangeException("screenBounds");
            }
            this.screenBounds = screenBounds;
            source = sourceCanvas;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            Visible = false;
            Bounds = screenBounds;
            source.SceneInvalidated += SourceInvalidated;
        }

        /// <summary>
        /// Before attachment the window is created as an unparented popup; a handle created while
        /// attached gets the child style and the plan's parent. WS_VISIBLE is stripped in both
        /// cases. Layered plans add the layered and transparent extended styles from the start, and
        /// AttachAndShow later sets the window fully opaque.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.Parent = attached ? attachment.Parent : IntPtr.Zero;
                parameters.Style = (parameters.Style & ~(WsPopup | WsChild | WsVisible)) |
                    WsClipSiblings | (attached ? WsChild : WsPopup);
                parameters.ExStyle |= WsExNoActivate | WsExToolWindow |
                    WsExNoParentNotify;
                if (attachment != null && attachment.Layered)
                {
                    parameters.ExStyle |= WsExLayered | WsExTransparent;
                }
                return parameters;
            }
        }

        /// <summary>
        /// Selects a plan from a fresh window snapshot. If that fails, it asks Explorer once for a
        /// wallpaper host and selects again, then builds and attaches the surface inside the DPI
        /// scope. Any exception, including one from the scope restoring the thread context as the
        /// using block ends, disposes the partly built surface. The exception is then rethrown
        /// wrapped, with a stage, parent, DPI and bounds diagnostic stored under
        /// Data["DesktopSurface"].
        /// </summary>
        internal static DesktopSurface CreateAndShow(Rectangle screenBounds,
            SceneCanvas sourceCanvas)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                throw new PlatformNotSupportedException("Native desktop surfaces require Windows.");
            }
            DesktopSurfacePlan plan = null;
            DesktopSurface surface = null;
            string desktopStage = "SelectDesktopParent";
            try
            {
                if (!DesktopSurfacePolicy.TrySelect(DesktopSurfaceNative.Snapshot(), out plan))
                {
                    // Ask Explorer to create its wallpaper host, then select
                    // again.
                    DesktopSurfaceNative.RequestWallpaperHost();
                    if (!DesktopSurfacePolicy.TrySelect(DesktopSurfaceNative.Snapshot(), out plan))
                    {
                        throw new InvalidOperationException("Не найден безопасный слой под значками рабочего стола.");
                    }
                }

                // The parent's DPI context stays active on this thread while
                // the handle is created, parented and shown.
                desktopStage = "EnterParentDpiContext";
                // The surface is constructed inside the scope, so its handle, created on the first
                // Handle access in AttachAndShow, is created under the parent's DPI context.
                using (DesktopSurfaceDpiScope dpi = new DesktopSurfaceDpiScope(plan.Parent))
                {
                    desktopStage = "CreateControl";
                    surface = new DesktopSurface(screenBounds, sourceCanvas);
                    surface.attachment = plan;
                    surface.parentDpi = dpi.Context;
                    surface.AttachAndShow();
                }
                return surface;
            }
            catch (Exception exception)
            {
                // Once the surface exists, its own stage is used because it names the exact attach
                // step that failed.
                string diagnostic = "stage=" + (surface == null ? desktopStage : surface.stage) +
                    "; parent=" + (plan == null ? "none" : plan.Parent.ToString()) +
                    "; parentPid=" + (plan == null ? "none" : plan.ProcessId.ToString()) +
                    "; layered=" + (plan != null && plan.Layered) +
                    "; screen=" + screenBounds.ToString();
                if (surface != null)
                {
                    diagnostic += "; parentDpi=" + surface.parentDpi.ToString() +
                        "; childDpi=" + surface.childDpi.ToString() +
                        "; parentBounds=" + surface.parentBounds.ToString();
                }
                Win32Exception native = exception as Win32Exception;
                if (native != null)
                    diagnostic += "; nativeError=" + native.NativeErrorCode.ToString();
                // Errors during disposal are swallowed, so the original exception remains the
                // inner exception of what is thrown.
                if (surface != null)
                {
                    try { surface.Dispose(); }
                    catch { }
                }
                InvalidOperationException wrapped = new InvalidOperationException(
                    "Не удалось создать фон комнаты; настройки Windows не менялись.", exception);
                wrapped.Data["DesktopSurface"] = diagnostic;
                throw wrapped;
            }
        }

        /// <summary>
        /// Each step sets stage before it runs, so a failure names the step that threw. The order
        /// is: confirm that the new handle shares the parent's DPI context, switch to the child
        /// style, reparent and confirm with GetParent, set the layered alpha and position while
        /// still hidden, verify the layer order through IsAttached, then show and invalidate.
        /// </summary>
        private void AttachAndShow()
        {
            DesktopSurfacePlan destination = attachment;
            stage = "CreateHiddenHandle";
            // The handle is created hidden; it is shown only after the parent
            // and Z-order have been verified.
            IntPtr hwnd = Handle;
            stage = "VerifyWindowDpiContext";
            childDpi = DesktopSurfaceNative.GetWindowDpiAwarenessContext(hwnd);
            // Zero means the context could not be read. In either failing case the attach stops
            // before the window is reparented, so Explorer's window tree is untouched.
            if (childDpi == IntPtr.Zero ||
                !DesktopSurfaceNative.AreDpiAwarenessContextsEqual(parentDpi, childDpi))
            {
                throw new InvalidOperationException("DPI-контекст окна комнаты не совпадает с родительским окном Explorer.");
            }
            stage = "MapMonitorBounds";
            parentBounds = DesktopSurfaceNative.MapPhysicalScreenBounds(
                destination.Parent, screenBounds);
            stage = "SetChildStyle";
            int style = DesktopSurfaceNative.ReadStyle(hwnd);
            // SetParent does not change the window style, so the child style
            // is set first.
            DesktopSurfaceNative.WriteStyle(hwnd, (style & ~(WsPopup | WsVisible)) |
                WsChild | WsClipSiblings);
            stage = "SetParent";
            // A zero return from SetParent alone is not treated as failure. With the last error
            // cleared first, only zero together with a nonzero error counts as failure.
            DesktopSurfaceNative.ClearLastError(0);
            IntPtr parentedResult = DesktopSurfaceNative.SetParent(hwnd, destination.Parent);
            int parentError = Marshal.GetLastWin32Error();
            if (parentedResult == IntPtr.Zero && parentError != 0)
            {
                throw new Win32Exception(parentError, "SetParent");
            }
            // Confirms the new parent from the window tree itself instead of trusting the return
            // value.
            if (DesktopSurfaceNative.GetParent(hwnd) != destination.Parent)
            {
                throw new InvalidOperationException("SetParent не прикрепил окно комнаты к проверенному слою Explorer.");
            }
            stage = "SetLayeredWindowAttributes";
            // Alpha 255 with LWA_ALPHA makes the layered window fully opaque. Non-layered plans
            // skip this call.
            if (destination.Layered &&
                !DesktopSurfaceNative.SetLayeredWindowAttributes(hwnd, 0, 255,
                    LwaAlpha))
            {
                throw NativeFailure("SetLayeredWindowAttributes");
            }
            stage = "PositionHiddenChild";
            // Positions and sizes the still-hidden child. In a layered plan it goes directly after
            // the shell view in Z-order; a zero InsertAfter is HWND_TOP within the worker.
            if (!DesktopSurfaceNative.SetWindowPos(hwnd, destination.InsertAfter,
                parentBounds.X, parentBounds.Y, parentBounds.Width,
                parentBounds.Height, SwpNoActivate | SwpFrameChanged))
            {
                throw NativeFailure("SetWindowPos");
            }
            // Set before the check because IsAttached returns false whenever attached is false.
            attached = true;
            stage = "VerifyDesktopLayers";
            if (!IsAttached)
            {
                throw new InvalidOperationException("Порядок слоёв рабочего стола изменился. Комната остановлена; фон Windows не изменён.");
            }
            stage = "ShowDesktopChild";
            // Changes only visibility; the size, position and Z-order from the earlier call are
            // kept.
            if (!DesktopSurfaceNative.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                SwpNoSize | SwpNoMove | SwpNoZOrder | SwpNoActivate | SwpShowWindow))
            {
                throw NativeFailure("Show desktop child");
            }
            // RefreshScene acts only now, because it requires attached to be true.
            RefreshScene();
            // Set so that a failure while the DPI scope restores the thread context, after this
            // method returns, is reported under this name.
            stage = "RestoreThreadDpiContext";
        }
        /// <summary>
        /// Checks the live window tree, not the snapshot. Every plan handle must still exist, the
        /// parent and worker must be visible, the surface must still be parented to the plan's
        /// parent, and that parent must be owned by the recorded process. A layered plan also needs
        /// the view and worker to stay children of the parent, with the surface between them in
        /// ComesBefore order. A non-layered plan needs the shell view's parent to come before the
        /// worker.
        /// </summary>
        internal bool IsAttached
        {
            get
            {
                if (!attached || IsDisposed || !IsHandleCreated || attachment == null)
                    return false;
                if (!DesktopSurfaceNative.IsWindow(Handle) ||
                    !DesktopSurfaceNative.IsWindow(attachment.Parent) ||
                    !DesktopSurfaceNative.IsWindow(attachment.ShellView) ||
                    !DesktopSurfaceNative.IsWindow(attachment.Worker) ||
                    !DesktopSurfaceNative.IsWindowVisible(attachment.Parent) ||
                    !DesktopSurfaceNative.IsWindowVisible(attachment.Worker) ||
                    DesktopSurfaceNative.GetParent(Handle) != attachment.Parent) return false;
                uint owner;
                NativeDesktop.GetWindowThreadProcessId(attachment.Parent, out owner);
                if (owner != attachment.ProcessId) return false;
                if (attachment.Layered)
                {
                    return DesktopSurfaceNative.GetParent(attachment.ShellView) ==
                            attachment.Parent &&
                        DesktopSurfaceNative.GetParent(attachment.Worker) == attachment.Parent &&
                        DesktopSurfaceNative.ComesBefore(attachment.ShellView, Handle) &&
                        DesktopSurfaceNative.ComesBefore(Handle, attachment.Worker);
                }
                return DesktopSurfaceNative.ComesBefore(
                    DesktopSurfaceNative.GetParent(attachment.ShellView),
                    attachment.Worker);
            }
        }


        /// <summary>
        /// Does nothing before attachment, after disposal or without a handle, so scene events
        /// outside those times leave the window alone.
        /// </summary>
        internal void RefreshScene()
        {
            if (attached && !IsDisposed && IsHandleCreated) Invalidate();
        }

        private void SourceInvalidated(object sender, EventArgs e)
        {
            RefreshScene();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // OnPaint covers the whole client area.
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // With background painting suppressed, PaintScene alone fills the client rectangle.
            // Once the canvas is disposed, nothing is drawn.
            if (!source.IsDisposed)
                source.PaintScene(e.Graphics, ClientRectangle);
        }

        protected override void WndProc(ref Message message)
        {
            // Refusing activation on a click leaves focus and the foreground window unchanged.
            if (message.Msg == WmMouseActivate)
            {
                message.Result = new IntPtr(MaNoActivate);
                return;
            }
            // HTTRANSPARENT makes the surface ignore the mouse, so hit testing passes to the
            // window beneath it.
            if (message.Msg == WmNcHitTest)
            {
                message.Result = new IntPtr(HtTransparent);
                return;
            }
            base.WndProc(ref message);
        }

        /// <summary>
        /// Unsubscribes only on the managed-disposal path. attached is cleared in both cases, so
        /// RefreshScene and IsAttached stop acting.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) source.SceneInvalidated -= SourceInvalidated;
            attached = false;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Reads the last Win32 error at the moment it is called, so it is called immediately after
        /// the failing native call.
        /// </summary>
        private static Exception NativeFailure(string operation)
        {
            return new Win32Exception(Marshal.GetLastWin32Error(),
                operation + ": не удалось создать фон комнаты; настройки Windows не менялись.");
        }

        /// <summary>
        /// A handle created again after this gets the popup CreateParams, because attached is now
        /// false.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            attached = false;
            base.OnHandleDestroyed(e);
        }
    }

    // Sets the calling thread's DPI awareness to the parent window's context
    // and restores the previous context on dispose.
    internal sealed class DesktopSurfaceDpiScope : IDisposable
    {
        /// <summary>
        /// Exposed so the caller can compare the parent's context with the child window's context
        /// after creation.
        /// </summary>
        internal readonly IntPtr Context;
        private IntPtr previous;

        /// <summary>
        /// Missing DPI functions surface as PlatformNotSupportedException. If the context cannot be
        /// read or set, the constructor throws, so the using block never disposes the scope.
        /// </summary>
        internal DesktopSurfaceDpiScope(IntPtr parent)
        {
            try
            {
                Context = DesktopSurfaceNative.GetWindowDpiAwarenessContext(parent);
                if (Context == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Не удалось определить DPI-контекст Explorer.");
                }
                previous = DesktopSurfaceNative.SetThreadDpiAwarenessContext(Context);
                if (previous == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(),
                        "SetThreadDpiAwarenessContext");
                }
            }
            catch (EntryPointNotFoundException exception)
            {
                throw new PlatformNotSupportedException(
                    "Для безопасного подключения к рабочему столу требуется Windows 10 версии 1607 или новее.", exception);
            }
        }

        /// <summary>
        /// Clears previous before restoring, so a second Dispose does nothing even if the first
        /// restore threw.
        /// </summary>
        public void Dispose()
        {
            if (previous == IntPtr.Zero) return;
            IntPtr old = previous;
            previous = IntPtr.Zero;
            if (DesktopSurfaceNative.SetThreadDpiAwarenessContext(old) == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    "RestoreThreadDpiAwarenessContext");
            }
        }
    }
}
