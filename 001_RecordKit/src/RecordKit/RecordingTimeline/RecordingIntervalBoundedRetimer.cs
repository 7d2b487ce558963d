namespace RecordKit.Internal;

/// <summary>
/// Converts a stream of timed inputs into a stream of outputs limited to the window
/// <c>[recordFrom, recordUntil]</c> of the supplied <see cref="RecordingInterval"/>.
/// Items before <c>recordFrom</c> are staged in a ring buffer. The first output is emitted at
/// <c>recordFrom</c> using the latest item at or before it. Items inside the interval are
/// emitted at their own time. A last output is emitted at <c>recordUntil</c>.
/// Ref-counting-aware: <see cref="_onItemAddRef"/> is invoked for every item this instance
/// stages, and <c>onItemDiscarded</c> for every staged item it drops, so the caller can release it.
/// </summary>
internal sealed class RecordingIntervalBoundedRetimer<TItem>
{
    private RecordingInterval _interval;
    private readonly Action<ItemPosition, TItem, TimeSpan> _handler;
    /// <summary>Called once per ref this instance takes on an item (staged in the buffer).</summary>
    private readonly Action<TItem>? _onItemAddRef;
    private readonly RingBuffer<(TItem item, TimeSpan time)> _buffer;

    private bool _didEmitFirst;
    private bool _didEmitLast;
    private (TItem item, TimeSpan time)? _lastAppended;

    /// <summary>Has the last output been emitted?</summary>
    public bool IsFinished { get { lock (_lock) { return _didEmitLast; } } }

    /// <summary>The item time of the most recently appended item.</summary>
    public TimeSpan? LastAppendedItemTime { get { lock (_lock) { return _lastAppended?.time; } } }

    private readonly object _lock = new();
    private (TimeSpan time, TimeSpan itemTime) _lastEmitTime = (TimeSpan.MinValue, TimeSpan.MinValue);

    /// <summary>
    /// Initialize a new <see cref="RecordingIntervalBoundedRetimer{TItem}"/>. Argument
    /// <paramref name="zeroBasedOutputTimes"/> indicates whether output times have the interval's
    /// <c>recordFrom</c> subtracted, so that they start at <see cref="TimeSpan.Zero"/> for their interval.
    /// </summary>
    public RecordingIntervalBoundedRetimer(RecordingInterval interval, int capacity, Action<ItemPosition, TItem, TimeSpan> handler, bool zeroBasedOutputTimes = true, Action<TItem>? onItemDiscarded = null, Action<TItem>? onItemAddRef = null)
    {
        if (capacity < 1) throw new ArgumentException("Capacity must be at least 1.", nameof(capacity));
        ArgumentNullException.ThrowIfNull(handler);
        _interval = interval;
        IntervalIndex = interval.Index;
        _handler = handler;
        _onItemAddRef = onItemAddRef;
        ZeroBasedOutputTimes = zeroBasedOutputTimes;
        Action<(TItem item, TimeSpan time)>? evictionCallback = onItemDiscarded is null ? null : entry => onItemDiscarded(entry.item);
        _buffer = new RingBuffer<(TItem, TimeSpan)>(capacity, evictionCallback);
    }

    /// <summary>Whether output times are supposed to start at zero (for their interval).</summary>
    public bool ZeroBasedOutputTimes { get; }

    /// <summary>Index of the interval whose captured items are currently being retimed.</summary>
    public int IntervalIndex { get; }

    /// <summary>Append an item at <paramref name="time"/>. Throws if time not after previous time.</summary>
    public void Append(TItem item, TimeSpan time)
    {
        lock (_lock)
        {
            // Once the last output has gone out, further items are ignored: they are not staged,
            // not ref'd and not checked for order.
            if (_didEmitLast) return;
            TimeSpan last = _lastAppended?.time ?? TimeSpan.MinValue;
            // Times must strictly increase: an equal time throws too. Because the starting value
            // is MinValue, a first append at TimeSpan.MinValue also throws.
            if (last >= time) throw new WrongOrderException(last, time);

            var entry = (item, time);
            try
            {
                Flush(entry);
            }
            finally
            {
                // Set in finally, so even when Flush or the handler throws, a later append with
                // the same time is rejected. It is set after Flush because Flush reads the
                // previous item from _lastAppended as a fallback.
                _lastAppended = entry;
            }
        }
    }

