namespace RecordKit.Internal;

/// <summary>
/// Retimes items onto a <see cref="StableRecordingTimeline"/>, within the bounds of its
/// <see cref="RecordingInterval"/>s. Per-interval retiming is implemented in
/// <see cref="RecordingIntervalBoundedRetimer{TItem}"/>; this class supplies the
/// switching/discontinuation policy on top. Thread safety: <see cref="Append"/> and
/// <see cref="Finish"/> are serialized internally.
/// </summary>
internal sealed class RecordingTimelineBoundedRetimer<TItem>
{
    private readonly int _capacity;
    private readonly Action<TimelineItemPosition, TItem, TimeSpan> _handler;
    /// <summary>Called once per ref this instance takes on an item (inner retimer staging, stashed repeat, lastAppended).</summary>
    private readonly Action<TItem>? _onItemAddRef;
    /// <summary>Called once per ref this instance releases (inner buffer eviction, stash replacement, appended items).</summary>
    private readonly Action<TItem>? _onItemDiscarded;

    private StableRecordingTimeline _timeline;
    /// <summary>
    /// Retimer for the current interval. The payload flag marks items that were re-fed as fillers.
    /// </summary>
    private RecordingIntervalBoundedRetimer<(bool filler, TItem)> _intervalRetimer;
    private (TItem item, TimeSpan time)? _lastAppended;
    /// <summary>Output time and interval index of the most recently emitted item (for discontinuation marking).</summary>
    private (TimeSpan time, int intervalIndex)? _lastEmitted;

    /// <summary>
    /// <see cref="ItemPosition.SubsequentRepeat"/> outputs produced while an interval's retimer
    /// is being finished on a switch are stashed instead of sent; they are sent from
    /// <see cref="Finish"/> if the last interval is not finished.
    /// </summary>
    private (TimelineItemPosition position, TItem item, TimeSpan time)? _stashedRepeat;
    private bool _finished;
    private bool _suppressRepeats;

    /// <summary>Has the current inner retimer emitted its last output?</summary>
    public bool IsFinished { get { lock (_lock) { return _intervalRetimer.IsFinished; } } }
    /// <summary>Item time of the most recently appended item.</summary>
    public TimeSpan? LastAppendedItemTime { get { lock (_lock) { return _lastAppended?.time; } } }

    private readonly object _lock = new();

    /// <summary>
    /// Initialize a new <see cref="RecordingTimelineBoundedRetimer{TItem}"/>.
    /// Thread safety: methods serialized internally.
    /// </summary>
    public RecordingTimelineBoundedRetimer(StableRecordingTimeline timeline, int capacity, Action<TimelineItemPosition, TItem, TimeSpan> handler, Action<TItem>? onItemAddRef = null, Action<TItem>? onItemDiscarded = null)
    {
        if (capacity < 1) throw new ArgumentException("Capacity must be at least 1.", nameof(capacity));
        ArgumentNullException.ThrowIfNull(handler);
        _capacity = capacity;
        _handler = handler;
        _onItemAddRef = onItemAddRef;
        _onItemDiscarded = onItemDiscarded;
        _timeline = timeline;
        _intervalRetimer = NewInnerRetimer(_timeline.FirstInterval);
    }

    /// <summary>Append an item at <paramref name="time"/>. Throws if time not after previous time.</summary>
    public void Append(TItem item, TimeSpan time)
    {
        lock (_lock)
        {
            // After Finish, items are only released, never retimed.
            if (_finished)
            {
                // Already finished: release the caller's reference right away.
                _onItemDiscarded?.Invoke(item);
                return;
            }
            try
            {
                _timeline.Update();
                RecordingInterval interval = _timeline.RelevantInterval(time);
                // On a switch, this item may first be fed to the old retimer; if so, it is flagged
                // as a filler in the new one.
                bool didReuseFiller = SetUpInnerRetimer(interval, (item, time));
                // SetUpInnerRetimer leaves this true, so reset it: repeats caused by this append
                // must be sent, not stashed.
                _suppressRepeats = false;
                // The filler flag makes OnInnerEmit drop a First output for an item already given
                // to the previous interval.
                _intervalRetimer.Append((didReuseFiller, item), time);
                // This is skipped when the inner Append throws, so _lastAppended then keeps the
                // previous item.
                ReplaceLastAppended(item, time);
            }
            finally
            {
                // Always release the caller's reference; this instance holds its own refs.
                _onItemDiscarded?.Invoke(item);
            }
        }
    }

    /// <summary>Finish this retimer (call only if timeline is finished!).</summary>
    public void Finish()
    {
        lock (_lock)
        {
            _timeline.Update();
            if (!_timeline.IsStopped) throw new InvalidOperationException("Timeline must be stopped before Finish().");
            // Move to last interval.
            SetUpInnerRetimer(_timeline.LastInterval, default);
            // If the last interval is not finished, the inner retimer is not finished either; only
            // a stashed repeat is sent.
            if (_timeline.LastInterval.IsFinished)
            {
                // Emit last item
                _suppressRepeats = false;
                _intervalRetimer.Finish();
            }
            else if (_stashedRepeat is (TimelineItemPosition position, TItem item, TimeSpan time) stashed)
            {
                _handler(position, item, time);
                _onItemDiscarded?.Invoke(item);
                _stashedRepeat = null;
            }
            // Inner Finish already clears its buffer; this releases staged items when Finish was
            // not called on it.
            _intervalRetimer.DrainBuffer(); // release items still buffered by the inner retimer
            if (_lastAppended is not null)
            {
                _onItemDiscarded?.Invoke(_lastAppended.Value.item);
                _lastAppended = null;
            }
            if (_stashedRepeat is not null)
            {
                _onItemDiscarded?.Invoke(_stashedRepeat.Value.item);
                _stashedRepeat = null;
            }
            // From now on, Append only releases the items it is given.
            _finished = true;
        }
    }

