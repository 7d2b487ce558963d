namespace RecordKit.Internal;

/// <summary>Raised when a recording pipeline ends on its own (source gone, size change, processing failure).</summary>
public sealed class RecordingEndedEventArgs : EventArgs
{
    public RecordingEndedEventArgs(RecordingEndReason reason, string? detail)
    {
        Reason = reason;
        Detail = detail;
    }

    public RecordingEndReason Reason { get; }

    public string? Detail { get; }
}
