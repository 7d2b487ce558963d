namespace RecordKit.Recorders.Screen;

/// <summary>
/// The window cannot be recorded: it is gone, minimized, hidden or excluded from capture.
/// </summary>
public sealed class WindowNotCapturableException : Exception
{
    public WindowNotCapturableException(string message) : base(message) { }
}
