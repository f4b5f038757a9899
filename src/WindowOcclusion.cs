/*
 * Wraps Win32 and DWM calls for three jobs: making the process DPI aware, collecting the screen
 * rectangles covered by other processes' windows, and reporting when such windows change.
 * GetOccludingWindows walks the top-level windows on each call and returns their rectangles.
 * WindowChangeWatcher only signals that something may have moved; fresh rectangles come from
 * calling GetOccludingWindows again.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace SovietRoom {
  internal static class NativeDesktop {
    [DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(IntPtr context);

    [DllImport("shcore.dll")]
    static extern int SetProcessDpiAwareness(int awareness);

    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll")]
    static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll")]
    static extern IntPtr WindowFromPoint(Point point);

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(IntPtr hwnd, StringBuilder buffer, int maximum);

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(
      IntPtr hwnd, int attribute, out int value, int size);

    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    static extern int DwmGetWindowRectangle(
      IntPtr hwnd, int attribute, out NativeRect value, int size);

    [DllImport("user32.dll")]
    internal static extern IntPtr SetWinEventHook(
      uint minimum,
      uint maximum,
      IntPtr module,
      WinEventProc callback,
      uint processId,
      uint threadId,
      uint flags);

    [DllImport("user32.dll")]
    internal static extern bool UnhookWinEvent(IntPtr hook);

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeRect {
      /// <summary>
      /// The sequential layout of four ints matches the Win32 RECT that the native calls fill.
      /// </summary>
      internal int Left, Top, Right, Bottom;
      internal Rectangle Rectangle {
        get { return Rectangle.FromLTRB(Left, Top, Right, Bottom); }
      }
    }

    internal delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    internal delegate void WinEventProc(
      IntPtr hook,
      uint eventType,
      IntPtr hwnd,
      int objectId,
      int childId,
      uint threadId,
      uint eventTime);

    /// <summary>
    /// Tries the newest API first and falls back when a call fails or when its entry point or DLL
    /// is missing. SetProcessDPIAware is the last resort, and its result is ignored.
    /// </summary>
    internal static void EnableDpiAwareness() {
      try {
        if (SetProcessDpiAwarenessContext(new IntPtr(-4))) {
          return;
        }
      } catch (EntryPointNotFoundException) { }

      try {
        if (SetProcessDpiAwareness(2) == 0) {
          return;
        }
      } catch (DllNotFoundException) {
      } catch (EntryPointNotFoundException) {
      }
      SetProcessDPIAware();
    }

    /// <summary>
    /// The match is exact and case-sensitive. Windows of these shell, drag-image, tooltip and
    /// shadow classes are never counted as covering the desktop.
    /// </summary>
    internal static bool ShouldOccludeWindowClass(string windowClass) {
      return windowClass != "Progman"
        && windowClass != "WorkerW"
        && windowClass != "SHELLDLL_DefView"
        && windowClass != "SysDragImage"
        && windowClass != "tooltips_class32"
        && windowClass != "SysShadow";
    }

    /// <summary>
    /// Builds diagnostic text for the window under a screen point; own is true when that window
    /// belongs to this process.
    /// </summary>
    internal static string DescribePointTarget(Point point) {
      IntPtr hwnd = WindowFromPoint(point);
      StringBuilder name = new StringBuilder(256);
      GetClassName(hwnd, name, name.Capacity);
      uint process;
      GetWindowThreadProcessId(hwnd, out process);
      return "hwnd=" + hwnd.ToString() +
        "; class=" + name +
        "; own=" + (process == unchecked((uint)Process.GetCurrentProcess().Id)).ToString();
    }

    internal static System.Collections.Generic.List<Rectangle> GetOccludingWindows() {
      var result = new System.Collections.Generic.List<Rectangle>();
      uint ownProcess = unchecked((uint)Process.GetCurrentProcess().Id);
      // Returning true continues the enumeration, so each filter below only skips the current
      // window. The anonymous delegate stays reachable for the whole synchronous call.
      EnumWindows(delegate(IntPtr hwnd, IntPtr unused) {
        uint process;
        GetWindowThreadProcessId(hwnd, out process);
        if (process == ownProcess || !IsWindowVisible(hwnd) || IsIconic(hwnd)) {
          return true;
        }

        var name = new StringBuilder(256);
        GetClassName(hwnd, name, name.Capacity);
        if (!ShouldOccludeWindowClass(name.ToString())) {
          return true;
        }

        int cloaked;
        // A window with a nonzero cloaked value is skipped, even though IsWindowVisible reported
        // it as visible.
        if (DwmGetWindowAttribute(hwnd, 14, out cloaked, sizeof(int)) == 0 && cloaked != 0) {
          return true;
        }

        NativeRect logical, visible;
        bool hasLogical = GetWindowRect(hwnd, out logical);
        bool hasVisible = DwmGetWindowRectangle(hwnd, 9, out visible,
          Marshal.SizeOf(typeof(NativeRect))) == 0;
        if (!hasLogical && !hasVisible) {
          return true;
        }

        // When both rectangles are known, their union is used so the larger frame is covered. For
        // example, a logical 0,0 to 100,100 and a visible 7,0 to 93,93 give 0,0 to 100,100.
        Rectangle occupied = hasLogical ? logical.Rectangle : visible.Rectangle;
        if (hasLogical && hasVisible) {
          occupied = Rectangle.Union(occupied, visible.Rectangle);
        }
        // Empty or inverted rectangles are dropped.
        if (occupied.Width > 0 && occupied.Height > 0) {
          result.Add(occupied);
        }
        return true;
      }, IntPtr.Zero);
      return result;
    }
  }

  /// <summary>
  /// Calls changed when another process's window comes to the foreground or one of its windows
  /// changes, on the thread that created the watcher.
  /// </summary>
  internal sealed class WindowChangeWatcher : IDisposable {
    /// <summary>
    /// The delegate is kept in a field so it is not collected while the native hooks still point to
    /// it.
    /// </summary>
    readonly NativeDesktop.WinEventProc callback;
    readonly Action changed;
    readonly uint ownProcess;
    IntPtr foregroundHook;
    IntPtr windowHook;
    bool disposed;

    internal WindowChangeWatcher(Action changed) {
      this.changed = changed;
      ownProcess = unchecked((uint)Process.GetCurrentProcess().Id);
      callback = OnWindowEvent;
      // Out-of-context hooks need no injected DLL; events arrive on the thread that set the hook,
      // which must pump messages. WINEVENT_OUTOFCONTEXT is 0, so only WINEVENT_SKIPOWNPROCESS
      // shows in the value.
      const uint outOfContextSkipOwnProcess = 0x0002;
      // A failed hook leaves a zero handle, which Dispose skips.
      foregroundHook = NativeDesktop.SetWinEventHook(
        3, 3, IntPtr.Zero, callback, 0, 0, outOfContextSkipOwnProcess);
      windowHook = NativeDesktop.SetWinEventHook(
        0x00008000, 0x0000800B, IntPtr.Zero, callback, 0, 0, outOfContextSkipOwnProcess);
    }

    void OnWindowEvent(IntPtr hook, uint eventType, IntPtr hwnd,
        int objectId, int childId, uint threadId, uint eventTime) {
      // The && binds tighter than ||, so the objectId filter applies only to events other than 3.
      // For those, it keeps events about the window itself and drops events about its child
      // objects.
      if (disposed || hwnd == IntPtr.Zero || eventType != 3u && objectId != 0) {
        return;
      }
      uint process;
      // The process is checked again here, so changed fires only for windows of other processes.
      NativeDesktop.GetWindowThreadProcessId(hwnd, out process);
      if (process != ownProcess) {
        changed();
      }
    }

    /// <summary>
    /// The watcher is marked disposed first, so events still queued are ignored; then whichever
    /// hooks were set are removed.
    /// </summary>
    public void Dispose() {
      if (disposed) {
        return;
      }
      disposed = true;
      if (foregroundHook != IntPtr.Zero) {
        NativeDesktop.UnhookWinEvent(foregroundHook);
      }
      if (windowHook != IntPtr.Zero) {
        NativeDesktop.UnhookWinEvent(windowHook);
      }
      foregroundHook = windowHook = IntPtr.Zero;
      // Keeps the delegate alive until both hooks have been removed.
      GC.KeepAlive(callback);
    }
  }
}
