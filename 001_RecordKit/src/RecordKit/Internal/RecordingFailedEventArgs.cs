namespace RecordKit.Internal;

/// <summary>Raised when a recording pipeline fails with an exception.</summary>
public sealed class RecordingFailedEventArgs : EventArgs
{
    public RecordingFailedEventArgs(Exception exception, string message)
    {
        Exception = exception;
        Message = message;
    }

    public Exception Exception { get; }

    public string Message { get; }
}
