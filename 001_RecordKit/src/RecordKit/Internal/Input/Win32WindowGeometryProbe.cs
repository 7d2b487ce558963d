using System.Runtime.InteropServices;
using RecordKit.Internal.Interop;

namespace RecordKit.Internal.Input;

internal sealed class Win32WindowGeometryProbe : IWindowGeometryProbe
{
    private const uint DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    public bool IsMinimized(nint hwnd) => IsIconic(hwnd);

    public bool IsMaximized(nint hwnd) => IsZoomed(hwnd);

    public int GetWindowRect(nint hwnd, out RECT rect)
        => GetWindowRectNative(hwnd, out rect) ? 0 : Marshal.GetHRForLastWin32Error();

    public int GetExtendedFrameBounds(nint hwnd, out RECT bounds)
        => DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out bounds, Marshal.SizeOf<RECT>());

    public bool TryGetMonitorWorkArea(nint hwnd, out RECT workArea)
    {
        workArea = default;
        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        if (monitor == 0) return false;

        var info = new MONITORINFO { cbSize = (uint)Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfoW(monitor, ref info)) return false;
        workArea = info.rcWork;
        return true;
    }

    private struct MONITORINFO
    {
        public uint cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsZoomed(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowRect", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRectNative(nint hWnd, out RECT lpRect);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, uint dwAttribute, out RECT pvAttribute, int cbAttribute);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfoW(nint hMonitor, ref MONITORINFO lpmi);
}
