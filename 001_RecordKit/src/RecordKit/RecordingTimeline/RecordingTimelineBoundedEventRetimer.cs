using Microsoft.Extensions.Logging;

namespace RecordKit.Internal;

/// <summary>
/// Retimes events over a <see cref="StableRecordingTimeline"/>. Events outside the timeline's
/// intervals are dropped. A discontinuation is emitted when the active interval changes.
/// </summary>
internal sealed class RecordingTimelineBoundedEventRetimer<TItem>
{
    private StableRecordingTimeline _timeline;
    private int? _lastIntervalIndex;
    private readonly ILogger? _logger;

    public RecordingTimelineBoundedEventRetimer(StableRecordingTimeline timeline, ILogger? logger = null)
    {
        _timeline = timeline;
        _lastIntervalIndex = null;
        _logger = logger;
    }

    /// <summary>
    /// Retimes <paramref name="item"/> at <paramref name="moment"/>. Emits a discontinuation
    /// when the active interval changes, followed by the item itself. May emit zero items if
    /// the moment cannot be converted to timeline time.
    /// </summary>
    public IReadOnlyList<EventOrDiscontinuation<TItem>> Retime(TItem item, TimeSpan moment)
    {
        // Refresh before converting so the moment is checked against current intervals.
        _timeline.Update();

        (RecordingInterval interval, TimeSpan time)? adjustedAndInterval = _timeline.Convert(moment);
        // A dropped event leaves _lastIntervalIndex unchanged, so it cannot trigger a
        // discontinuation.
        if (adjustedAndInterval is null) // no longer active
        {
            return Array.Empty<EventOrDiscontinuation<TItem>>();
        }
        (RecordingInterval interval, TimeSpan time) = adjustedAndInterval.Value;

        var events = new List<EventOrDiscontinuation<TItem>>(2);

        // The first event ever gets no marker, since there is no previous interval to differ from.
        if (_lastIntervalIndex is int lastIndex && lastIndex != interval.Index) // mark discontinuation
        {
            (RecordingInterval, TimeSpan)? recordFrom = _timeline.Convert(interval.RecordFrom);
            if (recordFrom is (RecordingInterval, TimeSpan) convertedRecordFrom)
            {
                events.Add(EventOrDiscontinuation<TItem>.Discontinuation(convertedRecordFrom.Item2));
            }
            else
            {
                _logger?.LogWarning(
                    "RecordingTimelineBoundedEventRetimer: could not convert recordFrom to timeline time (timeline={Timeline}, interval={Interval}, moment={Moment}, adjusted={Adjusted}); emitting discontinuation at the event's adjusted time instead",
                    _timeline, interval, moment, time);
                // Fallback keeps the marker in the output even though it shares the event's time.
                events.Add(EventOrDiscontinuation<TItem>.Discontinuation(time));
            }
        }
        _lastIntervalIndex = interval.Index;

        events.Add(EventOrDiscontinuation<TItem>.Event(item, time));
        return events;
    }
}
