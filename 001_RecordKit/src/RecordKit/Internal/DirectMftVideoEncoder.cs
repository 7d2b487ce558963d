using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using RecordKit.Internal.Interop;

namespace RecordKit.Internal;

/// <summary>
/// Direct Media Foundation Transform (MFT) encoder pipeline.
/// Sync MFTs are driven with ProcessInput → ProcessOutput in a loop; async MFTs
/// are driven by their NeedInput / HaveOutput events.
/// Worker thread follows COM-safe activation (MTA init + per-thread RCW).
/// </summary>
public sealed class DirectMftVideoEncoder : IDisposable, IVideoEncoderPipeline
{
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly Stream _muxerOutput;
    private readonly int _inputWidth;
    private readonly int _inputHeight;
    private readonly int _outputWidth;
    private readonly int _outputHeight;
    private readonly int _fps;
    private readonly Action<byte[]> _returnBuffer;

    private readonly Thread _workerThread;
    /// <summary>
    /// This gives five frames of slack between capture and encoder. When it is full, WriteFrame
    /// evicts the oldest frame instead of blocking.
    /// </summary>
    private readonly BlockingCollection<FrameWorkItem> _frameQueue = new(boundedCapacity: 5);
    /// <summary>
    /// InitializeAsync, FinalizeAsync and EndRecording block their callers while five actions are
    /// pending.
    /// </summary>
    private readonly BlockingCollection<Action> _actionQueue = new(boundedCapacity: 5);

    private volatile bool _disposed;
    private long _firstTimestampTicks = -1;
    private long _lastSubmittedPtsTicks = -1;
    private IMFTransform? _encoder;
    private FragmentedMp4Muxer? _muxer;
    /// <summary>
    /// Receives BeginGetEvent completions, with one Invoke per armed request. It holds a strong
    /// reference to the encoder.
    /// </summary>
    private sealed class MfAsyncCallback : IMFAsyncCallback
    {
        private readonly DirectMftVideoEncoder _owner;
        public MfAsyncCallback(DirectMftVideoEncoder owner) { _owner = owner; }

        public int GetParameters(out uint pdwFlags, out uint pdwQueue)
        {
            pdwFlags = 0;
            pdwQueue = 0;
            // E_NOTIMPL tells Media Foundation to use its default work queue and flags for this
            // callback.
            return unchecked((int)0x80004001); // E_NOTIMPL
        }

        public int Invoke(nint pAsyncResult)
        {
            // Invoke runs on a Media Foundation work-queue thread, not on the worker. The lock
            // serializes it with FeedFrameAsync's ProcessInput and with ReleaseEncoder. Monitor
            // locks are re-entrant, so DrainOneAsyncOutput and FailRecording can take the lock
            // again inside this call.
            try { lock (_owner._processLock) _owner.OnAsyncEvent(pAsyncResult); }
            catch { /* never throw into MF runtime */ }
            return MediaFoundationInterop.S_OK;
        }
    }

    // Reusable NV12 output buffer (allocated once, reused per frame)
    private byte[]? _nv12Buffer;

    // Device manager for hardware MFT (wraps D3D11 device)
    private nint _d3dDevice;
    private IMFDXGIDeviceManager? _deviceManager;

    // Stream IDs and output buffer info
    private uint _inputStreamId;
    private uint _outputStreamId;
    private bool _outputProvidesSamples;
    private uint _outputBufferSize;

    // MFT message constants
    private const uint MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
    private const uint MFT_MESSAGE_NOTIFY_END_STREAMING = 0x10000001;
    private const uint MFT_MESSAGE_NOTIFY_END_OF_STREAM = 0x10000002;
    private const uint MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;
    private const uint MFT_MESSAGE_COMMAND_DRAIN = 1;

    // MFT_OUTPUT_STREAM_FLAGS
    private const uint MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x100;

