/*
 * Reads display geometry through user32. AllScreens enumerates each monitor and returns its full
 * bounds in device pixels. GetWorkingArea finds the monitor nearest a window and converts its
 * working area to WPF units using that window's DPI. XRatio and YRatio give the scale from WPF
 * units to device pixels, read from a temporary window source. Both GetWorkingArea and AllScreens
 * go through GetInfo and ToRect, which differ only in the ratios they pass.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Allevik.Client.Windows
{
    /// <summary>
    /// The displays, read through user32.
    /// </summary>
    public static class Screen
    {
        /// <summary>
        /// Field order must match the Win32 RECT for sequential marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// The Size field must be set before GetMonitorInfo is called; GetInfo does this.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MONITORINFO { public int Size; public RECT Monitor, Work; public int Flags; }

        /// <summary>
        /// Returning true from the callback continues the enumeration.
        /// </summary>
        delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr rect, IntPtr data);

        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

        [DllImport("user32.dll")]
        static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

        [DllImport("user32.dll")]
        static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);

        /// <summary>
        /// Device pixels per WPF unit, e.g. 1.5 at 150% scaling.
        /// </summary>
        public static double XRatio => TransformToDevice.M11;

        /// <summary>
        /// The vertical counterpart of XRatio, from the same transform.
        /// </summary>
        public static double YRatio => TransformToDevice.M22;

        /// <summary>
        /// The bounds of each display in device pixels.
        /// </summary>
        public static IReadOnlyList<Rect> AllScreens
        {
            get
            {
                var screens = new List<Rect>();
                // The callback's own rect argument is not used; each monitor's full bounds come
                // from GetInfo with ratio 1, so the values stay in device pixels.
                EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, hdc, rect, data) => { screens.Add(ToRect(GetInfo(monitor).Monitor, 1, 1)); return true; }, IntPtr.Zero);
                return screens;
            }
        }

        /// <summary>
        /// The working area of the display nearest the window, in WPF units.
        /// </summary>
        public static Rect GetWorkingArea(Window window)
        {
            var dpi = VisualTreeHelper.GetDpi(window);
            // Flag 2 is MONITOR_DEFAULTTONEAREST. For example, a work area of 2880 by 1560 pixels
            // at 150% scaling gives 1920 by 1040 units.
            return ToRect(GetInfo(MonitorFromWindow(new WindowInteropHelper(window).Handle, 2)).Work, dpi.DpiScaleX, dpi.DpiScaleY);
        }

        static Matrix TransformToDevice
        {
            get
            {
                // A parameterless HwndSource is created and disposed on each read, so each read of
                // XRatio or YRatio builds one.
                using (var source = new HwndSource(new HwndSourceParameters()))
                    return source.CompositionTarget.TransformToDevice;
            }
        }

        static MONITORINFO GetInfo(IntPtr monitor)
        {
            var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
            GetMonitorInfo(monitor, ref info);
            return info;
        }

        /// <summary>
        /// Right and Bottom are converted into width and height: a RECT of (0, 0, 1920, 1080) at
        /// ratio 1.5 gives a Rect of 1280 by 720 at the origin.
        /// </summary>
        static Rect ToRect(RECT r, double xRatio, double yRatio) => new Rect(r.Left / xRatio, r.Top / yRatio, (r.Right - r.Left) / xRatio, (r.Bottom - r.Top) / yRatio);
    }
}
