namespace RecordKit.Recorders;

/// <summary>
/// What a screen recording captures: a whole display or a single window.
/// </summary>
public abstract record CaptureSource
{
    /// <summary>The display with this RKDisplay id.</summary>
    public sealed record Display(ulong DisplayId) : CaptureSource;

    /// <summary>One top-level window.</summary>
    public sealed record Window(WindowInfo Info) : CaptureSource;
}