    /// <summary>
    /// Sets up an inner retimer targeting <paramref name="interval"/>: on an actual interval
    /// switch, finishes the retimer for the old interval (feeding it <paramref name="newItem"/>
    /// first if it never received an item), replaces it with a fresh one, and re-feeds the most
    /// recently appended item into it as a filler.
    /// </summary>
    /// <returns>Whether <paramref name="newItem"/> was fed to the old interval's retimer.</returns>
    private bool SetUpInnerRetimer(RecordingInterval interval, (TItem item, TimeSpan time)? newItem)
    {
        // Same interval: no switch and no filler.
        if (_intervalRetimer.IntervalIndex == interval.Index) return false;

        bool didReuseFiller = false;
        // The inner Finish throws when its retimer never got an item, so the old one is first
        // given the incoming item.
        if (_intervalRetimer.LastAppendedItemTime is null && newItem is (TItem refItem, TimeSpan refTime))
        {
            _suppressRepeats = true;
            _intervalRetimer.Append((false, refItem), refTime);
            didReuseFiller = true;
        }
        // Repeat outputs from finishing the old interval are stashed, not sent, until something
        // else is emitted or Finish runs.
        _suppressRepeats = true;
        _intervalRetimer.Finish();
        _intervalRetimer = NewInnerRetimer(interval);

        if (_lastAppended is (TItem item, TimeSpan time))
        {
            _suppressRepeats = false;
            // Re-fed as a filler: its First output is dropped, so it only supplies content for
            // later outputs at the new recordFrom.
            _intervalRetimer.Append((true, item), time);
        }
        return didReuseFiller;
    }

    private void OnInnerEmit(ItemPosition position, (bool filler, TItem item) payload, TimeSpan time)
    {
        (TItem item, bool filler) = (payload.item, payload.filler);
        // A filler First is dropped; the item was already shown in the previous interval.
        if (position == ItemPosition.First && filler) return;
        TimeSpan offset = _timeline.OffsetFor(time);
        TimeSpan retimedTime = time - offset;
        // Ensure strictly increasing output times.
        TimeSpan adjustedRetimedTime;
        // Output times must strictly increase. If the last output was at 5.0s and this retimes to
        // 5.0s or earlier, it goes out at 5.0s plus one tick.
        if (_lastEmitted is (TimeSpan lastTime, int _) && retimedTime <= lastTime) adjustedRetimedTime = lastTime + TimeSpan.FromTicks(1);
        else adjustedRetimedTime = retimedTime;
        TimelineItemPosition outputPosition;
        if (_lastEmitted is null) outputPosition = TimelineItemPosition.First;
        else if (_lastEmitted.Value.intervalIndex != _intervalRetimer.IntervalIndex) outputPosition = TimelineItemPosition.FirstAfterDiscontinuation;
        else outputPosition = TimelineItemPosition.Subsequent;

        // The stash holds its own ref; replacing it releases the older stashed item.
        if (position == ItemPosition.SubsequentRepeat && _suppressRepeats)
        {
            _onItemAddRef?.Invoke(item);
            if (_stashedRepeat is not null) _onItemDiscarded?.Invoke(_stashedRepeat.Value.item);
            _stashedRepeat = (outputPosition, item, adjustedRetimedTime);
        }
        else
        {
            _handler(outputPosition, item, adjustedRetimedTime);
            // Only sent outputs update _lastEmitted; stashed ones never decide First or
            // FirstAfterDiscontinuation.
            _lastEmitted = (adjustedRetimedTime, _intervalRetimer.IntervalIndex);
            // Once any output is sent, the stashed repeat is dropped and released.
            if (_stashedRepeat is not null)
            {
                _onItemDiscarded?.Invoke(_stashedRepeat.Value.item);
                _stashedRepeat = null;
            }
        }
    }

    /// <summary>
    /// Builds a new inner retimer targeting <paramref name="interval"/> with this instance's
    /// capacity, non-zero-based output times, and the ref-counting callbacks forwarded.
    /// Thread safety: called under <see cref="_lock"/>.
    /// </summary>
    private RecordingIntervalBoundedRetimer<(bool filler, TItem)> NewInnerRetimer(RecordingInterval interval)
    {
        Action<(bool filler, TItem item)>? evictionCallback = _onItemDiscarded is null ? null : entry => _onItemDiscarded(entry.item);
        Action<(bool filler, TItem item)>? addRefCallback = _onItemAddRef is null ? null : entry => _onItemAddRef(entry.item);
        // Output is not zero-based because OnInnerEmit subtracts the timeline's offset itself.
        return new RecordingIntervalBoundedRetimer<(bool filler, TItem)>(interval, _capacity, OnInnerEmit, zeroBasedOutputTimes: false, onItemDiscarded: evictionCallback, onItemAddRef: addRefCallback);
    }

    /// <summary>Replaces <c>_lastAppended</c>, releasing the previously-stashed item's ref and AddRef'ing the new item.</summary>
    private void ReplaceLastAppended(TItem item, TimeSpan time)
    {
        // Releases the previously held item before taking a ref on the new one; each call leaves
        // one ref held for _lastAppended.
        if (_lastAppended is { } old) _onItemDiscarded?.Invoke(old.item);
        _onItemAddRef?.Invoke(item);
        _lastAppended = (item, time);
    }
}
