namespace RecordKit.Internal;

/// <summary>
/// Converts a stream of audio buffers into a stream of audio buffers limited to the
/// timeline's recording intervals. Follows the active interval as it changes: each interval
/// gets a fresh per-interval stream, re-fed with the most recently appended buffer, and output
/// presentation times have the timeline's offset for that time subtracted.
/// </summary>
/// <remarks>
/// Thread safety: <see cref="Append"/> and <see cref="Finish"/> are serialized internally.
/// </remarks>
internal sealed class RecordingTimelineBoundedAudioStream
{
    private readonly int _capacity;
    private readonly Action<AudioItemPosition, AudioBuffer> _handler;

    private StableRecordingTimeline _timeline;
    private readonly object _lock = new();

    private IntervalWrapper _intervalStream;

    /// <summary>Full audio of the most recent <see cref="Append"/> call, for cross-interval re-feed.</summary>
    private AudioBuffer? _lastAppended;
    private bool _didEmitFirst;

    /// <summary>
    /// Initialize a new <see cref="RecordingTimelineBoundedAudioStream"/>.
    /// </summary>
    public RecordingTimelineBoundedAudioStream(StableRecordingTimeline timeline, int capacity, Action<AudioItemPosition, AudioBuffer> handler)
    {
        if (capacity < 1) throw new ArgumentException("Capacity must be at least 1.", nameof(capacity));
        ArgumentNullException.ThrowIfNull(handler);
        _capacity = capacity;
        _handler = handler;
        _timeline = timeline;
        _intervalStream = new IntervalWrapper(_timeline.FirstInterval, _capacity);
    }

    /// <summary>Append a buffer at its own <see cref="AudioBuffer.PresentationTime"/>.</summary>
    public void Append(AudioBuffer buffer)
    {
        lock (_lock)
        {
            try
            {
                _timeline.Update();
                // Switch intervals before appending so the buffer goes to the stream of the
                // interval it falls in.
                MoveTo(_timeline.RelevantInterval(buffer.PresentationTime), buffer.Format);
                Emit(_intervalStream.Append(buffer));
            }
            finally
            {
                // Set in finally, so the buffer is still used to re-feed the next interval even if
                // this append threw.
                _lastAppended = buffer;
            }
        }
    }

    /// <summary>Finish this stream (call only if timeline is stopped).</summary>
    public void Finish()
    {
        lock (_lock)
        {
            _timeline.Update();
            if (!_timeline.IsStopped) throw new InvalidOperationException("Timeline must be stopped before Finish().");
            // Move to last interval, without a format if nothing has been appended yet.
            MoveTo(_timeline.LastInterval, _lastAppended?.Format);
            // When the last interval is not finished, its stream is not finished here, so any
            // audio it still holds is not emitted.
            if (_timeline.LastInterval.IsFinished)
            {
                Emit(_intervalStream.Finish());
            }
            _lastAppended = null;
        }
    }

    private void MoveTo(RecordingInterval interval, AudioFormat? format)
    {
        // Check for skipped over intervals
        while (_intervalStream.Inner.IntervalIndex + 1 < interval.Index)
        {
            SwitchTo(_timeline.IntervalAt(_intervalStream.Inner.IntervalIndex + 1), format);
        }
        if (_intervalStream.Inner.IntervalIndex != interval.Index)
        {
            SwitchTo(interval, format);
        }
    }

    private void SwitchTo(RecordingInterval interval, AudioFormat? format)
    {
        // Must come before _intervalStream is replaced: Emit filters by the current stream's
        // RecordFrom, so the old stream's output must go out while it is still current.
        Emit(_intervalStream.Finish(format));
        _intervalStream = new IntervalWrapper(interval, _capacity);
        // The new interval's stream is seeded with the last buffer so it has audio from before its
        // recordFrom.
        if (_lastAppended is AudioBuffer lastBuffer) Emit(_intervalStream.Append(lastBuffer));
    }

    private void Emit(List<AudioBuffer> buffers)
    {
        TimeSpan recordFrom = _intervalStream.Inner.RecordFrom;
        foreach (AudioBuffer buffer in buffers)
        {
            // Buffers that begin before the current interval's recordFrom are dropped here.
            if (buffer.PresentationTime < recordFrom) continue;
            TimeSpan offset = _timeline.OffsetFor(buffer.PresentationTime);
            // Only the very first buffer across all intervals is First; the flag never resets on a
            // switch.
            AudioItemPosition position = _didEmitFirst ? AudioItemPosition.Subsequent : AudioItemPosition.First;
            _handler(position, buffer.WithPresentationTime(buffer.PresentationTime - offset));
            _didEmitFirst = true;
        }
    }

    private sealed class IntervalWrapper
    {
        private readonly List<AudioBuffer> _emitted = new();

        public IntervalWrapper(RecordingInterval interval, int capacity)
        {
            // The inner handler only collects; retiming and filtering happen in the outer Emit.
            Inner = new RecordingIntervalBoundedAudioStream(interval, capacity, (_, buffer) => _emitted.Add(buffer));
        }

        public RecordingIntervalBoundedAudioStream Inner { get; }

        public List<AudioBuffer> Append(AudioBuffer buffer)
        {
            Inner.Append(buffer);
            return TakeEmitted();
        }

        public List<AudioBuffer> Finish(AudioFormat? formatIfEmpty = null)
        {
            Inner.Finish(formatIfEmpty);
            return TakeEmitted();
        }

        private List<AudioBuffer> TakeEmitted()
        {
            // Returns a copy because _emitted is reused for the next call.
            var list = new List<AudioBuffer>(_emitted);
            _emitted.Clear();
            return list;
        }
    }
}