    /// <summary>Mark as finished (if it hasn't been finished yet) by sending the last output.</summary>
    public void Finish()
    {
        lock (_lock)
        {
            // A completed Finish nulls _lastAppended, so a second call returns here. A retimer
            // that never received an item throws just below.
            if (_didEmitLast && _lastAppended is null) return; // finished already
            (TItem item, TimeSpan time) last = _lastAppended ?? throw new FinishedWithoutFramesException();

            // Flush once more without a new item.
            Flush(null);

            // Emit first.
            if (!_didEmitFirst)
            {
                _didEmitFirst = true;
                TimeSpan recordFrom = _interval.RecordFrom;
                (TItem itemAtFrom, TimeSpan) firstOrLast = last;
                foreach ((TItem item, TimeSpan time) in _buffer)
                {
                    if (time >= recordFrom)
                    {
                        firstOrLast = (item, time);
                        break;
                    }
                }
                // The first output is always stamped at recordFrom, whatever the chosen item's own
                // time.
                Emit(firstOrLast, recordFrom, ItemPosition.First);
            }

            // Emit last.
            if (!_didEmitLast)
            {
                _didEmitLast = true;
                (TItem, TimeSpan) lastInBuffer = last;
                foreach ((TItem item, TimeSpan time) in _buffer)
                {
                    // The buffer enumerates in insertion order, so the latest item inside the
                    // interval wins.
                    if (_interval.Contains(time)) lastInBuffer = (item, time);
                }
                TimeSpan recordUntil = _interval.RecordUntil;
                // Emit needs strictly increasing times, so if something was already emitted at or
                // after recordUntil, no last output is sent.
                if (_lastEmitTime.time < recordUntil)
                {
                    Emit(lastInBuffer, recordUntil, ItemPosition.SubsequentRepeat);
                }
                else
                {
                    AssertFitsInInterval();
                }
            }

            // Nulling _lastAppended makes a second Finish return early. Clear fires
            // onItemDiscarded once for each staged item.
            _lastAppended = null;
            _buffer.Clear();
        }
    }

    /// <summary>Clears the buffer, releasing its items through the eviction callback.</summary>
    public void DrainBuffer()
    {
        lock (_lock)
        {
            _buffer.Clear();
        }
    }

