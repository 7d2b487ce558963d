namespace RecordKit.Internal;

/// <summary>
/// Either a retimed event (an item at a time) or a discontinuation marker at a time.
/// </summary>
internal readonly struct EventOrDiscontinuation<TItem>
{
    /// <summary>Whether this is a discontinuation marker rather than an event.</summary>
    public bool IsDiscontinuation { get; }

    /// <summary>The event's item; default for a discontinuation.</summary>
    public TItem Item { get; }

    /// <summary>The (retimed) time of the event or discontinuation.</summary>
    public TimeSpan Time { get; }

    private EventOrDiscontinuation(bool isDiscontinuation, TItem item, TimeSpan time)
    {
        IsDiscontinuation = isDiscontinuation;
        Item = item;
        Time = time;
    }

    /// <summary>
    /// Use these factories rather than the private constructor so the flag and item always agree.
    /// </summary>
    public static EventOrDiscontinuation<TItem> Event(TItem item, TimeSpan time) => new(false, item, time);

    /// <summary>
    /// Item is left at default, so for reference types it is null; check IsDiscontinuation before
    /// reading Item.
    /// </summary>
    public static EventOrDiscontinuation<TItem> Discontinuation(TimeSpan time) => new(true, default!, time);
}
