using System.Runtime.InteropServices;
using Windows.Graphics.Capture;

namespace RecordKit.Recorders.Screen;

/// <summary>
/// Checks, before a window session starts, that Windows.Graphics.Capture can record the window.
/// </summary>
internal static class WindowCaptureValidator
{
    private const int DWMWA_CLOAKED = 14;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    public static void Validate(WindowInfo window)
    {
        var hwnd = window.Handle;
        if (!IsWindow(hwnd))
            throw new WindowNotCapturableException("The window was closed.");
        if (IsIconic(hwnd))
            throw new WindowNotCapturableException("The window is minimized.");
        if (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
            throw new WindowNotCapturableException("The window is hidden.");
        if (GetWindowDisplayAffinity(hwnd, out uint affinity) && affinity == WDA_EXCLUDEFROMCAPTURE)
            throw new WindowNotCapturableException("The window is excluded from screen capture.");
        if (!GraphicsCaptureSession.IsSupported())
            throw new WindowNotCapturableException("Window capture is not supported on this system.");
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowDisplayAffinity(nint hWnd, out uint pdwAffinity);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);
}
