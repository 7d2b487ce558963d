namespace RecordKit.Internal;

/// <summary>Parameters of a block of interleaved PCM audio, independent of its bytes.</summary>
internal sealed class AudioFormat
{
    /// <summary>
    /// Whole bytes per interleaved frame, for example 2 channels at 16 bits give 2 x 2 = 4. The
    /// constructor's multiple-of-8 rule keeps the division exact.
    /// </summary>
    public int BytesPerFrame => Channels * (BitsPerSample / 8);

    public int SampleRate { get; }
    public int Channels { get; }
    public int BitsPerSample { get; }

    public AudioFormat(int sampleRate, int channels, int bitsPerSample)
    {
        if (sampleRate <= 0) throw new ArgumentException("SampleRate must be positive.", nameof(sampleRate));
        if (channels <= 0) throw new ArgumentException("Channels must be positive.", nameof(channels));
        // A width such as 12 bits would be cut to 1 byte per sample by BytesPerFrame, so only
        // whole-byte sample widths are accepted.
        if (bitsPerSample <= 0 || bitsPerSample % 8 != 0)
            throw new ArgumentException("BitsPerSample must be a positive multiple of 8.", nameof(bitsPerSample));
        SampleRate = sampleRate;
        Channels = channels;
        BitsPerSample = bitsPerSample;
    }

    /// <summary>Duration of <paramref name="byteCount"/> bytes at this format's rate.</summary>
    public TimeSpan DurationOf(int byteCount)
    {
        // Integer division drops a trailing partial frame. At 48000 Hz stereo 16-bit, 192000 bytes
        // are 48000 frames, which is exactly 1 s.
        var frames = byteCount / BytesPerFrame;
        // Rounds to the nearest tick. One frame at 48000 Hz is 208.33 ticks, so it becomes 208.
        return TimeSpan.FromTicks((long)Math.Round((double)frames * TimeSpan.TicksPerSecond / SampleRate));
    }

    /// <summary>Bytes of audio covering <paramref name="duration"/>, floored to the frame boundary at and below it.</summary>
    public int BytesFor(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero) return 0;
        // The cast truncates, so the result never covers more than the duration. For example, 0.5
        // s at 44100 Hz is 22050 frames, or 88200 bytes at 4 bytes per frame.
        var frames = (long)(duration.TotalSeconds * SampleRate);
        return (int)(frames * BytesPerFrame);
    }
}

/// <summary>
/// One block of PCM audio and its position on the recording's timeline. Immutable:
/// <see cref="WithPresentationTime"/> and <see cref="Clip"/> return new values.
/// </summary>
internal readonly struct AudioBuffer
{
    /// <summary>The interleaved samples, in <see cref="Format"/>.</summary>
    public byte[] Pcm { get; }
    /// <summary>Position of the first sample on the recording's timeline.</summary>
    public TimeSpan PresentationTime { get; }
    public AudioFormat Format { get; }

    public TimeSpan Duration => Format.DurationOf(Pcm.Length);
    /// <summary>One sample-interval past the last sample - where the next in-order block begins.</summary>
    public TimeSpan EndPresentationTime => PresentationTime + Duration;

    public AudioBuffer(byte[] pcm, TimeSpan presentationTime, AudioFormat format)
    {
        ArgumentNullException.ThrowIfNull(pcm);
        ArgumentNullException.ThrowIfNull(format);
        Pcm = pcm;
        PresentationTime = presentationTime;
        Format = format;
    }

    public AudioBuffer WithPresentationTime(TimeSpan presentationTime) => new(Pcm, presentationTime, Format);

    /// <summary>
    /// A copy of this buffer with the given amounts cut from its start and end, DELETING the
    /// cut samples rather than shifting the whole stream. Sample counts are rounded UP at each
    /// boundary, and the presentation time moves forward by the samples cut from the start.
    /// Negative trims are treated as zero. Returns <c>null</c> when nothing would remain.
    /// </summary>
    public AudioBuffer? Clip(TimeSpan trimFromStart, TimeSpan trimFromEnd)
    {
        if (trimFromStart < TimeSpan.Zero) trimFromStart = TimeSpan.Zero;
        if (trimFromEnd < TimeSpan.Zero) trimFromEnd = TimeSpan.Zero;
        // Ceiling makes sure at least the requested time is removed. For example, 1 ms at 44100 Hz
        // is 44.1 frames, so 45 frames are cut.
        var headFrames = (long)Math.Ceiling(trimFromStart.TotalSeconds * Format.SampleRate);
        var tailFrames = (long)Math.Ceiling(trimFromEnd.TotalSeconds * Format.SampleRate);
        var first = (int)(headFrames * Format.BytesPerFrame);
        // When the two trims together exceed the buffer, this goes below first and the length
        // check returns null.
        var last = Pcm.Length - (int)(tailFrames * Format.BytesPerFrame);
        var length = last - first;
        if (length <= 0) return null;
        var pcm = new byte[length];
        Array.Copy(Pcm, first, pcm, 0, length);
        // The time advances by the frames actually removed, not by the requested trim. For
        // example, 45 frames at 44100 Hz give 10204 ticks, because integer division truncates.
        var trimTicks = headFrames * TimeSpan.TicksPerSecond / Format.SampleRate;
        return new AudioBuffer(pcm, PresentationTime + TimeSpan.FromTicks(trimTicks), Format);
    }

    /// <summary>
    /// A buffer of silence spanning <paramref name="duration"/>. The byte count comes from
    /// <see cref="AudioFormat.BytesFor"/>, so it is rounded DOWN to whole sample frames.
    /// </summary>
    public static AudioBuffer Silence(AudioFormat format, TimeSpan presentationTime, TimeSpan duration)
    {
        ArgumentNullException.ThrowIfNull(format);
        var byteCount = format.BytesFor(duration);
        return new AudioBuffer(new byte[byteCount], presentationTime, format);
    }
}

