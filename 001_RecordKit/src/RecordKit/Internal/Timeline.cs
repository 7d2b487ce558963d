/*
 * Tracks the pause and resume history of a recording as a list of intervals, using
 * TimeSpan.MaxValue on From or Until to mean not yet set. VolatileRecordingTimeline holds the live
 * list under a lock and expects Resume, Pause, Resume, and so on, then Stop.
 * StableRecordingTimeline copies it through Snapshot in Update and answers duration and position
 * queries from that copy without locking. Readers call Update again to see later changes.
 */
using System.Runtime.CompilerServices;

namespace RecordKit.Internal;

/// <summary>
/// Because this is a struct, Update replaces the list only in the copy it is called on, and other
/// copies keep the intervals they last saw.
/// </summary>
internal struct StableRecordingTimeline
{
    private readonly VolatileRecordingTimeline _timeline;
    private List<RecordingInterval>?           _intervals;

    public bool IsStopped { get; private set; }

    public TimeSpan Duration
    {
        get
        {
            // While recording is still active the total is unknown, so TimeSpan.MaxValue is
            // returned as an open-ended marker.
            if (!IsStopped)
                return TimeSpan.MaxValue;

            TimeSpan total = TimeSpan.Zero;

            foreach (RecordingInterval interval in _intervals!)
            {
                // Adding TimeSpan.MaxValue to a positive total would throw OverflowException, so
                // intervals reporting it are skipped.
                if (interval.Duration < TimeSpan.MaxValue)
                    total += interval.Duration;
            }

            return total;
        }
    }

    /// <summary>
    /// VolatileRecordingTimeline starts with one interval and only appends, so after Update the
    /// list is non-empty and both index 0 and ^1 are valid.
    /// </summary>
    public RecordingInterval FirstInterval => _intervals![0];
    public RecordingInterval LastInterval  => _intervals![^1];

    public RecordingInterval IntervalAt(Int32 index) => _intervals![index];

    public StableRecordingTimeline(VolatileRecordingTimeline timeline)
    {
        _timeline = timeline;
        _intervals = null;
        IsStopped = false;

        Update();
    }


    /// <summary>
    /// Maps moment to recorded time by subtracting the time before and between intervals, as
    /// computed by OffsetFor, and returns null when no interval contains moment.
    /// </summary>
    public (RecordingInterval interval, TimeSpan offset)? Convert(TimeSpan moment)
    {
        foreach (RecordingInterval interval in _intervals!)
        {
            if (interval.Contains(moment))
                return (interval, moment - OffsetFor(moment));
        }

        return null;
    }

    public TimeSpan OffsetFor(TimeSpan moment)
    {
        // The loop stops at the first interval starting after moment, which relies on the
        // intervals being in chronological order.
        List<RecordingInterval> intersections = new List<RecordingInterval>();

        foreach (RecordingInterval interval in _intervals!)
        {
            if (interval.RecordFrom <= moment)
                intersections.Add(interval);
            else
                break;
        }


        // The offset is the time before the first interval plus each gap between consecutive
        // started intervals. For example, intervals [2,5] and [8,10] with moment 9 give 2 + (8 -
        // 5) = 5, so Convert yields 4: 3 s of the first interval plus 1 s of the second.
        TimeSpan offset = _intervals!.Count > 0
                              ? _intervals[0].RecordFrom
                              : TimeSpan.Zero;

        for (Int32 i = 1; i < intersections.Count; i++)
            offset += intersections[i].RecordFrom - intersections[i - 1].RecordUntil;

        return offset;
    }

    /// <summary>
    /// Returns the first interval that has not ended by moment, and falls back to the last one when
    /// moment is past every end.
    /// </summary>
    public RecordingInterval RelevantInterval(TimeSpan moment)
    {
        foreach (RecordingInterval interval in _intervals!)
            if (moment < interval.RecordUntil)
                return interval;

        return LastInterval;
    }


    public void Update()
    {
        // The snapshot is copied under the lock, so this list does not change when the live
        // timeline is paused or resumed afterwards.
        VolatileRecordingTimeline.State state = _timeline.Snapshot();

        _intervals = new List<RecordingInterval>(state.Timeline.Count);

        for (Int32 i = 0; i < state.Timeline.Count; i++)
        {
            VolatileRecordingTimeline.Interval raw = state.Timeline[i];
            _intervals.Add(new RecordingInterval(_timeline, i, raw));
        }

        IsStopped = state.IsStopped;
    }

    public override String ToString()
    {
        var parts = _intervals!.Select(i =>
            {
                // An unset boundary is printed as ∞ rather than as a huge number of seconds.
                var from = i.RecordFrom == TimeSpan.MaxValue
                               ? "∞"
                               : i.RecordFrom.TotalSeconds.ToString("F3");
                var until = i.RecordUntil == TimeSpan.MaxValue
                                ? "∞"
                                : i.RecordUntil.TotalSeconds.ToString("F3");
                return $"[{from}→{until}]";
            }
        );

        var status = IsStopped
                         ? "stopped"
                         : "active";

        var dur = Duration == TimeSpan.MaxValue
                      ? "∞"
                      : Duration.TotalSeconds.ToString("F3");

        return $"StableRecordingTimeline({status}, dur:{dur}s, intervals: {String.Join(' ', parts)})";
    }
}


