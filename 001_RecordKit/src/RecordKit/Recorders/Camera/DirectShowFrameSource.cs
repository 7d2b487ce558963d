using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Extensions.Logging;
using RecordKit.Sources;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;

namespace RecordKit.Recorders.Camera;

/// <summary>
/// <see cref="IVideoFrameSource"/> for a DirectShow moniker camera.
///
/// Samples arrive through a shared <see cref="DirectShowCaptureGraph"/>. Each one is copied aside on the graph's
/// thread and converted to BGRA on a dedicated delivery thread before it is raised as a frame.
/// </summary>
internal sealed class DirectShowFrameSource : IVideoFrameSource, IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly object _lock = new();
    private readonly int _maxPreviewHeight;

    private string _cameraName = "";
    private int _width, _height;                  // native
    private int _scale = 1, _outW, _outH;         // emitted
    private DirectShowPixel _pixel;
    private byte[]? _bgra;                        // reused BGRA scratch buffer
    private SharedCaptureRegistry<DirectShowCaptureGraph>.Lease? _lease;
    private int _started;
    private Task? _stopTask;

    // Frame logging: the first few frames, then periodically, plus any wall-clock gap between frames.
    private const int InitialFrameLogCount = 10;
    private const int PeriodicFrameLogModulus = 300;
    private const double StallWallClockGapMs = 1000.0;   // no frame for this long while capturing: a camera gap

    // Per-frame logging state.
    private long _frameCount;
    private long _prevArrivalTicks;
    private long _prevSampleTicks;
    private bool _havePrevSample;
    private CameraFrameClock _frameClock = new(null);

    private int _isCapturing;
    public event EventHandler<CameraFrameData>? FrameCaptured;
    public event EventHandler<Exception>? CaptureFailed;

    /// <summary>
    /// <paramref name="maxPreviewHeight"/> caps the emitted height by integer downscaling of the native frames;
    /// 0 emits the native size.
    /// </summary>
    public DirectShowFrameSource(ILogger logger, int maxPreviewHeight = 0)
    {
        _logger = logger;
        _maxPreviewHeight = maxPreviewHeight;
        _sink = new Sink(this);
    }

    public (int Width, int Height) Resolution { get; private set; }

    public bool IsCapturing => Volatile.Read(ref _isCapturing) != 0;
    internal CameraClockMode? ClockOverride { get; set; }

    /// <summary>
    /// Resolves <paramref name="camera"/>'s moniker and hands the graph to the registry. Returns once the graph
    /// is acquired and this source is attached to it, so the caller has a resolution.
    /// </summary>
    public Task StartCaptureAsync(RKCamera camera, QualityLevel quality, MediaCapture? sharedMediaCapture = null)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
            throw new InvalidOperationException("A DirectShowFrameSource can only be started once");

        var moniker = camera.DirectShowMoniker;
        if (string.IsNullOrEmpty(moniker))
            throw new InvalidOperationException($"DirectShow camera '{camera.Name}' has no moniker");

        Interlocked.Exchange(ref _isCapturing, 1);

        _frameClock = new(ClockOverride);
        _cameraName = camera.Name;
        _logger.LogInformation("Starting DirectShow capture: {Camera} ({Moniker})", camera.Name, moniker);
        return StartCoreAsync(moniker);
    }

    private async Task StartCoreAsync(string moniker)
    {
        SharedCaptureRegistry<DirectShowCaptureGraph>.Lease lease;
        try
        {
            lease = await DirectShowCaptureGraph.Registry.AcquireAsync(
                moniker,
                () => DirectShowCaptureGraph.Build(moniker, _cameraName, _logger),
                IsDelivering).ConfigureAwait(false);
        }
        catch
        {
            // A graph that fails to build must not leave _isCapturing stuck true while the caller sees the failure.
            Interlocked.Exchange(ref _isCapturing, 0);
            throw;
        }

        var graph = lease.Capture;
        if (lease.Joined)
            _logger.LogInformation("Sharing the running DirectShow capture of '{Camera}' ({Users} consumers)",
                _cameraName, DirectShowCaptureGraph.Registry.UsersOf(moniker));

        int outW, outH;
        lock (_lock)
        {
            if (_stopTask is not null) { outW = outH = 0; }   // StopCaptureAsync won the race
            else
            {
                _width = graph.Width;
                _height = graph.Height;
                _pixel = graph.Pixel;
                _scale = _maxPreviewHeight > 0 && _height > _maxPreviewHeight
                    ? Math.Max(1, (int)Math.Ceiling(_height / (double)_maxPreviewHeight))
                    : 1;
                outW = _outW = _width / _scale;
                outH = _outH = _height / _scale;
                _bgra = new byte[outW * outH * 4];
                Resolution = (outW, outH);

                lock (_qLock) { _delivering = true; }
                _deliveryThread = new Thread(DeliveryLoop) { IsBackground = true, Name = "DShowFrameDelivery" };
                _deliveryThread.Start();

                _lease = lease;
                graph.Attach(_sink);
            }
        }

        if (outW == 0)
        {
            _ = lease.ReleaseAsync();
            throw new OperationCanceledException($"DirectShow capture of '{_cameraName}' was stopped while starting");
        }

        _logger.LogInformation("DirectShow capture started: {W}x{H} (native {NW}x{NH}) {Pixel}",
            outW, outH, graph.Width, graph.Height, graph.Pixel);
    }

    private bool IsDelivering(DirectShowCaptureGraph graph)
    {
        if (graph.IsDelivering()) return true;
        _logger.LogWarning("The running DirectShow capture of '{Camera}' has delivered nothing for {Seconds:F0}s; building a new one",
            _cameraName, DirectShowCaptureGraph.StaleAfter.TotalSeconds);
        return false;
    }

    // ── DirectShow thread: copy the native buffer aside, never convert here ───────────────────────

    /// <summary>
    /// The sample buffer is only valid for the duration of the callback, so it is copied into a pooled array
    /// and queued. Conversion happens on the delivery thread so the graph's streaming thread is not held up.
    /// </summary>
    private void EnqueueFrame(IntPtr pBuffer, int len, long? sampleTimeTicks, long arrivalTicks)
    {
        if (Volatile.Read(ref _isCapturing) == 0 || len <= 0) return;
        if (FrameCaptured == null) return;

        byte[]? buf;
        lock (_qLock) { buf = _bufferPool.Count > 0 ? _bufferPool.Pop() : new byte[len]; }
        if (buf.Length < len) buf = new byte[len];
        Marshal.Copy(pBuffer, buf, 0, len);

        lock (_qLock)
        {
            if (!_delivering)
            {
                _bufferPool.Push(buf);         // stopping — don't queue, don't grow the pool
                return;
            }
            // Keep the NEWEST frames: under load the recipient needs current video, not a backlog.
            if (_queue.Count >= MaxQueuedFrames) _bufferPool.Push(_queue.Dequeue().Native);
            _queue.Enqueue(new QueuedFrame(buf, len, sampleTimeTicks, arrivalTicks));
            Monitor.Pulse(_qLock);
        }
    }

    private void DeliveryLoop()
    {
        while (true)
        {
            QueuedFrame frame;
            lock (_qLock)
            {
                while (_delivering && _queue.Count == 0) Monitor.Wait(_qLock);
                if (_queue.Count == 0) return;               // no longer delivering and fully drained
                frame = _queue.Dequeue();
            }

            try { DeliverFrame(frame); }
            catch (Exception ex) { _logger.LogWarning(ex, "DirectShow frame delivery threw"); }

            lock (_qLock) { _bufferPool.Push(frame.Native); }  // recycle; Clear on stop handles the drop path
        }
    }

    /// <summary>
    /// Converts on the delivery thread, so a slow consumer slows delivery rather than the graph. The BGRA buffer
    /// is reused from frame to frame: <c>SoftwareBitmap.CreateCopyFromBuffer</c> copies it, and the next frame
    /// does not convert until this returns.
    /// </summary>
    private unsafe void DeliverFrame(QueuedFrame frame)
    {
        int w, h, scale, outW, outH;
        DirectShowPixel pixel;
        byte[]? bgra;
        lock (_lock)
        {
            w = _width; h = _height; scale = _scale;
            outW = _outW; outH = _outH; pixel = _pixel; bgra = _bgra;
        }
        if (w <= 0 || h <= 0 || outW <= 0 || outH <= 0 || pixel == DirectShowPixel.Unknown || bgra is null) return;

        var need = pixel switch
        {
            DirectShowPixel.NV12 => w * h * 3 / 2,
            DirectShowPixel.YUY2 => w * h * 2,
            DirectShowPixel.RGB24 => w * h * 3,
            _ => w * h * 4,
        };
        if (frame.Len < need) return;

        var ev = FrameCaptured;
        if (ev == null) return;

        fixed (byte* s = frame.Native)
        fixed (byte* d = bgra)
        {
            switch (pixel)
            {
                case DirectShowPixel.NV12:  ConvertNV12(s, d, w, h, outW, outH, scale); break;
                case DirectShowPixel.YUY2:  ConvertYUY2(s, d, w, outW, outH, scale); break;
                case DirectShowPixel.RGB24: ConvertRgb(s, d, w, h, outW, outH, scale, 3); break;
                case DirectShowPixel.RGB32: ConvertRgb(s, d, w, h, outW, outH, scale, 4); break;
            }
        }

        var bitmap = SoftwareBitmap.CreateCopyFromBuffer(bgra.AsBuffer(), BitmapPixelFormat.Bgra8, outW, outH);
        var t = NextMonotonicTimestamp(frame.Ticks, frame.ArrivalTicks);

        LogFrameDiagnostics(frame.Ticks, frame.ArrivalTicks, t);

        try
        {
            ev(this, new CameraFrameData
            {
                SoftwareBitmap = bitmap,
                SystemRelativeTime = t,
                Duration = TimeSpan.Zero,
                Width = outW,
                Height = outH,
            });
        }
        catch (Exception ex) { MarkFailed(ex); }
        finally { bitmap.Dispose(); }
    }

    private void LogFrameDiagnostics(long? sampleTimeTicks, long arrivalTicks, TimeSpan emitted)
    {
        var count = ++_frameCount;
        var wallGapMs = _prevArrivalTicks > 0 ? (arrivalTicks - _prevArrivalTicks) / (double)TimeSpan.TicksPerMillisecond : 0.0;
        var lagMs = (Stopwatch.GetElapsedTime(0).Ticks - arrivalTicks) / (double)TimeSpan.TicksPerMillisecond;

        // The gap between device timestamps, when the sample carries one.
        double? tsGapMs = null;
        if (sampleTimeTicks is { } ticks)
        {
            if (_havePrevSample) tsGapMs = (ticks - _prevSampleTicks) / (double)TimeSpan.TicksPerMillisecond;
            _prevSampleTicks = ticks;
            _havePrevSample = true;
        }
        _prevArrivalTicks = arrivalTicks;

        var isGap = wallGapMs > StallWallClockGapMs && count > 1;
        if (!isGap && count > InitialFrameLogCount && count % PeriodicFrameLogModulus != 0) return;

        var ts = sampleTimeTicks is { } t ? (t / (double)TimeSpan.TicksPerMillisecond).ToString("F1") : "none";
        var tsGap = tsGapMs?.ToString("F1") ?? "n/a";
        if (isGap)
            _logger.LogWarning("DirectShow camera gap! frame {Count}: wallGap={WallGapMs:F1}ms, tsGap={TsGap}ms, rawPts={RawMs}ms, emitted={EmittedMs:F1}ms, lag={LagMs:F1}ms",
                count, wallGapMs, tsGap, ts, emitted.TotalMilliseconds, lagMs);
        else
            _logger.LogInformation("DirectShow camera frame {Count}: wallGap={WallGapMs:F1}ms, tsGap={TsGap}ms, rawPts={RawMs}ms, emitted={EmittedMs:F1}ms, lag={LagMs:F1}ms",
                count, wallGapMs, tsGap, ts, emitted.TotalMilliseconds, lagMs);
    }

    /// <summary>
    /// Maps a sample to its emitted timestamp through the frame clock, which decides whether the device's own
    /// timestamps or the arrival time are used. That decision is logged once, when it is made.
    /// </summary>
    private TimeSpan NextMonotonicTimestamp(long? sampleTimeTicks, long arrivalTicks)
    {
        var ticks = _frameClock.Next(arrivalTicks, sampleTimeTicks);

        if (_frameClock.TakeDecision() is { } decision)
            LogClockDecision(decision);

        return TimeSpan.FromTicks(ticks);
    }

    /// <summary>
    /// Logged once, when the decision is made. A device whose timestamps are missing or do not advance is
    /// logged at Information; a clock rejected for any other reason is logged at Warning.
    /// </summary>
    private void LogClockDecision(ClockDecision decision)
    {
        if (decision.Overridden)
        {
            _logger.LogWarning("Camera clock OVERRIDDEN for '{Camera}': validation skipped, pinned to {Mode}{Note}. Clear it with `melrilia config delete cameraclock`.",
                _cameraName, decision.Pinned, decision.Pinned == CameraClockMode.DeviceSystemRelative && !decision.TrustsDevice
                    ? " (device stamps no timestamps, using arrival anyway)" : "");
            return;
        }

        var verdict = decision.Verdict;
        if (verdict.Trusted)
        {
            _logger.LogInformation("Camera clock VALIDATED for '{Camera}' — using the device's timestamps. samples={Samples}, observed={Observed:F2}s, rate={Rate:F4}x wall clock, offsetSpread={Spread:F1}ms",
                _cameraName, verdict.Samples, verdict.ObservedSeconds, verdict.RateRatio, verdict.OffsetSpreadMs);
        }
        else
        {
            var benign = verdict.Rejection is ClockRejection.Unstamped or ClockRejection.NotAdvancing;
            _logger.Log(benign ? LogLevel.Information : LogLevel.Warning,
                "Camera clock REJECTED for '{Camera}' ({Reason}) — timing frames on arrival instead. {Explain} samples={Samples}, observed={Observed:F2}s, rate={Rate:F4}x wall clock (tolerance {RateTol:P0}), offsetSpread={Spread:F1}ms (tolerance {SpreadTol:F0}ms). Video stays in sync with audio; frame pacing carries a few ms of delivery jitter.",
                _cameraName, verdict.Rejection,
                ExplainRejection(verdict.Rejection), verdict.Samples, verdict.ObservedSeconds, verdict.RateRatio,
                CameraClockValidator.MaxRateDeviation, verdict.OffsetSpreadMs, CameraClockValidator.MaxOffsetSpread.TotalMilliseconds);
        }
    }

    private static string ExplainRejection(ClockRejection reason) => reason switch
    {
        ClockRejection.Unstamped => "The device stamps no presentation time at all.",
        ClockRejection.NotAdvancing => "Its timestamps stopped advancing or jumped backwards.",
        ClockRejection.RateMismatch => "Its clock ran at a different rate from real time — it drifts, or it skipped a gap without accounting for it.",
        ClockRejection.ErraticOffset => "Its timestamps kept moving relative to when frames actually arrived.",
        ClockRejection.NotEnoughSamples => "The device delivered too few frames to judge its clock.",
        _ => "",
    };

    private void MarkFailed(Exception ex)
    {
        _logger.LogError(ex, "DirectShow FrameCaptured consumer threw");
        CaptureFailed?.Invoke(this, ex);
        _ = Task.Run(StopCaptureAsync);
    }

    // ── Teardown ──────────────────────────────────────────────────────

    public Task StopCaptureAsync()
    {
        SharedCaptureRegistry<DirectShowCaptureGraph>.Lease? lease;
        Thread? delivery;
        lock (_lock)
        {
            if (_stopTask is not null) return _stopTask;                       // idempotent
            if (Interlocked.Exchange(ref _isCapturing, 0) == 0) return Task.CompletedTask;

            lease = _lease; _lease = null;
            delivery = _deliveryThread;

            _stopTask = Task.Run(() => StopCoreAsync(lease, delivery));
        }

        _logger.LogInformation("Stopping DirectShow capture");
        return _stopTask;
    }

    private async Task StopCoreAsync(SharedCaptureRegistry<DirectShowCaptureGraph>.Lease? lease, Thread? delivery)
    {
        try
        {
            if (lease is not null)
            {
                lease.Capture.Detach(_sink);
                if (!await lease.ReleaseAsync().ConfigureAwait(false))
                    _logger.LogError("DirectShow teardown did not complete within {Timeout:F0}s (device likely removed) — abandoning",
                        DirectShowCaptureGraph.StopTimeout.TotalSeconds);
            }

            var drained = StopDelivery(delivery);
            lock (_lock) { _bgra = null; }

            // A camera whose clock never reached a decision ran the whole capture on arrival timestamps. Say so
            // once, but only after delivery has drained, since the delivery thread feeds the frame clock until then.
            if (drained && delivery is not null && !_frameClock.HasDecided)
            {
                var verdict = _frameClock.FinishValidation();
                _logger.LogInformation("Camera clock never validated for '{Camera}' ({Reason}) — the capture ran on arrival timestamps throughout. samples={Samples}, observed={Observed:F2}s, rate={Rate:F4}, offsetSpread={Spread:F1}ms",
                    _cameraName, verdict.Rejection, verdict.Samples, verdict.ObservedSeconds, verdict.RateRatio, verdict.OffsetSpreadMs);
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "DirectShow capture stop threw"); }
    }

    /// <summary>
    /// Ends delivery and reports whether the delivery thread actually drained. A thread still alive after the
    /// join (a consumer wedged inside FrameCaptured) may still be feeding the frame clock.
    /// </summary>
    private bool StopDelivery(Thread? delivery)
    {
        var drained = true;
        lock (_qLock)
        {
            _delivering = false;                  // EnqueueFrame/DeliveryLoop see this under the same lock
            Monitor.PulseAll(_qLock);
        }

        if (delivery is not null)
        {
            // Bounded: a wedged consumer inside FrameCaptured must not hang teardown. If it is still blocked
            // it owns those buffers; the thread is background and exits once it returns.
            try { drained = delivery.Join(TimeSpan.FromSeconds(2)); }
            catch { }
        }

        // Drop anything still queued along with the pool.
        lock (_qLock)
        {
            _queue.Clear();
            _bufferPool.Clear();
        }

        return drained;
    }

    public async ValueTask DisposeAsync() => await StopCaptureAsync();

    // ── Delivery queueing ─────────────────────────────────────────────
    //
    // Frames arrive on the DirectShow sample-delivery thread. They are copied straight into one of a
    // bounded pool of native-format byte arrays and handed to a dedicated delivery thread, which does the
    // conversion (YUY2/NV12/RGB24/RGB32 -> BGRA at the capped output size). Keeping the conversion off the
    // sample-delivery thread means a slow consumer slows frame delivery to that consumer rather than
    // stalling the sample-delivery thread.

    private readonly struct QueuedFrame
    {
        public readonly byte[] Native;
        public readonly int Len;
        public readonly long? Ticks;
        public readonly long ArrivalTicks;

        public QueuedFrame(byte[] native, int len, long? ticks, long arrivalTicks)
        {
            Native = native;
            Len = len;
            Ticks = ticks;
            ArrivalTicks = arrivalTicks;
        }
    }

    // Bounded queue: when it is full, the oldest queued frame is dropped to make room for the new one.
    private const int MaxQueuedFrames = 3;
    private Thread? _deliveryThread;
    private bool _delivering;

    /// <summary>Bounded pool of whole native frame buffers. The producer pops/allocates a free buffer, the
    /// delivery thread pushes it back once converted, so the pool grows to the high-water queue depth (a
    /// handful of buffers) and stops allocating.</summary>
    private readonly object _qLock = new();
    private readonly Queue<QueuedFrame> _queue = new();
    private readonly Stack<byte[]> _bufferPool = new();

    private readonly Sink _sink;

    private sealed class Sink : IDirectShowSampleSink
    {
        private readonly DirectShowFrameSource _owner;

        public Sink(DirectShowFrameSource owner) => _owner = owner;

        public void OnSample(nint buffer, int length, long? sampleTicks, long arrivalTicks)
            => _owner.EnqueueFrame(buffer, length, sampleTicks, arrivalTicks);
    }

    // ── Conversion (fixed-point math, operating off the copied buffer) ─

    private static unsafe void ConvertNV12(byte* src, byte* dst, int srcW, int srcH, int outW, int outH, int scale)
    {
        var yPlane = src;
        var uvPlane = src + srcW * srcH;
        for (var oy = 0; oy < outH; oy++)
        {
            var sy = oy * scale;
            var yRow = yPlane + sy * srcW;
            var uvRow = uvPlane + (sy >> 1) * srcW;
            var d = dst + oy * outW * 4;
            for (var ox = 0; ox < outW; ox++, d += 4)
            {
                var sx = ox * scale;
                var c = 298 * (yRow[sx] - 16);
                var uv = uvRow + (sx & ~1);
                int dd = uv[0] - 128, ee = uv[1] - 128;
                d[0] = Clamp((c + 516 * dd + 128) >> 8);
                d[1] = Clamp((c - 100 * dd - 208 * ee + 128) >> 8);
                d[2] = Clamp((c + 409 * ee + 128) >> 8);
                d[3] = 255;
            }
        }
    }

    private static unsafe void ConvertYUY2(byte* src, byte* dst, int srcW, int outW, int outH, int scale)
    {
        for (var oy = 0; oy < outH; oy++)
        {
            var row = src + oy * scale * srcW * 2;
            var d = dst + oy * outW * 4;
            for (var ox = 0; ox < outW; ox++, d += 4)
            {
                var sx = ox * scale;
                var p = row + (sx & ~1) * 2;
                int dd = p[1] - 128, ee = p[3] - 128;
                var c = 298 * (row[sx * 2] - 16);
                d[0] = Clamp((c + 516 * dd + 128) >> 8);
                d[1] = Clamp((c - 100 * dd - 208 * ee + 128) >> 8);
                d[2] = Clamp((c + 409 * ee + 128) >> 8);
                d[3] = 255;
            }
        }
    }

    private static unsafe void ConvertRgb(byte* src, byte* dst, int srcW, int srcH, int outW, int outH, int scale, int bpp)
    {
        var stride = srcW * bpp;
        for (var oy = 0; oy < outH; oy++)
        {
            var row = src + (srcH - 1 - oy * scale) * stride;
            var d = dst + oy * outW * 4;
            for (var ox = 0; ox < outW; ox++, d += 4)
            {
                var p = row + ox * scale * bpp;
                d[0] = p[0]; d[1] = p[1]; d[2] = p[2]; d[3] = 255;
            }
        }
    }

    private static byte Clamp(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

}
