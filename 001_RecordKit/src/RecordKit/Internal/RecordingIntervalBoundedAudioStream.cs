using System;
using System.Collections.Generic;

namespace RecordKit.Internal;

/// <summary>
/// Bounds audio to a single recording interval [RecordFrom; RecordUntil).
///
/// Items inside the interval are passed through; an item that straddles a bound is clamped
/// so nothing outside the interval is emitted; gaps at the start and at the end of the
/// interval are filled with silence in the source's format. Items before the interval are
/// kept in a bounded buffer. The output is contiguous.
/// </summary>
internal sealed class RecordingIntervalBoundedAudioStream
{
    public int IntervalIndex { get; }

    public TimeSpan RecordFrom
    {
        // Updates under the lock, because Flush mutates the same struct field.
        get { lock (_lock) { _interval.Update(); return _interval.RecordFrom; } }
    }

    private readonly object _lock = new();
    private RecordingInterval _interval;
    private readonly Action<AudioItemPosition, AudioBuffer> _handler;
    /// <summary>
    /// Holds items that end at or before RecordFrom, so they can still be emitted if the interval's
    /// start moves earlier.
    /// </summary>
    private readonly RingBuffer<Item> _buffer;
    private bool _didEmitLast;
    private Item? _lastAppended;
    private Item? _lastEmitted;

    public RecordingIntervalBoundedAudioStream(
        RecordingInterval interval,
        int capacity,
        Action<AudioItemPosition, AudioBuffer> handler)
    {
        if (capacity < 1) throw new ArgumentException("Capacity must be at least 1.", nameof(capacity));
        ArgumentNullException.ThrowIfNull(handler);
        _interval = interval;
        IntervalIndex = interval.Index;
        _handler = handler;
        _buffer = new(capacity);
    }

    /// <summary>
    /// Appends an item, timed to follow the previously appended one, and emits what of it
    /// falls into the interval. Does nothing once the stream has been closed.
    /// </summary>
    public void Append(AudioBuffer buffer)
    {
        lock (_lock)
        {
            if (_didEmitLast) return;
            // Items are chained end to start, so only the first buffer's PresentationTime is used.
            // If the first item covers 0–20 ms, a second 20 ms buffer becomes 20–40 ms whatever
            // its own timestamp.
            var from = _lastAppended?.EndTime
                       ?? buffer.PresentationTime;
            var item = new Item(buffer, from, from + buffer.Duration);
            try
            {
                Flush(item);
            }
            finally
            {
                // Set even if Flush throws, so later items keep following this one.
                _lastAppended = item;
            }
        }
    }

    /// <summary>
    /// Closes the stream by emitting the in-play items that fall into the interval plus
    /// silence up to <see cref="RecordingInterval.RecordUntil"/> if the last emitted item
    /// came up short. If no item was ever appended, throws
    /// <see cref="FinishedWithoutFramesException"/> when <paramref name="formatIfEmpty"/> is
    /// null; otherwise emits one silence item covering the whole interval once it has ended.
    /// </summary>
    /// <param name="formatIfEmpty">
    /// Format to use for the silence item when <see cref="Finish"/> is called on an empty
    /// stream.
    /// </param>
    public void Finish(AudioFormat? formatIfEmpty = null)
    {
        lock (_lock)
        {
            if (_lastAppended is not { } appended)
            {
                if (formatIfEmpty is null) throw new FinishedWithoutFramesException();
                FinishEmpty(formatIfEmpty);
                return;
            }

            // Emit what of the in-play items falls into the interval.
            Flush(null);
            // Flush may already have closed the stream through CloseOut.
            if (!_didEmitLast)
            {
                _didEmitLast = true;
                var format = appended.Buffer.Format;
                // If the last emitted item ends before RecordUntil, pad the gap with silence.
                if (_lastEmitted is { } lastEmitted)
                {
                    // Silence is added only when the last emitted item stopped short of the bound.
                    var remaining = _interval.RecordUntil - lastEmitted.EndTime;
                    if (remaining > TimeSpan.Zero)
                    {
                        var silence = AudioBuffer.Silence(
                            format,
                            lastEmitted.Buffer.EndPresentationTime,
                            remaining);
                        Emit(
                            new Item(silence, lastEmitted.EndTime, lastEmitted.EndTime + remaining),
                            AudioItemPosition.Subsequent);
                    }
                }
                else if (_interval.Duration > TimeSpan.Zero)
                {
                    // Truly nothing emitted: fall back to a whole-interval silence packet.
                    EmitIntervalSilence(format);
                }
            }

            // A second Finish now takes the empty path: it throws without a format, or emits
            // nothing because _didEmitLast is set.
            _lastAppended = null;
        }
    }

    /// <summary>
    /// Empty path of <see cref="Finish"/>: emits one silence item covering the whole
    /// interval if the interval has ended and is not empty; otherwise emits nothing.
    /// </summary>
    private void FinishEmpty(AudioFormat format)
    {
        // If the interval is still open or empty, the stream is closed without output, and later
        // Appends are ignored.
        if (_didEmitLast) return;
        _didEmitLast = true;
        _interval.Update();
        if (!_interval.IsFinished || _interval.Duration <= TimeSpan.Zero) return;
        EmitIntervalSilence(format);
    }

