namespace RecordKit.Internal;

/// <summary>
/// This is a mutable struct: each copy holds its own bounds, and Update refreshes only the copy it
/// is called on.
/// </summary>
internal struct RecordingInterval
{
    private readonly VolatileRecordingTimeline _timeline;

    internal RecordingInterval(VolatileRecordingTimeline timeline, int index,
        VolatileRecordingTimeline.Interval initialState)
    {
        _timeline = timeline;
        Index = index;
        RecordFrom = initialState.From;
        RecordUntil = initialState.Until;
    }

    /// <summary>
    /// Position of this interval within its timeline (0-based).
    /// </summary>
    public int Index { get; }

    public TimeSpan RecordFrom { get; private set; }
    public TimeSpan RecordUntil { get; private set; }

    /// <summary>
    /// This is meaningless while either bound is TimeSpan.MaxValue.
    /// </summary>
    public TimeSpan Duration => RecordUntil - RecordFrom;

    /// <summary>
    /// An interval still being recorded has RecordUntil == TimeSpan.MaxValue.
    /// </summary>
    public bool IsFinished => RecordUntil < TimeSpan.MaxValue;

    /// <summary>
    /// The interval is half-open: a moment equal to RecordUntil lies outside it.
    /// </summary>
    public bool Contains(TimeSpan moment) => RecordFrom <= moment && moment < RecordUntil;

    /// <summary>
    /// Refreshes <see cref="RecordFrom"/>/<see cref="RecordUntil"/> from the parent
    /// timeline, whose intervals can change while recording.
    /// </summary>
    public void Update()
    {
        var fresh = _timeline.IntervalAt(Index);
        RecordFrom = fresh.From;
        RecordUntil = fresh.Until;
    }

    public override string ToString()
    {
        // An open bound is TimeSpan.MaxValue; render it as "∞" instead of computing
        // a meaningless duration from it.
        var fromStr  = RecordFrom  == TimeSpan.MaxValue ? "∞" : RecordFrom.TotalSeconds.ToString("F3");
        var untilStr = RecordUntil == TimeSpan.MaxValue ? "∞" : RecordUntil.TotalSeconds.ToString("F3");
        var durStr   = (RecordUntil == TimeSpan.MaxValue || RecordFrom == TimeSpan.MaxValue)
            ? "∞"
            : Duration.TotalSeconds.ToString("F3");
        return $"RecordingInterval({Index})[{fromStr}→{untilStr}, dur:{durStr}s]";
    }
}
