/*
 * Declares the shell's IDesktopWallpaper COM interface so that it can be called through
 * runtime-callable interop. The runtime turns a failing HRESULT from most methods into an
 * exception, while GetMonitorRECT returns its HRESULT instead.
 */
using System;
using System.Runtime.InteropServices;

namespace SovietRoom
{
    /// <summary>
    /// The shell's desktop wallpaper interface. COM calls by slot, so every method keeps its place
    /// in the vtable, the slideshow ones that nothing here calls included.
    /// </summary>
    [ComImport]
    [Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDesktopWallpaper
    {
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);

        void GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId, [MarshalAs(UnmanagedType.LPWStr)] out string wallpaper);

        void GetMonitorDevicePathAt(uint monitorIndex, [MarshalAs(UnmanagedType.LPWStr)] out string monitorId);

        void GetMonitorDevicePathCount(out uint count);

        /// <summary>
        /// PreserveSig hands back the raw HRESULT instead of throwing. The caller must check it and
        /// read displayRect only when it reports success.
        /// </summary>
        [PreserveSig]
        int GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorId, out NativeDesktop.NativeRect displayRect);

        void SetBackgroundColor(uint color);

        void GetBackgroundColor(out uint color);

        void SetPosition(int position);

        void GetPosition(out int position);

        void SetSlideshow(IntPtr items);

        void GetSlideshow(out IntPtr items);

        void SetSlideshowOptions(int options, uint slideshowTick);

        void GetSlideshowOptions(out int options, out uint slideshowTick);

        void AdvanceSlideshow([MarshalAs(UnmanagedType.LPWStr)] string monitorId, int direction);

        void GetStatus(out uint state);

        /// <summary>
        /// MarshalAs Bool passes the flag as a 4-byte Win32 BOOL, which is the width the native
        /// slot expects.
        /// </summary>
        void Enable([MarshalAs(UnmanagedType.Bool)] bool enable);
    }
}
