using System.Diagnostics;

namespace RecordKit.Recorders.Screen;

/// <summary>
/// Keeps the output frame rate while the capture source sends nothing (a still screen):
/// a timer re-sends the last appended item every <c>period</c> until a newer one arrives.
/// The repeater owns one reference to the item it holds; a replaced item and the item held at
/// <see cref="Dispose"/> go to <see cref="Release"/>. Item times are system-relative times
/// (the <see cref="Stopwatch"/> timeline). One lock covers <see cref="Append"/> and the timer, so
/// <see cref="Handler"/> sees strictly increasing times.
/// </summary>
internal sealed class FrameRepeater<T> : IDisposable
{
    private readonly TimeSpan _period;
    private readonly Timer _timer;
    private readonly object _lock = new();

    private T? _held;
    private bool _hasHeld;
    private TimeSpan _lastTime;
    private bool _disposed;

    /// <summary>(item, time, isRepeat). Called under the repeater's lock.</summary>
    public Action<T, TimeSpan, bool>? Handler { get; init; }

    public Action<T>? Release { get; init; }

    public FrameRepeater(TimeSpan period)
    {
        _period = period;
        _timer = new Timer(_ => OnTick(), null, period, period);
    }

    /// <summary>
    /// Takes over the caller's reference to <paramref name="item"/> and passes it on at once.
    /// </summary>
    public void Append(T item, TimeSpan time)
    {
        lock (_lock)
        {
            if (_disposed)
            {
                Release?.Invoke(item);
                return;
            }
            if (_hasHeld) Release?.Invoke(_held!);
            _held = item;
            _hasHeld = true;
            _lastTime = time;
            Handler?.Invoke(item, time, false);
        }
    }

    private void OnTick()
    {
        lock (_lock)
        {
            if (_disposed || !_hasHeld) return;
            // A repeat at t is sent only once the clock has passed t + period: a real frame
            // captured at or before t has had a whole period to arrive and replace the held
            // item, so no repeat lands at or after the next real frame's time.
            var now = Stopwatch.GetElapsedTime(0);
            while (_lastTime + _period + _period <= now)
            {
                _lastTime += _period;
                Handler?.Invoke(_held!, _lastTime, true);
            }
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            if (_hasHeld) Release?.Invoke(_held!);
            _held = default;
            _hasHeld = false;
        }
    }
}