internal sealed class VolatileRecordingTimeline
{
    internal struct Interval
    {
        public TimeSpan From;
        public TimeSpan Until;
    }

    internal struct State
    {
        public List<Interval> Timeline;
        public Boolean        IsStopped;
    }


    private readonly object _lock = new();
    /// <summary>
    /// Starts with one unresolved interval, with both bounds at TimeSpan.MaxValue, waiting for the
    /// first Resume.
    /// </summary>
    private State           _state = new()
    {
        Timeline =
        [
            new Interval { From = TimeSpan.MaxValue, Until = TimeSpan.MaxValue }
        ],
        IsStopped = false
    };


    internal State Snapshot()
    {
        lock (_lock)
        {
            // Interval is a struct, so copying the list copies every element, and callers cannot
            // alter the live state through the snapshot.
            return new State
            {
                Timeline  = new List<Interval>(_state.Timeline),
                IsStopped = _state.IsStopped
            };
        }
    }

    internal Interval IntervalAt(Int32 index)
    {
        lock (_lock)
        {
            if (index < 0 || index >= _state.Timeline.Count)
                throw new InvalidOperationException($"VolatileRecordingTimeline index out of bounds: {index}");

            return _state.Timeline[index];
        }
    }

    internal void Resume(TimeSpan moment)
    {
        lock (_lock)
        {
            if (_state.Timeline.Count == 0)
                throw new InvalidOperationException("VolatileRecordingTimeline is in an invalid state: Empty timeline");

            if (_state.IsStopped)
                throw new InvalidOperationException("VolatileRecordingTimeline is already stopped.");

            Int32 last = _state.Timeline.Count - 1;
            Interval window = _state.Timeline[last];

            // The resume start marker must exist and be unresolved.
            if (window.From != TimeSpan.MaxValue)
                throw new InvalidOperationException("Resume called on already-resumed interval.");

            if (window.Until != TimeSpan.MaxValue)
                throw new InvalidOperationException("Resume called on already-closed interval.");

            // Only the start is filled in, and the interval stays open until Pause or Stop sets
            // Until.
            window.From         = moment;
            _state.Timeline[last] = window;
        }
    }

    internal void Pause(TimeSpan moment)
    {
        lock (_lock)
        {
            if (_state.Timeline.Count == 0)
                throw new InvalidOperationException("VolatileRecordingTimeline is in an invalid state: Empty timeline");

            if (_state.IsStopped)
                throw new InvalidOperationException("VolatileRecordingTimeline is already stopped.");

            // Calling Pause before Resume throws below, because an unresolved From is
            // TimeSpan.MaxValue and no moment exceeds it.
            Int32 last = _state.Timeline.Count - 1;
            Interval window = _state.Timeline[last];

            // Must have a start, but not an end.
            if (moment <= window.From)
                throw new InvalidOperationException($"Pause moment {moment} must be greater than From {window.From}.");

            if (window.Until != TimeSpan.MaxValue)
                throw new InvalidOperationException("Pause called on already-closed interval.");

            window.Until          = moment;
            _state.Timeline[last] = window;

            // Open a new interval for the next fragment.
            _state.Timeline.Add(
                new Interval
                {
                    From  = TimeSpan.MaxValue,
                    Until = TimeSpan.MaxValue
                }
            );
        }
    }

    internal void Stop(TimeSpan moment)
    {
        lock (_lock)
        {
            if (_state.IsStopped)
                throw new InvalidOperationException("VolatileRecordingTimeline is already stopped.");

            if (_state.Timeline.Count == 0)
                throw new InvalidOperationException("VolatileRecordingTimeline is in an invalid state: Empty timeline");

            Int32 last = _state.Timeline.Count - 1;
            Interval window = _state.Timeline[last];

            // Close the final interval only if it was actually started.
            if (window.From != TimeSpan.MaxValue)
            {
                // A Stop at the same instant as the Resume throws, because the interval would have
                // zero length.
                if (moment <= window.From)
                    throw new InvalidOperationException(
                        $"Stop moment {moment} must be greater than From {window.From}."
                    );

                if (window.Until != TimeSpan.MaxValue)
                    throw new InvalidOperationException("Stop called on already-closed interval.");

                window.Until = moment;
                _state.Timeline[last] = window;
            }

            // A Stop that comes without a preceding Resume leaves the last interval with both
            // bounds at TimeSpan.MaxValue and only marks the timeline stopped.
            _state.IsStopped = true;
        }
    }

}