    // Error codes
    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    private const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    private const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);

    // NV12 subtype GUID
    private static readonly Guid MFVideoFormat_NV12 = new("3231564E-0000-0010-8000-00AA00389B71");

    // Stats
    private int _frameCount;
    private int _droppedFrames;
    private int _sizeMismatchReported;

    public int DroppedFrames => _droppedFrames;
    public int SampleCount => _muxer?.SampleCount ?? 0;
    /// <summary>
    /// This is a snapshot; the queue can fill before the caller's WriteFrame, which then evicts.
    /// </summary>
    public bool CanAcceptFrame => !_disposed && _frameQueue.Count < _frameQueue.BoundedCapacity;

    public event EventHandler<RecordingFailedEventArgs>? RecordingFailed;
    public event EventHandler<RecordingEndedEventArgs>? RecordingEnded;

    // Periodic stats logging (every 5 s on the worker thread).
    // "Captured vs encoded" is the single most useful pair to see whether the
    // encoder is keeping up or silently dropping frames.
    private const int StatsIntervalMs = 5000;
    private long _lastStatsMs = 0L;
    private int _frameCountAtLastStats;
    private int _droppedAtLastStats;
    private int _keyframeCountAtLastStats;
    private int _samplesAtLastStats;

    // Back-pressure burst tracking — we log a single line when the encoder
    // starts dropping, and another when it clears, instead of one line per drop.
    private long _dropBurstStartMs; // 0 = no active burst
    private int _dropBurstStartCount;

    // Keyframe sizing diagnostics — an IDR of only a few hundred bytes means
    // the encoder emitted a blank keyframe, which breaks seek/scrub on seal.
    private int _keyframeCount;
    private int _firstKeyframeBytes = -1;
    private int _smallestKeyframeBytes = int.MaxValue;

    private readonly object _processLock = new();

    // Async MFT state
    private bool _isAsync;
    private nint _eventGenerator;        // IMFMediaEventGenerator (raw COM)
    private MfAsyncCallback? _asyncCallback;
    private int _pendingNeedInput;       // outstanding NeedInput events not yet fed
    private readonly ManualResetEventSlim _drainComplete = new(initialState: false);

    // Exposed to the session layer. `true` when the activated MFT carries an
    // MFT_ENUM_HARDWARE_URL_Attribute (GPU encoder).
    public bool IsHardwareEncoder { get; private set; }

    // Delegate types used to invoke IMFMediaEvent / IMFMediaEventGenerator
    // methods directly through the COM vtable instead of through an RCW.
    //
    // IMFMediaEventGenerator vtable:
    //   [0-2] IUnknown (QI/ADDREF/RELEASE)
    //   [3]   GetEvent
    //   [4]   BeginGetEvent
    //   [5]   EndGetEvent
    //   [6]   QueueEvent
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int BeginGetEventDelegate(nint self, nint pCallback, nint punkState);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EndGetEventDelegate(nint self, nint pAsyncResult, out nint ppEvent);

    // IMFMediaEvent vtable:
    //   [0-2]  IUnknown
    //   [3-32] IMFAttributes
    //   [33]   GetType
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MediaEventGetTypeDelegate(nint self, out uint pmet);

    public DirectMftVideoEncoder(
        Microsoft.Extensions.Logging.ILogger logger, Stream muxerOutput, int inputWidth, int inputHeight,
        int outputWidth, int outputHeight, int fps = 30,
        Action<byte[]>? returnBuffer = null, nint d3dDevice = default)
    {
        _logger = logger;
        _muxerOutput = muxerOutput;
        _inputWidth = inputWidth;
        _inputHeight = inputHeight;
        _outputWidth = outputWidth;
        _outputHeight = outputHeight;
        _fps = fps;
        // Null is allowed here because every use goes through ?.Invoke.
        _returnBuffer = returnBuffer!;
        _d3dDevice = d3dDevice;

        // The AddRef keeps the device alive for this object's lifetime; the matching Release is in
        // Dispose.
        if (_d3dDevice != nint.Zero)
            Marshal.AddRef(_d3dDevice);

        // The worker starts at once but encodes nothing until the InitializeAsync action runs.
        // Frames it dequeues while _encoder is null are released without being counted as dropped.
        _workerThread = new Thread(WorkerLoop)
        {
            Name = "DirectMftVideoEncoderWorker",
            IsBackground = true
        };
        // The apartment state must be set before Start, because setting it on a started thread
        // throws.
        _workerThread.SetApartmentState(ApartmentState.MTA);
        _workerThread.Start();
    }

    /// <summary>
    /// Picks a bitrate that is appropriate for the camera use case (low
    /// quality requirement, typical webcam resolutions).
    /// </summary>
    public static uint PickCameraBitrate(int outputWidth, int outputHeight)
    {
        // long avoids int overflow of width × height. Thresholds compare pixels per frame; the
        // px/s figures assume 30 fps.
        long pixels = (long)outputWidth * outputHeight;
        // 640×360:     6.9M px/s → ~1.5 Mbps
        // 1280×720:   27.6M px/s → ~5 Mbps
        // 1920×1080:  62.2M px/s → ~10 Mbps
        // 2560×1440:  110M px/s → ~20 Mbps
        // 3840×2160:  248M px/s → ~40 Mbps
        if (pixels <= 640L * 360L) return 1_500_000;
        if (pixels <= 1280L * 720L) return 5_000_000;
        if (pixels <= 1920L * 1080L) return 10_000_000;
        if (pixels <= 2560L * 1440L) return 20_000_000;
        return 40_000_000;
    }

    /// <summary>
    /// Picks a bitrate that is appropriate for the screen use case: UI
    /// content has sharp edges and medium motion.
    /// </summary>
    public static uint PickScreenBitrate(int outputWidth, int outputHeight)
    {
        long pixels = (long)outputWidth * outputHeight;
        // Below 720p, screen capture still gets 6 Mbps; there is no lower tier.
        if (pixels <= 1280L * 720L) return 6_000_000;
        if (pixels <= 1920L * 1080L) return 12_000_000;
        if (pixels <= 2560L * 1440L) return 24_000_000;
        return 50_000_000;
    }

    public Task InitializeAsync(uint bitrate)
    {
        // RunContinuationsAsynchronously keeps awaiting code off the worker thread. Otherwise
        // SetResult would run the continuation inline and stall encoding.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Add blocks while five actions are pending, and it throws once Dispose has called
        // CompleteAdding.
        _actionQueue.Add(() => { try { InitializeInternal(bitrate); tcs.SetResult(); } catch (Exception ex) { tcs.SetException(ex); } });
        return tcs.Task;
    }

    /// <summary>
    /// On a false return, bgraData is returned (when returnAfterUse is set) and onConsumed runs
    /// before this method returns. On true, the worker does both after encoding or dropping the
    /// frame. dataLength must equal inputWidth × inputHeight × 4.
    /// </summary>
    public bool WriteFrame(byte[] bgraData, int dataLength, long timestampTicks, bool returnAfterUse = true, Action? onConsumed = null)
    {
        if (_disposed)
        {
            if (returnAfterUse) _returnBuffer?.Invoke(bgraData);
            onConsumed?.Invoke();
            return false;
        }

        // BGRA is 4 bytes per pixel, so a 1920×1080 input expects 8,294,400 bytes. A mismatch is
        // logged once but every such frame is counted as dropped.
        var expectedLength = _inputWidth * _inputHeight * 4;
        if (dataLength != expectedLength)
        {
            if (Interlocked.CompareExchange(ref _sizeMismatchReported, 1, 0) == 0)
            {
                _logger.LogError(
                    "DirectMftVideoEncoder: frame buffer is {Actual} bytes but encoder expects {Expected} for input {IW}x{IH}. Capture source and encoder disagree on frame size — all frames will be dropped.",
                    dataLength, expectedLength, _inputWidth, _inputHeight);
            }
            Interlocked.Increment(ref _droppedFrames);
            if (returnAfterUse) _returnBuffer?.Invoke(bgraData);
            onConsumed?.Invoke();
            return false;
        }

        if (!EnqueueOrEvictOldest(new FrameWorkItem(bgraData, dataLength, timestampTicks, returnAfterUse, null, null, onConsumed)))
        {
            if (returnAfterUse) _returnBuffer?.Invoke(bgraData);
            onConsumed?.Invoke();
            return false;
        }

        return true;
    }

    /// <summary>
    /// On a false return the sample goes to onRelease, or is released here if there is no callback.
    /// On true the worker does the same after ProcessInput.
    /// </summary>
    public bool WriteFrame(IMFSample sample, long timestampTicks, Action<IMFSample>? onRelease = null)
    {
        if (_disposed)
        {
            if (onRelease is not null) onRelease(sample);
            else { try { Marshal.ReleaseComObject(sample); } catch { } }
            return false;
        }

        if (!EnqueueOrEvictOldest(new FrameWorkItem(null, 0, timestampTicks, false, sample, onRelease)))
        {
            if (onRelease is not null) onRelease(sample);
            else { try { Marshal.ReleaseComObject(sample); } catch { } }
            return false;
        }

        return true;
    }

    /// <summary>
    /// Non-blocking enqueue that keeps the most recent captures by evicting
    /// the oldest PENDING frame instead of dropping the new one.
    /// </summary>
    private bool EnqueueOrEvictOldest(FrameWorkItem newItem)
    {
        // TryAdd with no timeout never blocks the capture thread.
        if (_frameQueue.TryAdd(newItem))
            return true;

        // Queue full. Pop up to N oldest pending frames and release their
        // buffers so the freshly captured frame has room. N is capped so a
        // pathological state (e.g. encoder fully stuck) doesn't loop forever;
        // if we can't evict anything and still can't add, we drop the new frame.
        const int maxEvictAttempts = 4;
        for (int attempt = 0; attempt < maxEvictAttempts; attempt++)
        {
            if (!_frameQueue.TryTake(out var oldest))
            {
                // Someone else emptied the queue between our TryAdd and TryTake.
                // One more attempt.
                if (_frameQueue.TryAdd(newItem))
                    return true;
                continue;
            }

            // Each evicted frame counts as one drop, so a single call can add up to five: four
            // evictions plus the final drop of the new frame.
            var drops = Interlocked.Increment(ref _droppedFrames);
            ReleaseFrameWorkItem(oldest);

            // If this is the first drop of a new burst, remember it and log
            // once so operators can see "encoder fell behind at time X" without
            // being drowned by per-frame warnings.
            LogDropBurstStart(drops);

            if (_frameQueue.TryAdd(newItem))
                return true;
        }

        var finalDrops = Interlocked.Increment(ref _droppedFrames);
        LogDropBurstStart(finalDrops);
        return false;
    }

    private void LogDropBurstStart(int totalDropped)
    {
        // CompareExchange: only the first thread in a new burst writes the
        // start-time; the worker thread clears it when the queue has room again.
        if (Interlocked.CompareExchange(ref _dropBurstStartMs, Environment.TickCount64, 0L) == 0L)
        {
            // For example, if the total is 11 after this drop, the start count is 10; if the total
            // is 25 when the burst ends, the summary reports 15.
            _dropBurstStartCount = totalDropped - 1; // "-1" because this drop already counted
            _logger.LogWarning(
                "Encoder queue full — evicting oldest queued frames so the encoder processes recent captures (queue={Queue}/{Cap}, total dropped so far={Total})",
                _frameQueue.Count, _frameQueue.BoundedCapacity, totalDropped);
        }
    }

    public Task FinalizeAsync()
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _actionQueue.Add(() => { try { FinalizeInternal(); tcs.SetResult(); } catch (Exception ex) { tcs.SetException(ex); } });
        return tcs.Task;
    }

    private void WorkerLoop()
    {
        // MFStartup and MFShutdown bracket the thread, so every Media Foundation object this
        // thread creates must be released before the finally reaches MFShutdown.
        MediaFoundationInterop.MFStartup(MediaFoundationInterop.MF_VERSION, MediaFoundationInterop.MFSTARTUP_FULL);
        try
        {
            while (true)
            {
                LogPeriodicStatsIfDue();

                // Drain any queued actions first (high priority — Initialize must run before frames).
                while (_actionQueue.TryTake(out var action))
                {
                    // Actions complete their own task. This catch handles throws outside that,
                    // such as an exception from a RecordingEnded handler.
                    try { action(); }
                    catch (Exception ex) { _logger.LogError(ex, "DirectMftVideoEncoder action error"); }
                }

                // Async MFT: only feed a frame once the MFT has signalled NeedInput;
                // otherwise sleep briefly and re-check.
                if (_isAsync && Volatile.Read(ref _pendingNeedInput) == 0)
                {
                    // IsCompleted needs both CompleteAdding and an empty queue. _actionQueue is
                    // completed only by Dispose, so the loop cannot end before that.
                    if (_frameQueue.IsCompleted && _actionQueue.IsCompleted)
                        break;
                    Thread.Sleep(2);
                    continue;
                }

                // The 10 ms timeout lets the loop return to queued actions and the stats check
                // while no frames arrive.
                if (_frameQueue.TryTake(out var frame, millisecondsTimeout: 10))
                {
                    if (_isAsync)
                    {
                        // Consume one NeedInput before feeding
                        Interlocked.Decrement(ref _pendingNeedInput);
                        try { FeedFrameAsync(frame); }
                        catch (IOException ioEx)
                        {
                            // After FailRecording the encoder and muxer are null and _isAsync is
                            // false. Later frames take the sync path and are released unencoded.
                            FailRecording(ioEx, "Muxer write failed (async)");
                            continue;
                        }
                        catch (COMException comEx) when (IsFatalEncoderHResult(comEx.HResult))
                        {
                            FailRecording(comEx, $"Async encoder MFT lost device (HRESULT 0x{comEx.HResult:X8})");
                            continue;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "DirectMftVideoEncoder async frame error");
                        }
                    }
                    else
                    {
                        try { WriteFrameInternal(frame); }
                        catch (IOException ioEx)
                        {
                            FailRecording(ioEx, "Muxer write failed");
                            continue;
                        }
                        catch (COMException comEx) when (IsFatalEncoderHResult(comEx.HResult))
                        {
                            FailRecording(comEx, $"Encoder MFT lost device (HRESULT 0x{comEx.HResult:X8})");
                            continue;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "DirectMftVideoEncoder frame error");
                        }
                    }
                }
                else if (_frameQueue.IsCompleted && _actionQueue.IsCompleted)
                {
                    break;
                }
            }
        }
        catch (ObjectDisposedException) { /* Normal during disposal when BlockingCollection is disposed while worker thread exits */ }
        finally
        {
            // An encoder still held here (disposed without FinalizeAsync) is released before MFShutdown.
            ReleaseEncoder();
            // Release device manager on the worker thread
            if (_deviceManager != null)
            {
                // The device manager is released on the thread that created it, before MFShutdown
                // below.
                try { Marshal.ReleaseComObject(_deviceManager); } catch { }
                _deviceManager = null;
            }
            MediaFoundationInterop.MFShutdown();
        }
    }

    /// <summary>
    /// Emits a single-line stats summary on the worker thread whenever
    /// StatsIntervalMs has elapsed since the last emission. Cheap — just
    /// a couple of reads and a comparison — so it's safe to
    /// call on every worker loop iteration.
    /// </summary>
    private void LogPeriodicStatsIfDue()
    {
        var now = Environment.TickCount64;

        // First call — prime the clock so we don't emit an empty "0 frames"
        // line as the very first log output. Next call in StatsIntervalMs.
        if (_lastStatsMs == 0)
        {
            _lastStatsMs = now;
            return;
        }

        var elapsed = now - _lastStatsMs;
        if (elapsed < StatsIntervalMs)
            return;

        var frames = _frameCount;
        var dropped = _droppedFrames;
        var keyframes = _keyframeCount;
        var samples = _muxer?.SampleCount ?? 0;
        var queueDepth = _frameQueue.Count;

        // Deltas let operators see "how fast are we encoding right now"
        // instead of having to diff absolute counters themselves.
        var deltaFrames = frames - _frameCountAtLastStats;
        var deltaDropped = dropped - _droppedAtLastStats;
        var deltaKeyframes = keyframes - _keyframeCountAtLastStats;
        var deltaSamples = samples - _samplesAtLastStats;

        if (deltaFrames > 0 || deltaDropped > 0 || deltaSamples > 0)
        {
            // For example, 150 new frames over 5,000 ms gives 30.0 fps. An interval with no input,
            // output or drops logs nothing.
            var inFps = deltaFrames * 1000.0 / elapsed;
            var outFps = deltaSamples * 1000.0 / elapsed;
            _logger.LogInformation(
                "Encoder stats: in={Frames} (+{DFrames}, {InFps:F1}fps), out={Samples} (+{DSamples}, {OutFps:F1}fps), queue={Queue}/{Cap}, dropped={Dropped} (+{DDropped}), keyframes={Keyframes} (+{DKeyframes})",
                frames, deltaFrames, inFps,
                samples, deltaSamples, outFps,
                queueDepth, _frameQueue.BoundedCapacity,
                dropped, deltaDropped,
                keyframes, deltaKeyframes);
        }

        // If we were in a drop burst and no frames were dropped since the last
        // report, close out the burst with a single line summarising how long
        // it lasted and how many frames were dropped.
        var burstStart = Interlocked.Read(ref _dropBurstStartMs);
        // A burst is closed only at a stats tick with no new drops. Its reported length runs to
        // this tick, not to the last drop.
        if (burstStart != 0 && deltaDropped == 0)
        {
            var burstMs = now - burstStart;
            var burstCount = dropped - _dropBurstStartCount;
            Interlocked.Exchange(ref _dropBurstStartMs, 0);
            _logger.LogInformation(
                "Encoder drop burst ended: {N} frames dropped over {Ms}ms",
                burstCount, burstMs);
        }

        _lastStatsMs = now;
        _frameCountAtLastStats = frames;
        _droppedAtLastStats = dropped;
        _keyframeCountAtLastStats = keyframes;
        _samplesAtLastStats = samples;
    }

    /// <summary>
    /// Returns true if the HRESULT indicates a failure that kills the encoder for
    /// the rest of the session. Everything else is treated as recoverable and only
    /// logged.
    /// </summary>
    private static bool IsFatalEncoderHResult(int hr)
    {
        return hr == unchecked((int)0x80004005)   // E_FAIL
            || hr == unchecked((int)0xC00D6D6E)
            || hr == unchecked((int)0xC00D5212)
            || hr == unchecked((int)0x887A0005)   // DXGI_ERROR_DEVICE_REMOVED
            || hr == unchecked((int)0x887A0007);  // DXGI_ERROR_DEVICE_RESET
    }

    /// <summary>
    /// Tear down the in-flight encode session and notify subscribers that recording failed.
    /// Worker-thread only. Leaves the MP4 on disk as-written so reopen can still recover frames
    /// that flushed to disk before the failure.
    /// </summary>
    private void FailRecording(Exception ex, string message)
    {
        // Callers include OnAsyncEvent on the Media Foundation callback thread, where _processLock
        // is held for the whole call. In that case RecordingFailed is raised off the worker thread
        // and under that lock.
        _logger.LogError(ex, "DirectMftVideoEncoder: {Message}", message);
        lock (_processLock)
        {
            try { _muxer?.Stop(); } catch { }
            _muxer = null;
            ReleaseEncoder();
            _isAsync = false; // no more NeedInput events: the worker now releases queued frames directly
        }
        RecordingFailed?.Invoke(this, new RecordingFailedEventArgs(ex, message));
    }

    /// <summary>Releases the event generator and the encoder under the process lock, so the async callback
    /// sees both or neither.</summary>
    private void ReleaseEncoder()
    {
        lock (_processLock)
        {
            // The generator is released before the transform it was queried from.
            if (_eventGenerator != nint.Zero)
            {
                Marshal.Release(_eventGenerator);
                _eventGenerator = nint.Zero;
            }
            try { if (_encoder != null) Marshal.ReleaseComObject(_encoder); } catch { }
            _encoder = null;
        }
    }

    public void EndRecording(RecordingEndReason reason, string? detail = null)
    {
        // Hop onto the worker thread - finalize MFT + muxer exactly as a graceful finalize would,
        // then notify so the session can transition.
        _actionQueue.Add(() =>
        {
            try
            {
                _logger.LogInformation("DirectMftVideoEncoder ending: {Reason} ({Detail})", reason, detail);
                FinalizeInternal();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DirectMftVideoEncoder: error during EndRecording");
            }
            // This is raised on the worker thread even when finalizing threw.
            RecordingEnded?.Invoke(this, new RecordingEndedEventArgs(reason, detail));
        });
    }

    /// <summary>
    /// Best-effort pre-configuration of a candidate MFT. For async MFTs we
    /// set MF_TRANSFORM_ASYNC_UNLOCK before SetOutputType. For D3D11-aware
    /// MFTs we bind the D3D device manager when one is available (today the
    /// worker converts BGRA→NV12 on the CPU).
    /// </summary>
    private void PreConfigureCandidate(IMFTransform candidate, string desc)
    {
        bool isAsync = false, isD3d11 = false, unlocked = false, managerAttached = false;
        IMFAttributes? attrs = null;
        try
        {
            int hr = candidate.GetAttributes(out nint pAttrs);
            if (hr != 0 || pAttrs == nint.Zero)
            {
                _logger.LogInformation("MFT [{Desc}] attributes: GetAttributes failed (0x{HR:X8}); skipping pre-configure", desc, (uint)hr);
                return;
            }

            attrs = (IMFAttributes)Marshal.GetObjectForIUnknown(pAttrs);
            Marshal.Release(pAttrs);

            // Dump the attributes on the MFT (up to 32) so the exact
            // configuration the encoder exposes is visible in the log.
            try
            {
                attrs.GetCount(out uint count);
                var dumped = new List<string>();
                for (uint i = 0; i < count && i < 32; i++)
                {
                    try
                    {
                        attrs.GetItemByIndex(i, out Guid key, nint.Zero);
                        // GetItemType tells us which typed getter applies.
                        attrs.GetItemType(ref key, out uint itemType); // MF_ATTRIBUTE_TYPE
                        string value;
                        if (itemType == 0x13 /* UINT32 */ && attrs.GetUINT32(ref key, out uint u32) == 0) value = u32.ToString();
                        else if (itemType == 0x15 /* UINT64 */ && attrs.GetUINT64(ref key, out ulong u64) == 0) value = u64.ToString();
                        else if (itemType == 0x48 /* GUID  */ && attrs.GetGUID(ref key, out Guid guid) == 0) value = guid.ToString();
                        else value = $"(vt={itemType})";
                        dumped.Add($"{key}={value}");
                    }
                    catch { }
                }
                if (dumped.Count > 0)
                    _logger.LogInformation("MFT [{Desc}] all attributes ({Count}): {Attrs}", desc, count, string.Join("; ", dumped));
            }
            catch { }

            try
            {
                var asyncKey = MediaFoundationGuids.MF_TRANSFORM_ASYNC;
                int readHr = attrs.GetUINT32(ref asyncKey, out uint isAsyncVal);
                isAsync = readHr == 0 && isAsyncVal != 0;
            }
            catch { isAsync = false; }

            try
            {
                var d3d11Key = MediaFoundationGuids.MF_SA_D3D11_AWARE;
                int readHr = attrs.GetUINT32(ref d3d11Key, out uint isD3d);
                isD3d11 = readHr == 0 && isD3d != 0;
            }
            catch { isD3d11 = false; }

            // Unlock the async MFT so it accepts ProcessInput in async mode.
            // Must precede SetOutputType/SetInputType.
            if (isAsync)
            {
                try
                {
                    attrs.SetUINT32(MediaFoundationGuids.MF_TRANSFORM_ASYNC_UNLOCK, 1);
                    unlocked = true;
                }
                catch (Exception setEx) { _logger.LogWarning(setEx, "MFT [{Desc}] async unlock failed", desc); }
            }

            // Bind the device manager only if we've been supplied a D3D device.
            if (isD3d11 && _deviceManager != null)
            {
                // GetComInterfaceForObject adds a reference, which is passed as ULONG_PTR and
                // released in finally. The MFT keeps its own reference if it accepts the manager.
                var mgrUnk = Marshal.GetComInterfaceForObject(_deviceManager, typeof(IMFDXGIDeviceManager));
                try
                {
                    int setMgrHr = candidate.ProcessMessage(
                        MediaFoundationInterop.MFT_MESSAGE_SET_D3D_MANAGER,
                        (nuint)mgrUnk.ToInt64());
                    if (setMgrHr == 0) managerAttached = true;
                    else _logger.LogWarning("MFT [{Desc}] SET_D3D_MANAGER failed: 0x{HR:X8}", desc, (uint)setMgrHr);
                }
                finally { Marshal.Release(mgrUnk); }
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "MFT [{Desc}] pre-configure threw; continuing", desc); }
        finally { if (attrs != null) Marshal.ReleaseComObject(attrs); }

        _logger.LogInformation("MFT [{Desc}] attributes: async={Async} d3d11Aware={D3D} unlocked={Unlocked} managerAttached={Mgr}",
            desc, isAsync, isD3d11, unlocked, managerAttached);
    }

    /// <summary>
    /// Attempts to configure one candidate MFT with the given media-type pair.
    /// Returns the first HRESULT that was not <see cref="MediaFoundationInterop.S_OK"/>
    /// on error, or <c>S_OK</c> when both types were accepted. The failing stage
    /// name is written to <paramref name="failedStage"/> so the caller can log
    /// precisely which call rejected.
    /// </summary>
    private int TryConfigureMediaTypes(IMFTransform encoder, uint bitrate, out string failedStage)
    {
        failedStage = "";
        // Pre-set encoder flags before any media type binding.
        SetEarlyEncoderFlags(encoder);

        // Output type (H.264, BT.709 limited range)
        MediaFoundationInterop.MFCreateMediaType(out var outputType);
        outputType.SetGUID(in MediaFoundationGuids.MF_MT_MAJOR_TYPE, in MediaFoundationGuids.MFMediaType_Video);
        outputType.SetGUID(in MediaFoundationGuids.MF_MT_SUBTYPE, in MediaFoundationGuids.MFVideoFormat_H264);
        outputType.SetUINT32(in MediaFoundationGuids.MF_MT_AVG_BITRATE, bitrate);
        outputType.SetUINT32(in MediaFoundationGuids.MF_MT_INTERLACE_MODE, MediaFoundationInterop.MFVideoInterlace_Progressive);
        MediaFoundationInterop.SetFrameSize(outputType, _outputWidth, _outputHeight);
        MediaFoundationInterop.SetFrameRate(outputType, _fps, 1);
        MediaFoundationInterop.SetPixelAspectRatio(outputType, 1, 1);
        outputType.SetUINT32(in MediaFoundationGuids.MF_MT_MPEG2_PROFILE, MediaFoundationInterop.eAVEncH264VProfile_High); // High profile - allows 8x8 transform, CABAC, better compression at the same bitrate
        outputType.SetUINT32(in MediaFoundationGuids.MF_MT_MPEG2_LEVEL, PickH264Level(_outputWidth, _outputHeight, _fps));  // matched to actual macroblocks/sec
        outputType.SetUINT32(in MediaFoundationGuids.MF_MT_VIDEO_PRIMARIES, 2);     // BT.709
        outputType.SetUINT32(in MediaFoundationGuids.MF_MT_TRANSFER_FUNCTION, 5);   // BT.709
        outputType.SetUINT32(in MediaFoundationGuids.MF_MT_YUV_MATRIX, 1);          // BT.709
        outputType.SetUINT32(in MediaFoundationGuids.MF_MT_VIDEO_NOMINAL_RANGE, 2); // limited (16-235)

        // Media Foundation encoders expect the output type before the input type, so the input
        // type is tried only after H.264 output was accepted.
        int hr = encoder.SetOutputType(0, outputType, 0);
        // If the MFT keeps the type it holds its own reference, so ours is released immediately.
        Marshal.ReleaseComObject(outputType);
        if (hr != 0) { failedStage = "SetOutputType"; return hr; }

        // Input type (NV12 - we only produce NV12 into the encoder today)
        MediaFoundationInterop.MFCreateMediaType(out var inputType);
        inputType.SetGUID(in MediaFoundationGuids.MF_MT_MAJOR_TYPE, in MediaFoundationGuids.MFMediaType_Video);
        inputType.SetGUID(in MediaFoundationGuids.MF_MT_SUBTYPE, in MFVideoFormat_NV12);
        inputType.SetUINT32(in MediaFoundationGuids.MF_MT_INTERLACE_MODE, MediaFoundationInterop.MFVideoInterlace_Progressive);
        // The input frame size is the output size. The CPU path scales into the output dimensions
        // before encoding, and GPU samples must already be NV12 at that size.
        MediaFoundationInterop.SetFrameSize(inputType, _outputWidth, _outputHeight);
        MediaFoundationInterop.SetFrameRate(inputType, _fps, 1);
        MediaFoundationInterop.SetPixelAspectRatio(inputType, 1, 1);
        inputType.SetUINT32(in MediaFoundationGuids.MF_MT_VIDEO_PRIMARIES, 2);
        inputType.SetUINT32(in MediaFoundationGuids.MF_MT_TRANSFER_FUNCTION, 5);
        inputType.SetUINT32(in MediaFoundationGuids.MF_MT_YUV_MATRIX, 1);
        inputType.SetUINT32(in MediaFoundationGuids.MF_MT_VIDEO_NOMINAL_RANGE, 2);

        hr = encoder.SetInputType(0, inputType, 0);
        Marshal.ReleaseComObject(inputType);
        if (hr != 0) { failedStage = "SetInputType"; return hr; }

        return MediaFoundationInterop.S_OK;
    }

    private void InitializeInternal(uint bitrate)
    {
        // Create device manager on this thread (where we'll use it)
        if (_d3dDevice != nint.Zero && _deviceManager == null)
        {
            // The manager is created on the worker thread so its RCW and later calls stay on this
            // MTA thread. On any failure _deviceManager stays null and enumeration falls back to
            // MFTEnumEx.
            int mgrHr = MediaFoundationGuids.MFCreateDXGIDeviceManager(out uint resetToken, out _deviceManager);
            if (mgrHr != MediaFoundationInterop.S_OK)
            {
                _logger.LogWarning("MFCreateDXGIDeviceManager failed (0x{HR:X8}); HW MFT activation will be skipped", (uint)mgrHr);
                _deviceManager = null;
            }
            else
            {
                int resetHr = _deviceManager.ResetDevice(_d3dDevice, resetToken);
                if (resetHr != MediaFoundationInterop.S_OK)
                {
                    _logger.LogWarning("IMFDXGIDeviceManager.ResetDevice failed (0x{HR:X8}); HW MFT activation will be skipped", (uint)resetHr);
                    Marshal.ReleaseComObject(_deviceManager);
                    _deviceManager = null;
                }
                else
                {
                    _logger.LogInformation("Created IMFDXGIDeviceManager wrapping D3D11 device on worker thread (resetToken={Tok})", resetToken);
                }
            }
        }

        // Pick the H.264 level based on the actual output frame size and rate.
        // For 1920x1080@30 this lands on 4.0; for 2560x1440@30 on 5.0;
        // for 3840x2160@30 on 5.1.
        var h264Level = PickH264Level(_outputWidth, _outputHeight, _fps);
        _logger.LogInformation(
            "Target encoder config: out=H264 High@L{LevelMajor}.{LevelMinor} {W}x{H} {Fps}fps {KBps}kbps BT.709 limited, in=NV12 {W}x{H} {Fps}fps",
            h264Level / 10, h264Level % 10,
            _outputWidth, _outputHeight, _fps, bitrate / 1000,
            _outputWidth, _outputHeight, _fps);

        _logger.LogInformation(
            "Encoder input-type attributes: NV12 {W}x{H} fps={Fps}/1 par=1:1 interlace=progressive primaries=BT709 transfer=BT709 matrix=BT709 nominal=limited(16-235) MF_MT_DEFAULT_STRIDE=NOT_SET",
            _outputWidth, _outputHeight, _fps);

        // Test the device manager before trying to enumerate encoders
        if (_deviceManager != null)
        {
            try
            {
                int openHr = _deviceManager.OpenDeviceHandle(out var testHandle);
                if (openHr == MediaFoundationInterop.S_OK)
                {
                    int testHr = _deviceManager.TestDevice(testHandle);
                    _deviceManager.CloseDeviceHandle(testHandle);
                    _logger.LogInformation("Device manager diagnostic: OpenDeviceHandle=OK, TestDevice=0x{HR:X8}", (uint)testHr);
                }
                else
                {
                    _logger.LogWarning("Device manager diagnostic: OpenDeviceHandle FAILED: 0x{HR:X8}", (uint)openHr);
                }
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Device manager diagnostic: threw"); }
        }

        // Adapter-bound encoder selection via MFTEnum2 when a device is available.
        // MFTEnum2 accepts the MFT_ENUM_ADAPTER_LUID attribute so the returned
        // encoders are bound to the same adapter as our device.
        // When unavailable (e.g. no D3D device supplied) we fall back to MFTEnumEx.
        var adapterActivators = EnumerateH264EncodersForAdapter();
        var activators = adapterActivators ?? EnumerateH264Encoders();
        _logger.LogInformation(
            "Enumerated {Count} H.264 encoder MFT(s) (via {Api}): {List}",
            activators.Count,
            adapterActivators != null ? "MFTEnum2" : "MFTEnumEx",
            string.Join(", ", activators.Select((a, idx) => $"#{idx + 1} {DescribeActivator(a)}")));

        IMFTransform? encoder = null;
        int attempts = 0;
        // A candidate that fails activation or rejects either media type is released and the next
        // one is tried, in enumeration order. The first candidate to accept both types is used.
        while (attempts < activators.Count)
        {
            string desc = DescribeActivator(activators[attempts]);
            bool preUnlocked = false;
            try
            {
                // This is applied to every candidate, sync or async, and a failure is only logged.
                activators[attempts].SetUINT32(in MediaFoundationGuids.MF_TRANSFORM_ASYNC_UNLOCK, 1);
                preUnlocked = true;
            }
            catch (Exception preEx)
            {
                _logger.LogDebug(preEx, "MFT [{Desc}] pre-activation MF_TRANSFORM_ASYNC_UNLOCK set threw; continuing", desc);
            }
            _logger.LogInformation("MFT [{Desc}] pre-activation unlock: {Status}", desc, preUnlocked ? "applied" : "threw (see debug log)");

            IMFTransform candidate;
            try
            {
                var iidTransform = MftInteropHelpers.IID_IMFTransform;
                activators[attempts].ActivateObject(ref iidTransform, out nint transformPtr);
                candidate = (IMFTransform)Marshal.GetObjectForIUnknown(transformPtr);
                Marshal.Release(transformPtr);
            }
            catch (COMException actEx)
            {
                _logger.LogWarning(actEx,
                    "H.264 encoder MFT #{Index} of {Count} [{Desc}] failed to activate: 0x{HR:X8}, trying next",
                    attempts + 1, activators.Count, desc, (uint)actEx.HResult);
                attempts++;
                continue;
            }

            // Per-candidate attribute / device-manager configuration
            // (MF_TRANSFORM_ASYNC_UNLOCK + MF_SA_D3D11_AWARE + SET_D3D_MANAGER before SetOutputType).
            PreConfigureCandidate(candidate, desc);

            int cfgHr = TryConfigureMediaTypes(candidate, bitrate, out string failedStage);
            if (cfgHr == MediaFoundationInterop.S_OK)
            {
                encoder = candidate;
                // Only the presence of the hardware URL attribute decides this; an absent
                // attribute counts as software.
                IsHardwareEncoder = TryGetActivatorString(activators[attempts], MediaFoundationGuids.MFT_ENUM_HARDWARE_URL_Attribute) != null;
                _logger.LogInformation(
                    "Selected H.264 encoder MFT #{Index} of {Count} [{Desc}]",
                    attempts + 1, activators.Count, desc);
                // When the selected encoder is software we log a Warning so the fallback
                // is visible in production logs.
                if (TryGetActivatorString(activators[attempts], MediaFoundationGuids.MFT_ENUM_HARDWARE_URL_Attribute) is null)
                {
                    var anyHardware = activators.Any(a => TryGetActivatorString(a, MediaFoundationGuids.MFT_ENUM_HARDWARE_URL_Attribute) is not null);
                    if (anyHardware)
                    {
                        _logger.LogWarning(
                            "Using software H.264 encoder ({Desc}) — all hardware H.264 MFTs failed to activate or rejected our media types (see prior warnings). Expect higher CPU use and possible frame drops at {W}x{H}@{Fps}fps.",
                            desc, _outputWidth, _outputHeight, _fps);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Using software H.264 encoder ({Desc}) — no hardware H.264 MFT was enumerated on this machine. Expect higher CPU use and possible frame drops at {W}x{H}@{Fps}fps.",
                            desc, _outputWidth, _outputHeight, _fps);
                    }
                }
                break;
            }

            _logger.LogWarning(
                "H.264 encoder MFT #{Index} of {Count} [{Desc}] rejected {Stage}: 0x{HR:X8}, trying next",
                attempts + 1, activators.Count, desc, failedStage, (uint)cfgHr);
            // Dump what the MFT WOULD accept at the failing stage.
            LogSupportedTypes(candidate, output: failedStage == "SetOutputType", desc: desc);
            Marshal.ReleaseComObject(candidate);
            attempts++;
        }

        // The selected encoder keeps its own reference from ActivateObject, so every activator can
        // be released here.
        foreach (var a in activators) Marshal.ReleaseComObject(a);

        if (encoder == null)
            throw new InvalidOperationException($"No H.264 encoder MFT accepted the media types ({_outputWidth}x{_outputHeight} NV12)");

        _encoder = encoder;
        // NV12 is a full-size Y plane plus one interleaved UV plane at half width and half height.
        // For 1920×1080 that is 2,073,600 + 1,036,800 = 3,110,400 bytes. The buffer is sized from
        // the output dimensions because conversion scales into them.
        _nv12Buffer = new byte[_outputWidth * _outputHeight * 3 / 2];

        ConfigureEncoder(encoder, bitrate);
        DetectAndUnlockAsync(encoder);

        // Begin streaming
        encoder.ProcessMessage(MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, UIntPtr.Zero);
        // START_OF_STREAM follows BEGIN_STREAMING, and both come after the media types and codec
        // properties are set. An async MFT starts raising NeedInput from this point.
        encoder.ProcessMessage(MFT_MESSAGE_NOTIFY_START_OF_STREAM, UIntPtr.Zero);

        // With PROVIDES_SAMPLES set, the MFT allocates output samples. Otherwise DrainOutput must
        // supply a sample of at least cbSize bytes.
        encoder.GetOutputStreamInfo(0, out MftInteropHelpers.MFT_OUTPUT_STREAM_INFO outputInfo);
        _outputProvidesSamples = (outputInfo.dwFlags & MFT_OUTPUT_STREAM_PROVIDES_SAMPLES) != 0;
        _outputBufferSize = outputInfo.cbSize;
        _inputStreamId = 0;
        _outputStreamId = 0;

        // Initialize muxer
        _muxer = new FragmentedMp4Muxer(_logger, _muxerOutput, _outputWidth, _outputHeight, bitrate, VideoCodec.H264);
        _muxer.Start();

        // The callback is armed only after the muxer exists. DrainOutput returns without pulling
        // output while _muxer is null, so the first HaveOutput needs the muxer in place.
        if (_isAsync) ArmAsyncCallback();

        _logger.LogInformation(
            "DirectMftVideoEncoder: input {IW}x{IH} → output {OW}x{OH} H.264 (direct MFT + custom VFR muxer), {F}fps target, {B}kbps, mode={Mode}",
            _inputWidth, _inputHeight, _outputWidth, _outputHeight, _fps, bitrate / 1000,
            _isAsync ? "async" : "sync");
    }

    private void WriteFrameInternal(FrameWorkItem frame)
    {
        if (_encoder is null || _muxer is null)
        {
            // Without a muxer target we still need the caller's buffers released
            // before they leak out of the pools.
            ReleaseFrameWorkItem(frame);
            return;
        }

        if (_firstTimestampTicks < 0)
            _firstTimestampTicks = frame.TimestampTicks;

        // Times are rebased so the first frame starts at 0. Only the worker thread reads or writes
        // _firstTimestampTicks and _lastSubmittedPtsTicks.
        long relativePts = frame.TimestampTicks - _firstTimestampTicks;

        // Enforce strictly monotonic submitted PTS. IMFSample timestamps must be
        // increasing across ProcessInput calls; drop the offending frame and
        // release its buffer rather than submit a malformed PTS.
        if (relativePts <= _lastSubmittedPtsTicks && _lastSubmittedPtsTicks >= 0)
        {
            // This is reached only after some frame was accepted. Equal timestamps are dropped as
            // well, not only earlier ones.
            Interlocked.Increment(ref _droppedFrames);
            // The warning fires only when the running drop total is 1 mod 64 (1, 65, 129, …). That
            // keeps a stream of bad timestamps to about one line per 64 drops.
            if ((_droppedFrames & 0x3F) == 1)
                _logger.LogWarning("Dropping frame with non-monotonic PTS {Pts} (last accepted {Last})",
                    relativePts, _lastSubmittedPtsTicks);
            ReleaseFrameWorkItem(frame);
            return;
        }
        _lastSubmittedPtsTicks = relativePts;

        IMFSample sample;
        IMFMediaBuffer? mediaBuffer = null;

        if (frame.Sample is not null)
        {
            // GPU zero-copy path: pre-built NV12 IMFSample from the capture layer.
            // No CPU conversion needed - just set the presentation time.
            sample = frame.Sample;
            sample.SetSampleTime(relativePts);
            sample.SetSampleDuration(TimeSpan.TicksPerSecond / _fps);
        }
        else
        {
            // CPU path: convert BGRA to NV12.
            if (_nv12Buffer is null || frame.FrameData is null)
            {
                ReleaseFrameWorkItem(frame);
                return;
            }

            ConvertBgraToNv12(frame.FrameData, frame.DataLength, _nv12Buffer,
                _inputWidth, _inputHeight, _outputWidth, _outputHeight);

            uint nv12Size = (uint)_nv12Buffer.Length;
            MediaFoundationInterop.MFCreateMemoryBuffer(nv12Size, out mediaBuffer);
            mediaBuffer.Lock(out nint bufferData, out _, out _);
            Marshal.Copy(_nv12Buffer, 0, bufferData, _nv12Buffer.Length);
            mediaBuffer.Unlock();
            mediaBuffer.SetCurrentLength(nv12Size);

            MediaFoundationInterop.MFCreateSample(out sample);
            sample.AddBuffer(mediaBuffer);
            sample.SetSampleTime(relativePts);
            // Media Foundation sample times are in 100-ns units, the same scale as TimeSpan ticks,
            // so TimestampTicks must be 100-ns ticks. At 30 fps the duration is 333,333. _fps must
            // be positive.
            sample.SetSampleDuration(TimeSpan.TicksPerSecond / _fps);
        }

        // Feed to encoder. If the encoder is stuck in output-pending state
        // (E_NOTACCEPTING), we drain repeatedly BEFORE dropping this input.
        int hr;
        int retries = 0;
        while (true)
        {
            hr = _encoder!.ProcessInput(_inputStreamId, sample, 0);
            if (hr != MF_E_NOTACCEPTING) break;
            DrainOutput();
            // This allows at most five ProcessInput calls and five drains. If the fifth call is
            // still refused, hr stays MF_E_NOTACCEPTING and the frame is counted as dropped below.
            if (++retries > 4) break;  // up to 5 drains per frame
        }

        if (frame.Sample is not null)
        {
            // GPU path: sample is owned by the capture layer - release via callback.
            if (frame.OnRelease is not null) frame.OnRelease(sample);
            else { try { Marshal.ReleaseComObject(sample); } catch { } }
        }
        else
        {
            // CPU path: release the sample and media buffer we created here,
            // then hand the pooled input buffer back so the capture source
            // can reuse it.
            Marshal.ReleaseComObject(sample);
            if (mediaBuffer is not null) Marshal.ReleaseComObject(mediaBuffer);
            if (frame.ReturnAfterUse && frame.FrameData is not null)
                _returnBuffer?.Invoke(frame.FrameData);
            frame.OnConsumed?.Invoke();
        }

        if (hr != MediaFoundationInterop.S_OK)
        {
            if (hr == MF_E_NOTACCEPTING)
            {
                Interlocked.Increment(ref _droppedFrames);
                _logger.LogWarning("ProcessInput dropped frame after 4 drain retries (encoder backpressure)");
            }
            else _logger.LogWarning("ProcessInput failed: 0x{HR:X8}", (uint)hr);
        }
        else
        {
            // _frameCount counts only inputs the MFT accepted. FinalizeInternal compares it with
            // the muxer's sample count.
            _frameCount++;
            DrainOutput(); // keep output flowing
        }
    }

    /// <summary>
    /// Uniform disposal for a dequeued frame: GPU-sample path calls the caller's
    /// release callback, CPU-buffer path returns to the pool. Used by eviction
    /// and the disposal-drain loop. Normal worker-loop processing has its own
    /// explicit release code because it has to interleave with encoder state.
    /// </summary>
    private void ReleaseFrameWorkItem(FrameWorkItem frame)
    {
        if (frame.Sample is not null)
        {
            if (frame.OnRelease is not null) frame.OnRelease(frame.Sample);
            else { try { Marshal.ReleaseComObject(frame.Sample); } catch { } }
        }
        else
        {
            if (frame.ReturnAfterUse && frame.FrameData is not null)
                _returnBuffer?.Invoke(frame.FrameData);
            frame.OnConsumed?.Invoke();
        }
    }

    private static void ConvertBgraToNv12(byte[] bgra, int bgraLen, byte[] nv12, int srcW, int srcH, int dstW, int dstH)
        => H264BitstreamUtil.BgraToNv12(bgra, bgraLen, nv12, srcW, srcH, dstW, dstH);

    private void DrainOutput()
    {
        if (_encoder is null || _muxer is null) return;

        // Pick up SPS/PPS from the output type as early as possible.
        if (_muxer.Sps == null || _muxer.Pps == null)
            TryExtractSpsPps();

        while (true)
        {
            // The struct is rebuilt on each pass because ProcessOutput may put its own objects in
            // pSample and pEvents, and the caller must release their references.
            var outputDataBuffer = new MftInteropHelpers.MFT_OUTPUT_DATA_BUFFER
            {
                dwStreamID = _outputStreamId,
                dwStatus = 0
            };

            if (!_outputProvidesSamples)
            {
                // When the MFT doesn't provide samples, the caller must pass one with a buffer of
                // at least cbSize bytes. GetIUnknownForObject adds the reference that pSample
                // keeps after both RCWs are released.
                MediaFoundationInterop.MFCreateSample(out var allocatedSample);
                MediaFoundationInterop.MFCreateMemoryBuffer(_outputBufferSize, out var outBuffer);
                allocatedSample.AddBuffer(outBuffer);
                outputDataBuffer.pSample = Marshal.GetIUnknownForObject(allocatedSample);
                Marshal.ReleaseComObject(outBuffer);
                Marshal.ReleaseComObject(allocatedSample);
            }

            var buffers = new MftInteropHelpers.MFT_OUTPUT_DATA_BUFFER[] { outputDataBuffer };
            int hr = _encoder!.ProcessOutput(0, 1, buffers, out _);
            IMFSample? sample = null;

            if (buffers[0].pSample != nint.Zero)
            {
                // GetObjectForIUnknown takes its own reference, so the raw one left in the struct
                // is released at once and the RCW owns the sample from here.
                sample = (IMFSample)Marshal.GetObjectForIUnknown(buffers[0].pSample);
                Marshal.Release(buffers[0].pSample);
            }

            if (buffers[0].pEvents != nint.Zero)
                Marshal.Release(buffers[0].pEvents);

            if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT)
            {
                // Need more frames - release any sample we fetched
                if (sample != null) Marshal.ReleaseComObject(sample);
                return; // Normal - no more output available yet
            }

            if (hr == MF_E_TRANSFORM_STREAM_CHANGE)
            {
                // Output format changed - renegotiate
                if (sample != null) Marshal.ReleaseComObject(sample);
                try
                {
                    // The first offered type (index 0) becomes the new output type. SPS/PPS taken
                    // before the change no longer apply, so they are cleared below.
                    int getHr = _encoder!.GetOutputAvailableType(_outputStreamId, 0, out var newType);
                    if (getHr == MediaFoundationInterop.S_OK && newType != null)
                    {
                        _encoder.SetOutputType(_outputStreamId, newType, 0);
                        Marshal.ReleaseComObject(newType);
                    }
                }
                catch (Exception ex) { _logger.LogWarning(ex, "STREAM_CHANGE recovery failed"); }

                // Refresh SPS/PPS for the muxer — they may have changed.
                _muxer.Sps = null;
                _muxer.Pps = null;
                TryExtractSpsPps();

                // Retry - don't return, let the while loop call ProcessOutput again
                continue;
            }

            if (hr != MediaFoundationInterop.S_OK)
            {
                _logger.LogWarning("ProcessOutput failed: 0x{HR:X8}", (uint)hr);
                if (sample != null) Marshal.ReleaseComObject(sample);
                return;
            }

            if (sample is not null)
            {
                // pts passes through unchanged. Since input times start at 0, output times are
                // relative to the first accepted frame.
                sample.GetSampleTime(out long pts);
                bool isKeyframe = false;
                try
                {
                    var cleanPointKey = MftInteropHelpers.MFSampleExtension_CleanPoint;
                    // A missing CleanPoint attribute leaves isKeyframe false. If that holds for
                    // every sample, FinalizeInternal warns that no keyframes were detected.
                    sample.GetUINT32(ref cleanPointKey, out uint cleanPoint);
                    isKeyframe = cleanPoint != 0;
                }
                catch { /* attribute may be absent depending on the MFT */ }

                // Grab the IMFMediaBuffer from the sample - this is the only copy we make
                sample.ConvertToContiguousBuffer(out var outMediaBuffer);
                outMediaBuffer.Lock(out nint data, out _, out uint length);

                // Single copy from the MFT output buffer directly into a managed array
                var annexB = new byte[(int)length];
                Marshal.Copy(data, annexB, 0, (int)length);

                outMediaBuffer.Unlock();
                Marshal.ReleaseComObject(outMediaBuffer);

                // Convert Annex B (start codes) to avcC (length-prefix)
                var avcC = AnnexBToAvcC(annexB);

                if (isKeyframe)
                {
                    _keyframeCount++;
                    // Track keyframe sizes — if a "keyframe" is only a few
                    // hundred bytes the encoder dropped it.
                    if (_firstKeyframeBytes < 0) _firstKeyframeBytes = avcC.Length;
                    if (avcC.Length < _smallestKeyframeBytes) _smallestKeyframeBytes = avcC.Length;
                }
                // An IOException from the muxer propagates to the worker loop or to OnAsyncEvent,
                // and both turn it into FailRecording.
                _muxer.WriteSample(avcC, pts, isKeyframe);
                Marshal.ReleaseComObject(sample);

                // If we still don't have SPS/PPS, try to extract them again
                if (_muxer.Sps == null || _muxer.Pps == null)
                    TryExtractSpsPps();
            }
        }
    }

    /// <summary>
    /// Pulls the codec-private bytes (SPS + PPS) from the encoder's current output type
    /// (MF_MT_MPEG_SEQUENCE_HEADER, Annex B) and stores them onto the muxer.
    /// </summary>
    private void TryExtractSpsPps()
    {
        if (_encoder is null || _muxer is null) return;
        if (_muxer.Sps is not null && _muxer.Pps is not null) return;

        try
        {
            int hr = _encoder.GetOutputCurrentType(_outputStreamId, out var outputType);
            if (hr != MediaFoundationInterop.S_OK || outputType == null) return;

            var seqHeaderKey = MftInteropHelpers.MF_MT_MPEG_SEQUENCE_HEADER;
            uint blobSize;
            try
            {
                outputType.GetBlobSize(ref seqHeaderKey, out blobSize);
            }
            catch
            {
                Marshal.ReleaseComObject(outputType);
                return;
            }

            // A zero-size header means the MFT has not published SPS/PPS yet. DrainOutput calls
            // this again after each output until both are set.
            if (blobSize == 0)
            {
                Marshal.ReleaseComObject(outputType);
                return;
            }

            var blob = Marshal.AllocHGlobal((int)blobSize);
            try
            {
                outputType.GetBlob(ref seqHeaderKey, blob, blobSize, out _);
                var bytes = new byte[(int)blobSize];
                Marshal.Copy(blob, bytes, 0, (int)blobSize);

                ParseAnnexBSpsPps(bytes);
            }
            finally
            {
                Marshal.FreeHGlobal(blob);
                Marshal.ReleaseComObject(outputType);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TryExtractSpsPps failed");
        }
    }

    /// <summary>
    /// Delegates to <see cref="H264BitstreamUtil.AnnexBToAvcC"/>.
    /// </summary>
    private static byte[] AnnexBToAvcC(byte[] annexB) => H264BitstreamUtil.AnnexBToAvcC(annexB);

    /// <summary>
    /// Splits an Annex B blob on 3- or 4-byte start codes and stores the first SPS and the first
    /// PPS on the muxer. It is only called from TryExtractSpsPps, which has already checked _muxer
    /// for null.
    /// </summary>
    private void ParseAnnexBSpsPps(byte[] blob)
    {
        var nalus = new List<byte[]>();
        int pos = 0;

        while (pos < blob.Length)
        {
            // Find start code
            int scLen = 0;
            // The 4-byte start code is tested first so 00 00 00 01 is not read as a zero byte
            // followed by a 3-byte code. Bytes before the first start code are skipped one at a
            // time.
            if (pos + 4 <= blob.Length && blob[pos] == 0 && blob[pos + 1] == 0 && blob[pos + 2] == 0 && blob[pos + 3] == 1)
                scLen = 4;
            else if (pos + 3 <= blob.Length && blob[pos] == 0 && blob[pos + 1] == 0 && blob[pos + 2] == 1)
                scLen = 3;
            else
            {
                pos++;
                continue;
            }

            int naluStart = pos + scLen;
            int naluEnd = blob.Length;

            for (int i = naluStart; i < blob.Length - 2; i++)
            {
                // A NAL ends at the next start code of either length. The leading zero of a 4-byte
                // code is not included in the NAL.
                if (blob[i] == 0 && blob[i + 1] == 0 && (blob[i + 2] == 1 || (i + 3 < blob.Length && blob[i + 2] == 0 && blob[i + 3] == 1)))
                {
                    naluEnd = i;
                    break;
                }
            }

            var nalu = new byte[naluEnd - naluStart];
            Buffer.BlockCopy(blob, naluStart, nalu, 0, nalu.Length);
            nalus.Add(nalu);

            pos = naluEnd;
        }

        foreach (var nalu in nalus)
        {
            if (nalu.Length == 0) continue;
            // The low 5 bits of the NAL header are nal_unit_type: header 0x67 gives 7 (SPS) and
            // 0x68 gives 8 (PPS). Only the first of each is kept, so later parameter sets are
            // ignored.
            int type = nalu[0] & 0x1F;

            if (type == 7 && _muxer!.Sps == null)
                _muxer.Sps = nalu;
            else if (type == 8 && _muxer!.Pps == null)
                _muxer.Pps = nalu;
        }

        if (_muxer!.Sps != null && _muxer.Pps != null)
        {
            _logger.LogInformation("DirectMftVideoEncoder: SPS={S}b PPS={P}b extracted", _muxer.Sps.Length, _muxer.Pps.Length);
            ValidateParameterSets(_muxer.Sps, _muxer.Pps);
        }
    }

    /// <summary>
    /// Sanity-checks the extracted SPS / PPS against AVC constraints. Any failure leaves
    /// the muxer in a state that will either produce a black MP4 or no video track at all,
    /// so catching it at extraction time makes the fault actionable.
    /// </summary>
    private void ValidateParameterSets(byte[] sps, byte[] pps)
    {
        // These bounds are heuristics and only produce log lines.
        if (sps.Length < 5 || sps.Length > 100)
            _logger.LogWarning("Extracted SPS is {N} bytes — outside the expected 5..100 range", sps.Length);
        if (pps.Length < 2 || pps.Length > 50)
            _logger.LogWarning("Extracted PPS is {N} bytes — outside the expected 2..50 range", pps.Length);

        // First byte of an SPS NAL unit: forbidden_zero_bit(1) + nal_ref_idc(2) + nal_unit_type(5)
        if ((sps[0] & 0x1F) != 7)
            _logger.LogWarning("Extracted SPS has nal_unit_type={N}, expected 7", sps[0] & 0x1F);
        if ((pps[0] & 0x1F) != 8)
            _logger.LogWarning("Extracted PPS has nal_unit_type={N}, expected 8", pps[0] & 0x1F);

        // SPS byte layout: NAL header (1) + profile_idc (1) + constraint flags (1) + level_idc (1)
        // profile_idc 100 = High profile. We log but don't gate here.
        if (sps.Length > 1 && sps[1] != 100)
            _logger.LogInformation("SPS profile_idc={P} (we configured the encoder for High = 100)", sps[1]);
    }

    private void SetEarlyEncoderFlags(IMFTransform encoder)
    {
        try
        {
            int hr = encoder.GetAttributes(out var pAttrs);
            if (hr != 0 || pAttrs == nint.Zero) return;
            var attrs = (IMFAttributes)Marshal.GetObjectForIUnknown(pAttrs);
            Marshal.Release(pAttrs);
            attrs.SetUINT32(in MediaFoundationGuids.CODECAPI_AVEncCommonLowLatency, 1);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SetEarlyEncoderFlags: non-fatal codec property setup error");
        }
    }

    private void ConfigureEncoder(IMFTransform encoder, uint bitrate)
    {
        try
        {
            int hr = encoder.GetAttributes(out var pAttrs);
            if (hr != 0 || pAttrs == nint.Zero) return;

            var attrs = (IMFAttributes)Marshal.GetObjectForIUnknown(pAttrs);
            Marshal.Release(pAttrs);

            // Quality-based rate control. Peak is set at 1.5x mean.
            attrs.SetUINT32(in MediaFoundationGuids.CODECAPI_AVEncCommonRateControlMode, 3); // quality mode
            attrs.SetUINT32(in MediaFoundationGuids.CODECAPI_AVEncCommonQuality, 70);         // high quality bias
            attrs.SetUINT32(in MediaFoundationGuids.CODECAPI_AVEncCommonQualityVsSpeed, 50);  // balanced
            attrs.SetUINT32(in MediaFoundationGuids.CODECAPI_AVEncCommonMeanBitRate, bitrate);
            attrs.SetUINT32(in MediaFoundationGuids.CODECAPI_AVEncCommonMaxBitRate, bitrate * 3 / 2);
            // At 10 Mbps and 30 fps this gives mean 10,000,000, peak 15,000,000 and buffer
            // 666,666. The values are computed in uint, so bitrate × 3 requires a bitrate below
            // about 1.43 billion. A zero _fps throws here, and the catch then skips the remaining
            // settings.
            attrs.SetUINT32(in MediaFoundationGuids.CODECAPI_AVEncCommonBufferSize, bitrate * 2 / (uint)_fps);
            // The GOP spans two seconds of frames, for example 60 at 30 fps.
            attrs.SetUINT32(in MediaFoundationGuids.CODECAPI_AVEncMPVGOPSize, (uint)(_fps * 2));
            // With no B-frames, output order matches input order.
            attrs.SetUINT32(in MediaFoundationGuids.CODECAPI_AVEncMPVDefaultBPictureCount, 0); // no B-frames
            attrs.SetUINT32(in MediaFoundationGuids.CODECAPI_AVEncH264CABACEnable, 1); // CABAC entropy coding — better compression at same bitrate
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ConfigureEncoder: non-fatal codec property setup error");
        }
    }

    /// <summary>
    /// H.264 Level selection based on actual macroblocks per second.
    /// Values follow ITU-T H.264 Annex A Table A-1 (MaxMBPS × MaxFS):
    ///   L4.0: 245,760 × 8,192    — 1920x1080 @ 30
    ///   L4.2: 522,240 × 8,704    — 1920x1080 @ 60
    ///   L5.0: 589,824 × 22,080   — 2560x1440 @ 30
    ///   L5.1: 983,040 × 36,864   — 3840x2160 @ 30
    ///   L5.2: 2,073,600 × 36,864 — 3840x2160 @ 60
    /// Picking the minimum Level that covers the work gives the MFT correct
    /// DPB size + max bitrate.
    /// </summary>
    internal static uint PickH264Level(int width, int height, int fps)
    {
        // Dimensions round up to whole 16×16 macroblocks. For example, 1920×1080 gives 120 × 68 =
        // 8,160 MBs, which at 30 fps is 244,800 MB/s, just inside L4.0. At 60 fps it is 489,600,
        // which gives L4.2.
        long mbs = ((long)(width  + 15) / 16) * ((long)(height + 15) / 16);
        long mbsPerSec = mbs * fps;

        // Both limits must hold. For example, 2560×1440@30 is 14,400 MBs, over the 8,704 frame
        // limit of L4.2, at 432,000 MB/s, so it lands on L5.0. The return value is level × 10, the
        // form MF_MT_MPEG2_LEVEL takes.
        if (mbsPerSec <= 245_760 && mbs <= 8_192)  return 40; // L4.0
        if (mbsPerSec <= 522_240 && mbs <= 8_704)  return 42; // L4.2
        if (mbsPerSec <= 589_824 && mbs <= 22_080) return 50; // L5.0
        if (mbsPerSec <= 983_040 && mbs <= 36_864) return 51; // L5.1
        if (mbsPerSec <= 2_073_600 && mbs <= 36_864) return 52; // L5.2
        // Anything past the L5.2 limits falls through to 60, for example 3840×2160@120 at
        // 3,888,000 MB/s.
        return 60; // L6.0
    }

    /// <summary>
    /// Query IMFTransform attributes to determine if the MFT is async.
    /// If async, unlock it so events can flow.
    /// </summary>
    private void DetectAndUnlockAsync(IMFTransform encoder)
    {
        IMFAttributes? attrs = null;
        try
        {
            int hr = encoder.GetAttributes(out var pAttrs);
            if (hr != 0 || pAttrs == nint.Zero) return;

            attrs = (IMFAttributes)Marshal.GetObjectForIUnknown(pAttrs);
            Marshal.Release(pAttrs);

            uint isAsync = 0;
            try
            {
                var asyncKey = MediaFoundationGuids.MF_TRANSFORM_ASYNC;
                attrs.GetUINT32(ref asyncKey, out isAsync);
            }
            catch { isAsync = 0; }
            if (isAsync == 0) return;

            attrs.SetUINT32(MediaFoundationGuids.MF_TRANSFORM_ASYNC_UNLOCK, 1);

            var unk = Marshal.GetIUnknownForObject(encoder);
            try
            {
                var evGenGuid = MediaFoundationGuids.IID_IMFMediaEventGenerator;
                // QueryInterface adds a reference, which _eventGenerator owns until ReleaseEncoder
                // calls Marshal.Release.
                int qhr = Marshal.QueryInterface(unk, in evGenGuid, out _eventGenerator);
                if (qhr != 0 || _eventGenerator == nint.Zero)
                {
                    _logger.LogWarning("Async MFT detected but QI(IMFMediaEventGenerator) failed: 0x{HR:X8}", qhr);
                    return;
                }
            }
            finally { Marshal.Release(unk); }

            // _isAsync is set only after the generator was obtained. Async mode therefore always
            // has a generator for ArmAsyncCallback to arm.
            _isAsync = true;
            _asyncCallback = new MfAsyncCallback(this);
            _logger.LogInformation("Async MFT detected and unlocked — driving via event callbacks");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DetectAndUnlockAsync failed");
            _isAsync = false;
        }
    }

    /// <summary>
    /// Arm a new BeginGetEvent callback. Each event delivery fires our async
    /// callback exactly once, then we must re-arm.
    /// </summary>
    private void ArmAsyncCallback()
    {
        if (_eventGenerator == nint.Zero || _asyncCallback == null) return;
        // GetComInterfaceForObject adds a reference, which is dropped in finally. BeginGetEvent
        // keeps its own reference to the callback until it fires, following COM rules.
        var cbUnk = Marshal.GetComInterfaceForObject(_asyncCallback, typeof(IMFAsyncCallback)); // AddRef
        try
        {
            // Invoke BeginGetEvent (vtable slot 4) directly so we don't depend
            // on an interface declaration dispatching to the right slot.
            nint vtablePtr = Marshal.ReadIntPtr(_eventGenerator);
            // Slot 4 comes after the three IUnknown methods and GetEvent. The byte offset is 4 ×
            // pointer size, which is 32 on 64-bit.
            nint beginGetEventPtr = Marshal.ReadIntPtr(vtablePtr, 4 * nint.Size);
            var beginGetEvent = Marshal.GetDelegateForFunctionPointer<BeginGetEventDelegate>(beginGetEventPtr);
            int hr = beginGetEvent(_eventGenerator, cbUnk, nint.Zero);
            if (hr != MediaFoundationInterop.S_OK)
                _logger.LogWarning("BeginGetEvent failed: 0x{HR:X8}", hr);
        }
        finally
        {
            Marshal.Release(cbUnk);
        }
    }

    /// <summary>
    /// Called by MfAsyncCallback.Invoke on the MTA thread when the MFT raises an event.
    /// EndGetEvent and IMFMediaEvent::GetType are invoked through the raw vtable.
    /// </summary>
    internal void OnAsyncEvent(nint asyncResult)
    {
        // ReleaseEncoder zeroes _eventGenerator under the same lock that Invoke holds, so an event
        // arriving after teardown stops here and never touches a released generator.
        if (_eventGenerator == nint.Zero) return;
        nint evPtr = nint.Zero;
        try
        {
            // ─── EndGetEvent via raw vtable ───
            //   [5] EndGetEvent(this, IMFAsyncResult*, IMFMediaEvent* *ppEvent)
            nint genVtable = Marshal.ReadIntPtr(_eventGenerator);
            nint endGetEventPtr = Marshal.ReadIntPtr(genVtable, 5 * nint.Size);
            var endGetEvent = Marshal.GetDelegateForFunctionPointer<EndGetEventDelegate>(endGetEventPtr);

            int hr = endGetEvent(_eventGenerator, asyncResult, out evPtr);
            if (hr != MediaFoundationInterop.S_OK || evPtr == nint.Zero)
            {
                _logger.LogWarning("EndGetEvent failed: 0x{HR:X8}", hr);
                return;
            }

            // ─── IMFMediaEvent::GetType via raw vtable ───
            //   [0-2]  IUnknown
            //   [3-32] IMFAttributes
            //   [33]   GetType
            nint eventVtable = Marshal.ReadIntPtr(evPtr);
            // Slot 33 comes after 3 IUnknown and 30 IMFAttributes methods. On 64-bit that is a
            // byte offset of 264.
            nint getTypePtr = Marshal.ReadIntPtr(eventVtable, 33 * nint.Size);
            var getType = Marshal.GetDelegateForFunctionPointer<MediaEventGetTypeDelegate>(getTypePtr);

            getType(evPtr, out uint meType);
            switch (meType)
            {
                case 601: // METransformNeedInput: encoder wants input
                    // Each NeedInput grants one ProcessInput. The worker loop decrements before
                    // feeding, so the count is the number of inputs the MFT has asked for and not
                    // yet received.
                    Interlocked.Increment(ref _pendingNeedInput);
                    break;
                case 602: // METransformHaveOutput: encoder has output
                    DrainOneAsyncOutput();
                    break;
                case 603: // METransformDrainComplete: drain complete
                    _drainComplete.Set();
                    break;
            }
        }
        catch (IOException ioEx)
        {
            FailRecording(ioEx, "Muxer write failed (async output)");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OnAsyncEvent failed");
        }
        finally
        {
            if (evPtr != nint.Zero) Marshal.Release(evPtr);
            // Always re-arm so no events are missed.
            if (!_disposed) ArmAsyncCallback();
        }
    }

    /// <summary>
    /// Pull output from an async MFT through the shared DrainOutput()
    /// keyframe/SPS/muxer pipeline.
    /// </summary>
    private void DrainOneAsyncOutput()
    {
        // Hold the same lock as ProcessInput so we never call IMFTransform from
        // two threads at once.
        lock (_processLock)
        {
            if (_encoder is null || _muxer is null) return;
            DrainOutput(); // loops until NEED_MORE_INPUT, emits each output through muxer
        }
    }

    /// <summary>
    /// Async-MFT ProcessInput path. Mirrors WriteFrameInternal but
    /// skips the sync-only E_NOTACCEPTING retry loop — input is driven
    /// by OnAsyncEvent (NeedInput), so this is called once per NeedInput.
    /// </summary>
    private void FeedFrameAsync(FrameWorkItem frame)
    {
        if (_encoder is null || _muxer is null)
        {
            ReleaseFrameWorkItem(frame);
            return;
        }

        if (_firstTimestampTicks < 0)
            _firstTimestampTicks = frame.TimestampTicks;

        long relativePts = frame.TimestampTicks - _firstTimestampTicks;

        // See WriteFrameInternal for rationale.
        if (relativePts <= _lastSubmittedPtsTicks && _lastSubmittedPtsTicks >= 0)
        {
            Interlocked.Increment(ref _droppedFrames);
            if ((_droppedFrames & 0x3F) == 1)
                _logger.LogWarning("Async: dropping frame with non-monotonic PTS {Pts} (last accepted {Last})",
                    relativePts, _lastSubmittedPtsTicks);
            ReleaseFrameWorkItem(frame);
            return;
        }
        _lastSubmittedPtsTicks = relativePts;

        IMFSample sample;
        IMFMediaBuffer? mediaBuffer = null;

        if (frame.Sample is not null)
        {
            sample = frame.Sample;
            sample.SetSampleTime(relativePts);
            sample.SetSampleDuration(TimeSpan.TicksPerSecond / _fps);
        }
        else
        {
            // No CPU data to convert: recycle the item instead.
            if (_nv12Buffer is null || frame.FrameData is null)
            {
                ReleaseFrameWorkItem(frame);
                return;
            }

            ConvertBgraToNv12(frame.FrameData, frame.DataLength, _nv12Buffer,
                _inputWidth, _inputHeight, _outputWidth, _outputHeight);

            uint nv12Size = (uint)_nv12Buffer.Length;
            MediaFoundationInterop.MFCreateMemoryBuffer(nv12Size, out mediaBuffer);
            mediaBuffer.Lock(out nint bufferData, out _, out _);
            Marshal.Copy(_nv12Buffer, 0, bufferData, _nv12Buffer.Length);
            mediaBuffer.Unlock();
            mediaBuffer.SetCurrentLength(nv12Size);

            MediaFoundationInterop.MFCreateSample(out sample);
            sample.AddBuffer(mediaBuffer);
            sample.SetSampleTime(relativePts);
            sample.SetSampleDuration(TimeSpan.TicksPerSecond / _fps);
        }

        // Async MFT: ONE ProcessInput per NeedInput, no retry loop.
        // Hold the process lock so DrainOutput() from the callback thread
        // cannot interleave with our ProcessInput.
        lock (_processLock)
        {
            // Only ProcessInput is under the lock. The BGRA→NV12 conversion above runs outside it,
            // because _nv12Buffer is only ever touched by the worker thread.
            int hr = _encoder!.ProcessInput(_inputStreamId, sample, 0);
            if (hr != MediaFoundationInterop.S_OK)
                _logger.LogWarning("Async ProcessInput failed: 0x{HR:X8}", (uint)hr);
            else
                _frameCount++;
        }

        if (frame.Sample is not null)
        {
            if (frame.OnRelease is not null) frame.OnRelease(sample);
            else { try { Marshal.ReleaseComObject(sample); } catch { } }
        }
        else
        {
            Marshal.ReleaseComObject(sample);
            if (mediaBuffer is not null) Marshal.ReleaseComObject(mediaBuffer);
            if (frame.ReturnAfterUse && frame.FrameData is not null)
                _returnBuffer?.Invoke(frame.FrameData);
            frame.OnConsumed?.Invoke();
        }
    }

    private static List<IMFActivate> EnumerateH264Encoders()
    {
        // Use MFTEnumEx to find the registered H.264 encoders
        var outputType = new MftInteropHelpers.MFT_REGISTER_TYPE_INFO
        {
            guidMajorType = MediaFoundationGuids.MFMediaType_Video,
            guidSubtype = MediaFoundationGuids.MFVideoFormat_H264
        };

        nint typePtr = Marshal.AllocHGlobal(Marshal.SizeOf<MftInteropHelpers.MFT_REGISTER_TYPE_INFO>());
        Marshal.StructureToPtr(outputType, typePtr, false);

        try
        {
            // Sync, async and hardware MFTs are all requested. SORTANDFILTER lets Media Foundation
            // order and filter the list, and candidates are tried in that order.
            uint flags = MediaFoundationInterop.MFT_ENUM_FLAG_SYNCMFT | MediaFoundationInterop.MFT_ENUM_FLAG_ASYNCMFT | MediaFoundationInterop.MFT_ENUM_FLAG_HARDWARE | MediaFoundationInterop.MFT_ENUM_FLAG_SORTANDFILTER;

            int hr = MediaFoundationInterop.MFTEnumEx(
                MediaFoundationGuids.MFT_CATEGORY_VIDEO_ENCODER,
                flags,
                nint.Zero,
                typePtr,
                out nint ppMFTActivate,
                out uint pcMFTActivate);

            if (hr != MediaFoundationInterop.S_OK)
                throw new InvalidOperationException($"MFTEnumEx failed: 0x{(uint)hr:X8}");

            // This throw surfaces only when MFTEnum2 was skipped or returned nothing, and it fails
            // InitializeAsync.
            if (pcMFTActivate == 0)
                throw new InvalidOperationException("No H.264 encoder MFT found");

            var activators = new List<IMFActivate>((int)pcMFTActivate);
            for (uint i = 0; i < pcMFTActivate; i++)
            {
                // GetObjectForIUnknown adds a reference, so the one owned by the returned array is
                // released. The array itself is freed with CoTaskMemFree.
                nint unk = Marshal.ReadIntPtr(ppMFTActivate, (int)(i * nint.Size));
                activators.Add((IMFActivate)Marshal.GetObjectForIUnknown(unk));
                Marshal.Release(unk);
            }

            MediaFoundationInterop.CoTaskMemFree(ppMFTActivate);
            return activators;
        }
        finally
        {
            Marshal.FreeHGlobal(typePtr);
        }
    }

    /// <summary>
    /// Adapter-bound encoder enumeration using MFTEnum2.
    /// Requires a device manager + adapter LUID. Returns null if unavailable.
    /// </summary>
    private List<IMFActivate>? EnumerateH264EncodersForAdapter()
    {
        if (_deviceManager is null) return null;
        try
        {
            int openHr = _deviceManager.OpenDeviceHandle(out var handle);
            if (openHr != MediaFoundationInterop.S_OK) return null;

            long luid = 0;
            try
            {
                var iidDxgiDevice = typeof(IDXGIDevice).GUID;
                // With block set to true, LockDevice waits for the device rather than failing.
                int lockHr = _deviceManager.LockDevice(handle, ref iidDxgiDevice, out var dxgiPtr, true);
                if (lockHr != MediaFoundationInterop.S_OK || dxgiPtr == nint.Zero)
                {
                    _logger.LogInformation("MFTEnum2: LockDevice failed: 0x{HR:X8}", (uint)lockHr);
                    return null;
                }
                try
                {
                    var dxgiDevice = (IDXGIDevice)Marshal.GetObjectForIUnknown(dxgiPtr);
                    dxgiDevice.GetAdapter(out var adapterPtr);
                    if (adapterPtr != nint.Zero)
                    {
                        var adapter = (IDXGIAdapter)Marshal.GetObjectForIUnknown(adapterPtr);
                        adapter.GetDesc(out var desc);
                        luid = desc.AdapterLuid;
                        Marshal.ReleaseComObject(adapter);
                        Marshal.Release(adapterPtr);
                    }
                    Marshal.ReleaseComObject(dxgiDevice);
                }
                finally
                {
                    Marshal.Release(dxgiPtr);
                    _deviceManager.UnlockDevice(handle, false);
                }
            }
            finally
            {
                _deviceManager.CloseDeviceHandle(handle);
            }

            // A zero LUID is treated as no adapter, and enumeration falls back to MFTEnumEx.
            if (luid == 0)
            {
                _logger.LogInformation("MFTEnum2: adapter LUID is 0, skipping");
                return null;
            }
            _logger.LogInformation("MFTEnum2: adapter LUID = 0x{Luid:X16}", luid);

            // Create attributes with MFT_ENUM_ADAPTER_LUID
            MediaFoundationInterop.MFCreateAttributes(out var attrs, 1);
            attrs.SetUINT64(in MediaFoundationGuids.MFT_ENUM_ADAPTER_LUID, (ulong)luid);

            // Query H.264 encoders bound to this adapter
            var outputType = new MftInteropHelpers.MFT_REGISTER_TYPE_INFO
            {
                guidMajorType = MediaFoundationGuids.MFMediaType_Video,
                guidSubtype = MediaFoundationGuids.MFVideoFormat_H264
            };
            nint typePtr = Marshal.AllocHGlobal(Marshal.SizeOf<MftInteropHelpers.MFT_REGISTER_TYPE_INFO>());
            Marshal.StructureToPtr(outputType, typePtr, false);

            try
            {
                uint flags = MediaFoundationInterop.MFT_ENUM_FLAG_SYNCMFT | MediaFoundationInterop.MFT_ENUM_FLAG_ASYNCMFT | MediaFoundationInterop.MFT_ENUM_FLAG_HARDWARE | MediaFoundationInterop.MFT_ENUM_FLAG_SORTANDFILTER;

                int hr = MediaFoundationInterop.MFTEnum2(
                    MediaFoundationGuids.MFT_CATEGORY_VIDEO_ENCODER,
                    flags,
                    nint.Zero,
                    typePtr,
                    attrs,
                    out var ppActivate,
                    out uint count);

                // attrs is released before the hr check so both the success and failure paths free
                // it.
                Marshal.ReleaseComObject(attrs);

                if (hr != MediaFoundationInterop.S_OK)
                {
                    _logger.LogInformation("MFTEnum2 failed: 0x{HR:X8}, falling back to MFTEnumEx", (uint)hr);
                    return null;
                }

                _logger.LogInformation("MFTEnum2 returned {Count} adapter-bound H.264 encoder MFT(s)", count);
                if (count == 0) return null;

                var activators = new List<IMFActivate>((int)count);
                for (uint i = 0; i < count; i++)
                {
                    nint unk = Marshal.ReadIntPtr(ppActivate, (int)(i * nint.Size));
                    activators.Add((IMFActivate)Marshal.GetObjectForIUnknown(unk));
                    Marshal.Release(unk);
                }
                MediaFoundationInterop.CoTaskMemFree(ppActivate);
                return activators;
            }
            finally
            {
                Marshal.FreeHGlobal(typePtr);
            }
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "MFTEnum2: threw");
            return null;
        }
    }

    private static string DescribeActivator(IMFActivate activator)
    {
        string name = TryGetActivatorString(activator, MediaFoundationGuids.MFT_FRIENDLY_NAME_Attribute) ?? "<unnamed>";
        string? hwUrl = TryGetActivatorString(activator, MediaFoundationGuids.MFT_ENUM_HARDWARE_URL_Attribute);
        return hwUrl is null ? $"{name} (software)" : $"{name} (hardware: {hwUrl})";
    }

    private static string? TryGetActivatorString(IMFActivate activator, Guid key)
    {
        nint pStr = nint.Zero;
        try
        {
            // The string is freed in finally whether or not conversion succeeded. A missing
            // attribute returns null.
            activator.GetAllocatedString(ref key, out pStr, out _);
            return pStr != nint.Zero ? Marshal.PtrToStringUni(pStr) : null;
        }
        catch { return null; }
        finally
        {
            if (pStr != nint.Zero) MediaFoundationInterop.CoTaskMemFree(pStr);
        }
    }

    /// <summary>
    /// Walk the encoder's supported type list and log one line per available
    /// type. We enumerate until GetXAvailableType returns an error (usually
    /// MF_E_NO_MORE_TYPES). Bounded at 16 indices to avoid runaway enumeration
    /// on misbehaving MFTs.
    /// </summary>
    private void LogSupportedTypes(IMFTransform encoder, bool output, string desc)
    {
        var label = output ? "output" : "input";
        var collected = new List<string>();
        for (uint i = 0; i < 16; i++)
        {
            int hr;
            IMFMediaType? mt;
            if (output)
            {
                hr = encoder.GetOutputAvailableType(0, i, out mt);
            }
            else
            {
                hr = encoder.GetInputAvailableType(0, i, out mt);
            }
            if (hr != MediaFoundationInterop.S_OK)
                break;
            collected.Add($"#{i} {DescribeMediaType(mt!)}");
            Marshal.ReleaseComObject(mt!);
        }
        if (collected.Count == 0)
            _logger.LogInformation("  [{Desc}] enumerated no {Label} types", desc, label);
        else
            _logger.LogInformation("  [{Desc}] supports {Count} {Label} type(s): {List}",
                desc, collected.Count, label, string.Join("; ", collected));
    }

    private static string DescribeMediaType(IMFMediaType type)
    {
        var parts = new List<string>();

        var subtypeKey = MediaFoundationGuids.MF_MT_SUBTYPE;
        try { type.GetGUID(ref subtypeKey, out Guid subtype); parts.Add(SubtypeName(subtype)); } catch { }

        var profileKey = MediaFoundationGuids.MF_MT_MPEG2_PROFILE;
        try { type.GetUINT32(ref profileKey, out uint profile); parts.Add(profile switch { MediaFoundationInterop.eAVEncH264VProfile_Base => "Baseline", MediaFoundationInterop.eAVEncH264VProfile_Main => "Main", MediaFoundationInterop.eAVEncH264VProfile_High => "High", _ => $"Profile{profile}" }); } catch { }

        var levelKey = MediaFoundationGuids.MF_MT_MPEG2_LEVEL;
        try { type.GetUINT32(ref levelKey, out uint level); parts.Add($"L{level / 10}.{level % 10}"); } catch { }

        var frameSizeKey = MediaFoundationGuids.MF_MT_FRAME_SIZE;
        // Frame size packs the width in the upper 32 bits and the height in the lower 32, so
        // 1920×1080 is (1920 << 32) | 1080.
        try { type.GetUINT64(ref frameSizeKey, out ulong fs); parts.Add($"{(int)(fs >> 32)}x{(int)(fs & 0xFFFFFFFF)}"); } catch { }

        var frameRateKey = MediaFoundationGuids.MF_MT_FRAME_RATE;
        // Frame rate packs the numerator high and the denominator low. With F0, 30000/1001 prints
        // as 30fps.
        try { type.GetUINT64(ref frameRateKey, out ulong fr); int num = (int)(fr >> 32), den = (int)(fr & 0xFFFFFFFF); if (den > 0) parts.Add($"{(double)num / den:F0}fps"); } catch { }

        var avgBitrateKey = MediaFoundationGuids.MF_MT_AVG_BITRATE;
        try { type.GetUINT32(ref avgBitrateKey, out uint bitrate); parts.Add($"{bitrate / 1000}kbps"); } catch { }

        return parts.Count > 0 ? string.Join(" ", parts) : "<empty>";
    }

    private static string SubtypeName(Guid subtype)
    {
        // FourCC-based subtypes share the base GUID suffix; anything else is
        // rendered as the full GUID.
        var bytes = subtype.ToByteArray();
        // The suffix is compared in ToByteArray order, where Data2 and Data3 are little-endian, so
        // …-0000-0010-8000-00AA00389B71 reads 0000, 1000, 800000AA00389B71. For MFVideoFormat_NV12
        // the first four bytes are 4E 56 31 32, printed as NV12.
        const string fccSuffix = "00001000800000AA00389B71";
        string hex = BitConverter.ToString(bytes).Replace("-", "");
        if (!hex[8..].Equals(fccSuffix, StringComparison.OrdinalIgnoreCase))
            return subtype.ToString("B");
        // The first 4 bytes are the FourCC (little-endian). Render as a 4-char ASCII
        // tag when printable, else fall back to the GUID so we never emit mojibake.
        for (int i = 0; i < 4; i++)
        {
            if (bytes[i] < 0x20 || bytes[i] > 0x7e) return subtype.ToString("B");
        }
        return $"{(char)bytes[0]}{(char)bytes[1]}{(char)bytes[2]}{(char)bytes[3]}";
    }

    private void FinalizeInternal()
    {
        // CompleteAdding runs first so producers cannot add while the backlog is drained. In async
        // mode the backlog is not encoded here; those frames are released later, either by the
        // worker loop once _encoder is null or by Dispose.
        try { _frameQueue.CompleteAdding(); } catch { }
        // Frames still queued belong to the recording: encode them before the drain (sync MFTs).
        if (!_isAsync) while (_frameQueue.TryTake(out var pending)) WriteFrameInternal(pending);

        if (_encoder is not null)
        {
            if (_isAsync)
            {
                // Async drain: let the MFT emit DrainComplete rather than
                // flushing immediately. Arm the drain-complete event, tell the
                // MFT to drain, wait (bounded) for the event, then fall through
                // to END_OF_STREAM.
                _drainComplete.Reset();
                try { _encoder.ProcessMessage(MFT_MESSAGE_COMMAND_DRAIN, UIntPtr.Zero); } catch { }
                // The wait runs on the worker thread without holding _processLock. DrainComplete
                // (603) arrives through MfAsyncCallback.Invoke, which takes that lock, so waiting
                // inside the lock would hold the event back until the 5 s timeout.
                if (!_drainComplete.Wait(5000))
                    _logger.LogWarning("Async drain did not complete within 5s — finalising anyway");
            }
            else
            {
                try { _encoder.ProcessMessage(MFT_MESSAGE_COMMAND_DRAIN, UIntPtr.Zero); } catch { }
                // After COMMAND_DRAIN, DrainOutput keeps calling ProcessOutput until
                // NEED_MORE_INPUT, at which point every buffered frame has reached the muxer.
                DrainOutput();
            }

            // END_OF_STREAM and END_STREAMING follow the drain and come before the transform is
            // released.
            try { _encoder.ProcessMessage(MFT_MESSAGE_NOTIFY_END_OF_STREAM, UIntPtr.Zero); } catch { }
            try { _encoder.ProcessMessage(MFT_MESSAGE_NOTIFY_END_STREAMING, UIntPtr.Zero); } catch { }

            ReleaseEncoder();
        }

        // The count is read before the muxer is stopped and dropped, so the check below still has
        // it.
        int mp4SampleCount = _muxer?.SampleCount ?? 0;
        if (_muxer is not null) { _muxer.Stop(); _muxer = null; }

        _logger.LogInformation(
            "DirectMftVideoEncoder finalized: {N} input frames, {D} dropped, {K} keyframes",
            _frameCount, _droppedFrames, _keyframeCount);

        // B-frames are disabled, so each accepted input is expected to yield exactly one muxer
        // sample.
        if (mp4SampleCount != _frameCount)
        {
            _logger.LogWarning(
                "Sample count mismatch: encoder accepted {N} input frames but muxer received {M} samples",
                _frameCount, mp4SampleCount);
        }
        // The 1024-byte threshold applies to the avcC size of the first keyframe.
        if (_firstKeyframeBytes >= 0 && _firstKeyframeBytes < 1024)
        {
            _logger.LogWarning(
                "First IDR keyframe is only {B} bytes — encoder may have produced an empty keyframe",
                _firstKeyframeBytes);
        }
        if (_keyframeCount == 0 && _frameCount > 0)
        {
            _logger.LogWarning(
                "No keyframes detected across {N} input frames — file is undecodable from any seek point",
                _frameCount);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _frameQueue.CompleteAdding();
        _actionQueue.CompleteAdding();
        // The Join is bounded at 10 s. A worker still running after that can hit
        // ObjectDisposedException from the collections disposed below, which WorkerLoop catches.
        _workerThread.Join(timeout: TimeSpan.FromSeconds(10));

        // Release any frames still queued so their buffers (CPU pool buffers
        // or GPU IMFSample references) aren't leaked once the encoder is gone.
        while (_frameQueue.TryTake(out var leftover))
        {
            // This runs on the calling thread. Frames are left here only if the worker exited or
            // timed out with items still queued.
            ReleaseFrameWorkItem(leftover);
        }

        _frameQueue.Dispose();
        _actionQueue.Dispose();

        if (_d3dDevice != nint.Zero)
        {
            // This matches the AddRef in the constructor.
            Marshal.Release(_d3dDevice);
            _d3dDevice = nint.Zero;
        }
    }

    private readonly record struct FrameWorkItem(
        byte[]? FrameData,
        int DataLength,
        long TimestampTicks,
        bool ReturnAfterUse,
        IMFSample? Sample,
        Action<IMFSample>? OnRelease,
        Action? OnConsumed = null);
}