/// <summary>
/// Shifts audio buffers later by a fixed delay and holds each one until the clock has
/// passed its end, then releases the buffers to its output in order.
/// </summary>
internal sealed class AudioDelayLine
{
    private readonly TimeSpan _delay;
    private readonly Func<TimeSpan> _now;
    private readonly Action<AudioBuffer> _output;
    private readonly Queue<AudioBuffer> _pending = [];
    private TimeSpan _pendingDuration;

    /// <summary>
    /// Never hold more audio than the delay plus this grace, even if the clock lags - a
    /// producer that outran the clock would otherwise grow the hold without bound.
    /// </summary>
    internal static readonly TimeSpan MaxExtraHold = TimeSpan.FromSeconds(1);

    public AudioDelayLine(TimeSpan delay, Func<TimeSpan> now, Action<AudioBuffer> output)
    {
        // A zero delay is rejected as well as a negative one.
        if (delay <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(delay), delay, "Delay must be positive.");
        ArgumentNullException.ThrowIfNull(now);
        ArgumentNullException.ThrowIfNull(output);
        _delay = delay;
        _now = now;
        _output = output;
    }

    /// <summary>
    /// Moves <paramref name="buffer"/> later by the delay and queues it. It then releases
    /// queued buffers whose shifted end is at or before the clock, or while more audio than
    /// the delay plus <see cref="MaxExtraHold"/> is held.
    /// </summary>
    public void Append(AudioBuffer buffer)
    {
        // The shift is applied on entry, so every later EndPresentationTime check compares the
        // delayed timeline with the clock.
        _pending.Enqueue(buffer.WithPresentationTime(buffer.PresentationTime + _delay));
        // Shifting does not change a buffer's duration, so the total held can be added up from the
        // incoming buffer.
        _pendingDuration += buffer.Duration;
        var now = _now();
        // Only the head is tested, so buffers always leave in arrival order, even if a later one
        // would already be due. With a 2 s delay, holding more than 3 s forces a release whatever
        // the clock says.
        while (_pending.TryPeek(out var head)
               && (head.EndPresentationTime <= now || _pendingDuration > _delay + MaxExtraHold))
        {
            Release();
        }
    }

    /// <summary>Releases everything still held, in order.</summary>
    public void Flush()
    {
        while (_pending.Count > 0) Release();
    }

    private void Release()
    {
        var next = _pending.Dequeue();
        // Keeps the running total equal to the queue's contents, so the hold cap in Append stays
        // accurate.
        _pendingDuration -= next.Duration;
        _output(next);
    }
}