    private void EmitIntervalSilence(AudioFormat format)
    {
        var silence = AudioBuffer.Silence(format, _interval.RecordFrom, _interval.Duration);
        Emit(
            new Item(silence, _interval.RecordFrom, _interval.RecordFrom + _interval.Duration),
            AudioItemPosition.First);
    }

    /// <summary>
    /// Trims the in-play items (plus the optional new one) to the live <see cref="RecordingInterval"/>,
    /// emits everything inside it, and closes the stream once the items reach its upper bound.
    /// </summary>
    private void Flush(Item? newItem)
    {
        _interval.Update();
        var items = new List<Item>(_buffer.Count + 1);
        items.AddRange(_buffer);
        if (newItem is { } added) items.Add(added);
        if (items.Count == 0) return;

        // First in-play item that reaches into the interval; if none, everything is before it
        // and the new item is kept in the buffer.
        var start = items.FindIndex(item => item.EndTime > _interval.RecordFrom);
        if (start < 0)
        {
            if (newItem is { } adding) _buffer.Append(adding);
            return;
        }

        List<Item> inPlay;
        // First item of this interval's output.
        if (_lastEmitted is null)
        {
            // No previous emit in this interval yet - emit it and drop all before.
            var first = items[start];
            // When EmitFirst emits nothing, the buffer and _lastEmitted stay as they were.
            if (!EmitFirst(first)) return;
            // Start times rise along the chain, so this drops the first item, which is already
            // emitted, and everything before it.
            inPlay = items.FindAll(item => first.StartTime < item.StartTime);
            // Cleared so already-emitted items are not emitted again on later flushes.
            _buffer.Clear();
        }
        else
        {
            inPlay = items.GetRange(start, items.Count - start);
        }

        // Emit in-play items that end inside the interval.
        foreach (var item in inPlay)
        {
            // Items crossing or ending at RecordUntil are left to CloseOut, which trims them.
            if (_interval.Contains(item.EndTime))
                Emit(item, AudioItemPosition.Subsequent);
        }
        
        // Close out once the items reach the upper bound of the interval.
        if (_interval.RecordUntil <= items[^1].EndTime)
            CloseOut(inPlay);
    }

    private bool EmitFirst(Item first)
    {
        var recordFrom = _interval.RecordFrom;

        // Aligns the first in-play item to recordFrom:
        // - it starts after recordFrom: pad the gap with silence, then emit the item
        // - otherwise: emit it re-timed to start at recordFrom
        if (Clamp(first) is { } item)
        {
            // The gap is positive only when the item starts after recordFrom; Clamp keeps
            // StartTime unless it cut the front.
            var gap = item.StartTime - recordFrom;
            if (gap > TimeSpan.Zero)
            {
                var silence = AudioBuffer.Silence(item.Buffer.Format, recordFrom, gap);
                Emit(new Item(silence, recordFrom, recordFrom + gap), AudioItemPosition.First);
                // A zero-length item after the padding is not emitted.
                if (item.Buffer.Duration > TimeSpan.Zero) Emit(item, AudioItemPosition.Subsequent);
            }
            else
            {
                var replacement = item with { Buffer = item.Buffer.WithPresentationTime(recordFrom) };
                Emit(replacement, AudioItemPosition.First);
            }
            return true;
        }
        
        // Nothing of the item is left inside the interval: emit silence up to its end instead.
        var missingTime = first.EndTime - recordFrom;
        // Capped so the silence never runs past RecordUntil.
        if (missingTime > _interval.Duration) missingTime = _interval.Duration;
        if (missingTime <= TimeSpan.Zero) return false;
        var before = AudioBuffer.Silence(first.Buffer.Format, recordFrom, missingTime);
        Emit(new Item(before, recordFrom, recordFrom + missingTime), AudioItemPosition.First);
        return true;
    }

    private void CloseOut(List<Item> inPlay)
    {
        _didEmitLast = true;
        Item? straddling = null;
        foreach (var item in inPlay)
        {
            // With chained items, at most one item can start inside the interval and end outside
            // it.
            if (_interval.Contains(item.StartTime) && !_interval.Contains(item.EndTime))
                straddling = item;
        }

        if (straddling is { } last && Clamp(last) is { } trimmed)
            Emit(trimmed, AudioItemPosition.Subsequent);
    }

    private void Emit(Item item, AudioItemPosition position)
    {
        // Touching items are allowed; only a start before the previous end is rejected.
        if (_lastEmitted is { } prev && prev.EndTime > item.StartTime)
            throw new InvalidOperationException(
                $"Internal: emit start time {item.StartTime} overlaps previous end time {prev.EndTime}.");
        _lastEmitted = item;
        _handler(position, item.Buffer);
    }

    private Item? Clamp(Item item)
    {
        // front and back are the overhangs beyond each bound, negative when the item lies inside.
        // For interval [2s;5s) and item [1.5s;2.5s): front 0.5s, back -2.5s, and the result starts
        // at 2s.
        var front = _interval.RecordFrom - item.StartTime;
        var back = item.EndTime - _interval.RecordUntil;
        if (item.Buffer.Clip(front, back) is not { } cut) return null;
        var time = front > TimeSpan.Zero ? item.StartTime + front : item.StartTime;
        return new Item(cut, time, time + cut.Duration);
    }

    /// <summary>
    /// StartTime and EndTime are stream positions chained by Append, and are kept apart from the
    /// buffer's own presentation time.
    /// </summary>
    private readonly record struct Item(AudioBuffer Buffer, TimeSpan StartTime, TimeSpan EndTime);
}
