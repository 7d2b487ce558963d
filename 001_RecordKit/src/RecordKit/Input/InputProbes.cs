/*
 * Declares probes that abstract input reading: a mapper that turns raw points into mapped points,
 * keyboard state and focus queries, and window geometry checks.
 */
using RecordKit.Internal.Interop;

namespace RecordKit.Internal.Input;

internal interface IInputCoordinateMapper
{
    MappedPoint Map(int x, int y);

    bool DropsOutsideObservations { get; }

    string Describe();
}

internal interface IKeyboardProbe
{
    bool IsKeyDown(int vk);

    bool IsCapsLockOn();

    KeyboardFocus ReadFocus();

    nint ForegroundWindow { get; }
}

internal interface IWindowGeometryProbe
{
    bool IsMinimized(nint hwnd);

    bool IsMaximized(nint hwnd);

    /// <summary>
    /// These two return an int status rather than a bool and fill the rectangle through out.
    /// </summary>
    int GetWindowRect(nint hwnd, out RECT rect);

    int GetExtendedFrameBounds(nint hwnd, out RECT bounds);

    bool TryGetMonitorWorkArea(nint hwnd, out RECT workArea);
}
