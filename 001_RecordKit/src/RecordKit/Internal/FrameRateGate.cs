namespace RecordKit.Internal;

/// <summary>
/// Drop gate for video frames at a target frame rate: a frame is dropped when it arrives
/// more than 20% of the target period early (less the accumulated drift slack) after the
/// last forwarded frame; otherwise it is forwarded.
/// </summary>
internal sealed class FrameRateGate
{
    /// <summary>
    /// At 30 fps the ideal period is 333,333 ticks and maxDelta is 66,666. With zero drift, a frame
    /// less than 266,667 ticks (about 26.7 ms) after the last one is dropped.
    /// </summary>
    internal const double MaxDeltaDeviationFactor = 0.2;
    /// <summary>
    /// Each forwarded frame removes 1/64 of the accumulated drift.
    /// </summary>
    internal const long DriftLeakDivisor = 64;
    internal static readonly TimeSpan MaxTimeBetweenFrames = TimeSpan.FromSeconds(1);

    private bool _hasLastDelivered;
    private long _lastDeliveredTicks;
    private long _accumulatedDriftTicks;

    /// <summary>
    /// Counters use Interlocked so Forwarded and Dropped can be read from another thread.
    /// </summary>
    private long _forwarded;
    private long _dropped;

    /// <summary>
    /// Frames passed through to the output tracks.
    /// </summary>
    public long Forwarded => Interlocked.Read(ref _forwarded);

    /// <summary>
    /// Frames discarded by the gate.
    /// </summary>
    public long Dropped => Interlocked.Read(ref _dropped);

    /// <summary>
    /// Restores the gate to its initial state: the next frame is forwarded unconditionally.
    /// Counters drop to zero.
    /// </summary>
    public void Reset()
    {
        _hasLastDelivered = false;
        _lastDeliveredTicks = 0;
        _accumulatedDriftTicks = 0;
        Interlocked.Exchange(ref _forwarded, 0);
        Interlocked.Exchange(ref _dropped, 0);
    }

    /// <summary>
    /// Decides whether to forward a frame. <paramref name="targetFps"/> &lt;= 0
    /// forwards everything.
    /// </summary>
    public bool ShouldForward(int targetFps, TimeSpan timestamp)
    {
        var now = timestamp.Ticks;
        if (targetFps <= 0) return Keep(now, resetDrift: true);

        if (!_hasLastDelivered) return Keep(now, resetDrift: true);

        var delta = now - _lastDeliveredTicks;

        // The timestamp went backwards (clock reset) or jumped ahead by more than
        // MaxTimeBetweenFrames: forward and re-anchor instead of dropping.
        if (delta < 0 || delta > MaxTimeBetweenFrames.Ticks) return Keep(now, resetDrift: true);

        // Integer division: 30 fps gives 333,333 ticks.
        var idealTicks = TimeSpan.TicksPerSecond / targetFps;
        var maxDelta = (long)(idealTicks * MaxDeltaDeviationFactor);

        // Cap to prevent bursty sources from getting a legacy of unbounded slack.
        _accumulatedDriftTicks = Math.Min(_accumulatedDriftTicks, idealTicks / 2);

        // a) too soon?
        if (delta < idealTicks - maxDelta - _accumulatedDriftTicks)
        {
            Interlocked.Increment(ref _dropped);
            return false;
        }

        // b) forward and carry over the difference to the ideal period.
        _accumulatedDriftTicks = Math.Min(_accumulatedDriftTicks + delta - idealTicks, idealTicks / 2);
        // exponential decay, so the drift leaks away over time.
        _accumulatedDriftTicks -= _accumulatedDriftTicks / DriftLeakDivisor;
        return Keep(now, resetDrift: false);
    }

    // resets the drift on the first frame, a clock jump, or targetFps <= 0
    private bool Keep(long now, bool resetDrift)
    {
        _hasLastDelivered = true;
        _lastDeliveredTicks = now;
        if (resetDrift) _accumulatedDriftTicks = 0L;
        Interlocked.Increment(ref _forwarded);
        return true;
    }
}
