/*
 * Declares the user32 and shcore functions the program calls through P/Invoke. They cover finding
 * the monitor a window is on and reading its effective DPI and work area, registering and removing
 * a window as a clipboard listener, and reading the foreground window and its neighbours.
 * SendByMathML removes the listener before it writes to the clipboard and adds it back afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace SikiRaku
{
    /// <summary>
    /// Monitor information filled in by GetMonitorInfo; rcWork is the work area without the taskbar.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        /// <summary>
        /// Win32 requires this to hold the size of the struct, from Marshal.SizeOf, before
        /// GetMonitorInfo is called, or the call fails.
        /// </summary>
        public int cbSize;
        public MainWindow.RECT rcMonitor;
        public MainWindow.RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// The user32 and shcore functions that the main window calls.
    /// </summary>
    internal static class NativeMethods
    {
        public enum MonitorOptions : uint
        {
            /// <summary>
            /// If the window lies on no monitor, MonitorFromWindow returns the closest monitor
            /// instead of a null handle.
            /// </summary>
            MONITOR_DEFAULTTONEAREST = 2
        }

        public enum MonitorDpiType
        {
            /// <summary>
            /// Effective DPI includes the user's scaling setting, where 96 means 100 percent.
            /// </summary>
            MDT_EFFECTIVE_DPI = 0
        }

        public enum WM
        {
            /// <summary>
            /// Windows posts this message to every window registered through
            /// AddClipboardFormatListener each time the clipboard contents change.
            /// </summary>
            CLIPBOARDUPDATE = 0x031D
        }

        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromWindow(IntPtr hwnd, MonitorOptions dwFlags);

        /// <summary>
        /// Returns an HRESULT, where 0 means success; dpiX and dpiY are only valid in that case.
        /// </summary>
        [DllImport("shcore.dll")]
        public static extern int GetDpiForMonitor(IntPtr hmonitor, MonitorDpiType dpiType, out uint dpiX, out uint dpiY);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why registration failed.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AddClipboardFormatListener(IntPtr hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindowVisible(IntPtr hWnd);
    }
}
