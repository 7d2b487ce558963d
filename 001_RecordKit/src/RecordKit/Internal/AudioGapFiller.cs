using Microsoft.Extensions.Logging;

namespace RecordKit.Internal;

/// <summary>
/// Keeps emitted PCM buffers contiguous. A buffer whose presentation time skips ahead
/// is preceded by silence of the skipped length; one stamped before the end of the
/// last is clipped back; small jitter is snapped into place.
/// </summary>
internal sealed class AudioGapFiller
{
    private static readonly TimeSpan ChunkDuration = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan MaxFill = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan OverlapTolerance = TimeSpan.FromMilliseconds(5);
    private static readonly TimeSpan WallClockSlack = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaxLateness = TimeSpan.FromSeconds(2);

    private readonly ILogger _logger;
    private readonly TimeSpan _tolerance;
    private readonly LogLevel _gapLogLevel;
    private readonly TimeProvider _timeProvider;

    private long _wallStart;
    private TimeSpan _streamStart;
    private TimeSpan? _nextTime;
    private TimeSpan _deviceOffset;
    private int _gapCount;
    private TimeSpan _gapTotal;
    private TimeSpan _largestGap;
    private TimeSpan _silenceEmitted;
    private int _overlapCount;
    private TimeSpan _overlapTrimmed;
    private int _impossibleCount;
    private TimeSpan _impossibleTotal;

    public AudioGapFiller(
        ILogger logger,
        TimeSpan? tolerance = null,
        LogLevel gapLogLevel = LogLevel.Warning,
        TimeProvider? timeProvider = null,
        TimeSpan? startTime = null)
    {
        _logger = logger;
        _tolerance = tolerance ?? TimeSpan.FromMilliseconds(1);
        _gapLogLevel = gapLogLevel;
        _timeProvider = timeProvider ?? TimeProvider.System;
        if (startTime is { } at)
        {
            Start(at);
            // With a start time the first buffer is measured against it, so a late first buffer
            // gets leading silence instead of defining the start.
            _nextTime = at;
        }
    }

    /// <summary>The presentation time the next buffer starts at, once there is one.</summary>
    public TimeSpan? NextTime => _nextTime;

    public int GapCount => _gapCount;
    public TimeSpan GapTotal => _gapTotal;
    public int OverlapCount => _overlapCount;

    /// <summary>
    /// Re-times the buffer so it begins where the last one ended, filling a gap while
    /// it does. When <paramref name="continuesStream"/> is set, the buffer's own
    /// presentation time is ignored and it is placed right after the ones already
    /// written.
    /// </summary>
    public void Process(AudioBuffer buffer, Action<AudioBuffer> emit, bool continuesStream = false)
    {
        ArgumentNullException.ThrowIfNull(emit);

        if (_nextTime is not { } next)
        {
            Start(buffer.PresentationTime);
            Emit(buffer, emit);
            return;
        }

        if (continuesStream)
        {
            // No offset, snapping, fill or trim applies here. Only the position reached so far
            // matters.
            Emit(buffer.WithPresentationTime(next), emit);
            return;
        }

        // Positions are first shifted by the offset built up from earlier impossible jumps, so one
        // bad device position does not trigger a second correction on every buffer after it.
        buffer = buffer.WithPresentationTime(buffer.PresentationTime - _deviceOffset);
        var delta = buffer.PresentationTime - next;
        // && binds before ||, so IsImpossible runs only when delta lies outside the jitter window
        // of 5 ms back to _tolerance forward. It has side effects, because a true result also
        // moves _deviceOffset.
        if (delta <= _tolerance && delta >= -OverlapTolerance || IsImpossible(delta))
        {
            buffer = buffer.WithPresentationTime(next);
        }
        else if (delta > TimeSpan.Zero)
        {
            FillGap(next, delta, buffer.Format, emit);
        }
        else
        {
            var trimmed = TrimOverlap(next, delta, buffer);
            if (trimmed is null)
            {
                return;
            }

            buffer = trimmed.Value;
        }

        Emit(buffer, emit);
    }

    /// <summary>
    /// Fills silence out to <paramref name="until"/> on the audio timeline, so the
    /// audio that genuinely followed a torn device stream plays when the video does
    /// rather than close up behind it.
    /// </summary>
    public void FillUntil(TimeSpan until, AudioFormat format, Action<AudioBuffer> emit)
    {
        ArgumentNullException.ThrowIfNull(emit);

        if (_nextTime is not { } next)
        {
            return;
        }

        var delta = until - next;
        if (delta <= _tolerance)
        {
            return;
        }

        // FillGap emits directly, bypassing Emit, so the returned position must be stored here. In
        // Process the following Emit sets it instead.
        _nextTime = FillGap(next, delta, format, emit);
    }

    public void LogSummary()
    {
        // The summary is raised to the configured level only when something was filled or trimmed,
        // and never lowered below Information.
        var level = (_gapCount > 0 || _overlapCount > 0) && _gapLogLevel > LogLevel.Information
            ? _gapLogLevel
            : LogLevel.Information;
        var net = _silenceEmitted - _overlapTrimmed;
        _logger.Log(
            level,
            "Audio gap filling: {Gaps} gaps filled, {Emitted:F3}s of silence emitted for {Requested:F3}s requested (largest {Largest:F1}ms), {Overlaps} overlaps trimming {Trimmed:F3}s, net {NetMs:+0.0;-0.0;0.0}ms of PCM added. {Impossible} impossible position jumps corrected ({ImpossibleSec:F2}s total, offset now {OffsetSec:F2}s).",
            _gapCount, _silenceEmitted.TotalSeconds, _gapTotal.TotalSeconds, _largestGap.TotalMilliseconds,
            _overlapCount, _overlapTrimmed.TotalSeconds, net.TotalMilliseconds,
            _impossibleCount, _impossibleTotal.TotalSeconds, _deviceOffset.TotalSeconds);
    }

