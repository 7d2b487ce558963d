namespace RecordKit.Recorders.Camera;

/// <summary>Details of a capture stall reported by a recorder.</summary>
public sealed class StallEventArgs : EventArgs
{
    public required StallReason Reason { get; init; }
    /// <summary>
    /// Optional details stay null when the reporter does not set them.
    /// </summary>
    public int? HResult { get; init; }
    public string? Message { get; init; }
    public int? FramesIn { get; init; }
    public int? SamplesOut { get; init; }
    /// <summary>Length of the gap, in milliseconds.</summary>
    public long? GapMs { get; init; }
    /// <summary>
    /// Defaults to Camera when the reporter leaves it unset.
    /// </summary>
    public StallSource Source { get; init; } = StallSource.Camera;
}