    /// <summary>
    /// Flushes this retimer's buffer against the new item (if any), emitting staged items
    /// whose time has reached the interval's <c>recordFrom</c>. On the first flush after the
    /// interval becomes active, also emits the <see cref="ItemPosition.First"/> output at
    /// <c>recordFrom</c>. Once <c>recordUntil</c> is reached, emits the last output.
    /// </summary>
    private void Flush((TItem item, TimeSpan time)? newItemWithTime)
    {
        // Refresh before reading RecordFrom and RecordUntil so the bounds are current for this
        // flush.
        _interval.Update();
        var allItems = new List<(TItem item, TimeSpan time)>(_buffer.Count + 1);
        allItems.AddRange(_buffer);
        if (newItemWithTime is not null) allItems.Add(newItemWithTime.Value);
        // Nothing staged and no new item (a Finish-time flush), so there is nothing to emit.
        if (allItems.Count == 0) return;

        TimeSpan recordFrom = _interval.RecordFrom;

        // j is the index of the first item at or after recordFrom, or -1 if every item predates
        // it.
        int j = -1;
        for (int k = 0; k < allItems.Count; k++)
        {
            if (allItems[k].time >= recordFrom) { j = k; break; }
        }

        if (j < 0)
        {
            // All items predate this interval's recordFrom: stage the new item in the local
            // buffer in case the next flush brings something at-or-after recordFrom.
            // AddRef for the staged entry so the caller can release without invalidating it.
            if (newItemWithTime is not null)
            {
                // AddRef comes before Append because a full buffer evicts its oldest entry and
                // releases it through onItemDiscarded, so each staged entry holds exactly one ref.
                _onItemAddRef?.Invoke(newItemWithTime.Value.item);
                _buffer.Append(newItemWithTime.Value);
            }
        }
        else
        {
            bool doClear = false;
            List<(TItem item, TimeSpan time)> routine;
            if (_didEmitFirst)
            {
                // After the first output, only items from j onward can produce further outputs.
                routine = allItems.GetRange(j, allItems.Count - j);
            }
            else
            {
                _didEmitFirst = true;
                doClear = true;
                (TItem item, TimeSpan time)? itemAtFrom = null;
                int i = 0;
                // Picks the latest item at or before recordFrom. With items at 1s, 3s and 5s and
                // recordFrom 4s, the 3s item is emitted at 4s. With items at 5s and 6s, the 5s
                // item (allItems[j]) is emitted at 4s instead.
                while (i < allItems.Count && allItems[i].time <= recordFrom)
                {
                    itemAtFrom = allItems[i];
                    i++;
                }
                (TItem item, TimeSpan time) first = itemAtFrom ?? allItems[j];
                Emit(first, recordFrom, ItemPosition.First);

                routine = new List<(TItem item, TimeSpan time)>();
                foreach ((TItem item, TimeSpan time) in allItems)
                {
                    // Items at or before the chosen first item are skipped, so the 5s item above
                    // is not emitted again at 5s.
                    if (first.time < time) routine.Add((item, time));
                }
            }

            foreach ((TItem item, TimeSpan time) in routine)
            {
                // Items past recordUntil fail Contains and are not emitted as Subsequent.
                if (_interval.Contains(time)) Emit(itemWithTime: (item, time), time, ItemPosition.Subsequent);
            }

            // Emit last once an item at or after recordUntil has arrived.
            (TItem item, TimeSpan time) lastAppended = allItems[allItems.Count - 1];
            // The last output waits until an item at or after recordUntil has arrived; until then
            // the interval stays open.
            if (_interval.RecordUntil <= lastAppended.time)
            {
                _didEmitLast = true;
                (TItem item, TimeSpan time) lastInInterval = allItems[allItems.Count - 1];
                // Scans backward, stopping at j, for the latest item still inside the interval.
                for (int i = allItems.Count - 1; i >= j; i--)
                {
                    if (_interval.Contains(allItems[i].time))
                    {
                        lastInInterval = allItems[i];
                        break;
                    }
                }
                // If nothing in range is inside the interval, fall back to the previously appended
                // item. _lastAppended still holds it because Append updates it only after Flush.
                if (!_interval.Contains(lastInInterval.time) && _lastAppended is { } last)
                    lastInInterval = last;
                TimeSpan time = _interval.RecordUntil;
                if (_lastEmitTime.time < time)
                {
                    // If the item last emitted is the one being emitted again at recordUntil, it
                    // is marked as a repeat; otherwise it is Last.
                    ItemPosition position = _lastEmitTime.itemTime == lastInInterval.time ? ItemPosition.SubsequentRepeat : ItemPosition.Last;
                    Emit(lastInInterval, time, position);
                }
                else
                {
                    AssertFitsInInterval();
                }
            }

            // The staged buffer is cleared only on the flush that emitted First, and the eviction
            // callback releases its refs.
            if (doClear) _buffer.Clear();
        }
    }

    private void Emit((TItem item, TimeSpan time) itemWithTime, TimeSpan time, ItemPosition position)
    {
        // Outputs must have strictly increasing times; a repeat or a backward time throws.
        if (_lastEmitTime.time >= time)
        {
            throw new InvalidOperationException($"Internal: emit time {time} is not strictly greater than previous emit time {_lastEmitTime.time}.");
        }
        // The item's own time is kept as well; it decides between SubsequentRepeat and Last.
        _lastEmitTime = (time, itemWithTime.time);
        // With recordFrom 10s and an emit at 12s, the handler gets 2s when output is zero-based,
        // otherwise 12s.
        TimeSpan subtractRecordFrom = ZeroBasedOutputTimes ? _interval.RecordFrom : TimeSpan.Zero;
        _handler(position, itemWithTime.item, time - subtractRecordFrom);
    }

    private void AssertFitsInInterval()
    {
        if (_lastEmitTime.time > _interval.RecordUntil)
        {
        }
    }
}