    private void Start(TimeSpan streamTime)
    {
        _wallStart = _timeProvider.GetTimestamp();
        _streamStart = streamTime;
    }

    private void Emit(AudioBuffer buffer, Action<AudioBuffer> emit)
    {
        _nextTime = buffer.EndPresentationTime;
        emit(buffer);
    }

    /// <summary>
    /// Emitted time cannot run past the wall-clock time elapsed since the stream
    /// started, because no bytes can have been played before they reached this
    /// machine. A jump beyond that, or a step back further than the allowed lateness,
    /// is a wrong device position rather than missing audio, and is folded into the
    /// offset applied to later positions.
    /// </summary>
    private bool IsImpossible(TimeSpan delta)
    {
        var wall = _timeProvider.GetElapsedTime(_wallStart);
        // _nextTime is set whenever this runs, because Process reaches here only after its null
        // check.
        var emitted = _nextTime!.Value - _streamStart;
        // With 10 s emitted and 11 s elapsed, a 4 s jump (14 > 13) is impossible and a 2.5 s jump
        // (12.5 ≤ 13) is a gap.
        var plausible = delta > TimeSpan.Zero
            ? emitted + delta <= wall + WallClockSlack
            : -delta <= MaxLateness;
        if (plausible)
        {
            return false;
        }

        _impossibleCount++;
        _impossibleTotal += delta.Duration();
        // Signed: a forward jump makes later positions read that much earlier, and a backward jump
        // makes them read later.
        _deviceOffset += delta;
        // Logs the first five, then every 500th, so a device that keeps misreporting cannot flood
        // the log.
        if (_impossibleCount <= 5 || _impossibleCount % 500 == 0)
        {
            _logger.LogWarning(
                "Ignoring an impossible {DeltaSec:F2}s jump #{N} in the device's reported position: the stream holds {EmittedSec:F2}s and {WallSec:F2}s have passed. The position is wrong rather than the audio missing, so the stream continues unbroken and later positions are corrected by {OffsetSec:F2}s.",
                delta.TotalSeconds, _impossibleCount, emitted.TotalSeconds, wall.TotalSeconds, _deviceOffset.TotalSeconds);
        }

        return true;
    }

    private TimeSpan FillGap(TimeSpan from, TimeSpan delta, AudioFormat format, Action<AudioBuffer> emit)
    {
        if (delta > MaxFill)
        {
            // A single jump this long is not filled with silence. The full `delta` is
            // still returned so the stream position moves past it.
            _logger.Log(
                _gapLogLevel,
                "Refusing to fill a {GapSec:F0}s audio gap at {At:F1}s, over the {MaxSec:F0}s limit. It is spliced out instead, so everything after it plays that much early against the video.",
                delta.TotalSeconds, from.TotalSeconds, MaxFill.TotalSeconds);
            return from + delta;
        }

        var bytes = format.BytesFor(delta);
        if (bytes == 0)
        {
            return from + delta;
        }

        _gapCount++;
        _gapTotal += delta;
        if (delta > _largestGap)
        {
            _largestGap = delta;
        }

        if (_gapCount <= 5 || _gapCount % 500 == 0)
        {
            _logger.Log(
                _gapLogLevel,
                "Filled audio gap #{N}: {GapMs:F1}ms at {At:F3}s",
                _gapCount, delta.TotalMilliseconds, from.TotalSeconds);
        }

        var time = from;
        var end = from + delta;
        byte[]? chunk = null;
        while (end - time >= ChunkDuration)
        {
            // One 60 s silence array is built and emitted repeatedly. A 150 s gap becomes two
            // chunks plus a 30 s remainder.
            chunk ??= AudioBuffer.Silence(format, time, ChunkDuration).Pcm;
            emit(new AudioBuffer(chunk, time, format));
            // Time advances by what the bytes cover, not by ChunkDuration, so it stays aligned
            // with the PCM actually emitted.
            time += format.DurationOf(chunk.Length);
        }

        var remainder = AudioBuffer.Silence(format, time, end - time);
        if (remainder.Pcm.Length > 0)
        {
            emit(remainder);
            time += remainder.Duration;
        }

        // This is the emitted duration, which can differ from the requested delta added to
        // _gapTotal. The summary reports both.
        _silenceEmitted += time - from;
        return time;
    }

    private AudioBuffer? TrimOverlap(TimeSpan next, TimeSpan delta, AudioBuffer buffer)
    {
        // A buffer stamped before the end of the last one has its overlap clipped back
        // to where the stream actually continues rather than mixing two copies of the
        // same moment.
        _overlapCount++;
        if (_overlapCount <= 3)
        {
            _logger.LogWarning(
                "Overlapping audio buffer: presentation time went back {BackMs:F1}ms at {At:F3}s",
                -delta.TotalMilliseconds, next.TotalSeconds);
        }

        var kept = buffer.Clip(-delta, TimeSpan.Zero);
        // A null result counts the whole buffer as trimmed. Process then emits nothing and leaves
        // the position unchanged.
        _overlapTrimmed += kept is { } k ? buffer.Duration - k.Duration : buffer.Duration;
        return kept;
    }
}
