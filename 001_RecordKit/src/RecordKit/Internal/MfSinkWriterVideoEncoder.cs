using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using RecordKit.Internal.Interop;

namespace RecordKit.Internal;

/// <summary>
/// H.264/HEVC encoder using the Media Foundation Sink Writer with an in-process
/// sample-grabber sink:
///
///   sink writer → SampleGrabberSinkActivate.ActivateObject() → SampleGrabberSink
///               → [callback delivers encoded samples] → FragmentedMp4Muxer
///
/// The sink writer is free to choose either a hardware MFT (if a GPU exposes one
/// to MF) or the Microsoft H.264 Encoder MFT (software).
///
/// NV12 samples and BGRA frames are queued and encoded on a dedicated worker thread;
/// the resulting access units are muxed on the grabber's delivery thread.
/// </summary>
public sealed class MfSinkWriterVideoEncoder : IDisposable, IVideoEncoderPipeline
{
    private readonly ILogger _logger;
    private readonly Stream _muxerOutput;
    private readonly int _inputWidth;
    private readonly int _inputHeight;
    private readonly int _outputWidth;
    private readonly int _outputHeight;
    private readonly int _fps;
    private IMFSinkWriter? _writer;
    private IMFMediaSink? _sink;
    private GrabberCallback? _callback;
    private readonly Action<byte[]>? _returnBuffer;
    private readonly Thread _workerThread;
    private FragmentedMp4Muxer? _muxer;
    private volatile bool _muxerStopped;
    private volatile bool _disposed;
    private bool _begun;          // _writer.BeginWriting() was issued
    private bool _firstSampleSeen;
    private int _droppedFrames;
    private int _sizeMismatchReported;
    private byte[]? _nv12Buffer;

    // Queue-full drop bookkeeping — a burst emits ONE Warning at its start; the
    // periodic stats carry the running counts.
    private long _dropBurstStartMs;

    // Periodic stats (worker thread only). Proves the frame path is alive during long runs.
    private const int StatsIntervalMs = 5000;
    private long _lastStatsMs;
    private int _samplesAtLastStats;
    private int _droppedAtLastStats;

    // TEST-INJECTION — armed only through MELRILIA_SIM_ENCODER_STALL_MS
    private readonly int _simStallAfterMs;
    private long _simFirstOutputMs;
    private int _simStallLogged;
    // Thread-safe hand-off to the worker:
    //   _frameQueue  — frames added by WriteFrame, taken by the worker
    //   _actionQueue — initialize/finalize actions, run on the worker
    //   _muxerLock   — guards muxer Stop vs. HandleEncodedSample from the grabber thread
    private readonly BlockingCollection<FrameWorkItem> _frameQueue = new(boundedCapacity: 5);
    private readonly BlockingCollection<Action> _actionQueue = new(boundedCapacity: 5);
    private readonly object _muxerLock = new();

    /// <summary>
    /// Monotonic-PTS guard: frames whose presentation time is at or below the last
    /// submitted one are dropped instead of being handed to the encoder.
    /// </summary>
    private long _firstTimestampTicks = -1;
    private long _lastSubmittedPtsTicks = -1;

    // NV12 subtype GUID
    private static readonly Guid MFVideoFormat_NV12 =
        new("3231564E-0000-0010-8000-00AA00389B71");

    // HEVC subtype GUID 'HEVC' (Microsoft HEVC Video Encoder MFT FOURCC)
    private static readonly Guid MFVideoFormat_HEVC =
        new("43564548-0000-0010-8000-00AA00389B71");

    private readonly VideoCodec _codec;

    /// <summary>
    /// CLSID of the Microsoft H.264 Encoder MFT (CMSH264EncoderMFT). Used in
    /// DescribeByClsid to name the software encoder when it publishes no friendly name.
    /// </summary>
    private static readonly Guid CLSID_CMSH264EncoderMFT =
        new("6ca50344-051a-4ded-9779-a43305165e35");

    /// <summary>HEVC Main Profile, 4:2:0, 8-bit (eAVEncH265VProfile_Main_420_8 = 1).</summary>
    private const uint eAVEncH265VProfile_Main_420_8 = 1u;

    // ── Public surface ──────────────────────────────────────────────────────

    public event EventHandler<RecordingFailedEventArgs>? RecordingFailed;
    public event EventHandler<RecordingEndedEventArgs>? RecordingEnded;

    public int DroppedFrames => _droppedFrames;
    public int SampleCount => _muxer?.SampleCount ?? 0;
    public bool CanAcceptFrame => !_disposed && _frameQueue.Count < _frameQueue.BoundedCapacity;
    public bool IsHardwareEncoder { get; private set; }

    // ── Construction ───────────────────────────────────────────────────────

    public MfSinkWriterVideoEncoder(
        ILogger logger,
        Stream muxerOutput,
        int inputWidth, int inputHeight,
        int outputWidth, int outputHeight,
        int fps = 30,
        Action<byte[]>? returnBuffer = null,
        IntPtr d3dDevice = default,
        VideoCodec codec = VideoCodec.H264)
    {
        _logger = logger;
        _muxerOutput = muxerOutput;
        _inputWidth = inputWidth;
        _inputHeight = inputHeight;
        _outputWidth = outputWidth;
        _outputHeight = outputHeight;
        _fps = fps;
        _returnBuffer = returnBuffer;
        _codec = codec;
        // 0 = no stall armed (variable missing or not a number).
        int.TryParse(Environment.GetEnvironmentVariable("MELRILIA_SIM_ENCODER_STALL_MS"), out _simStallAfterMs);

        _workerThread = new Thread(WorkerLoop) { Name = "MfSinkWriterVideoEncoderWorker", IsBackground = true };
        _workerThread.SetApartmentState(ApartmentState.MTA);
        _workerThread.Start();
    }

    /// <summary>
    /// Create sink writer + grabber sink using the encoded output format directly.
    /// Completes once the pipeline has begun writing.
    /// </summary>
    public Task InitializeAsync(uint bitrate)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation off the worker
        // thread. Otherwise it could run inline inside the action and stall the frame loop. Add
        // blocks while five actions are already pending.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // InitializeInternal must run on the worker, the thread that called MFStartup. The task
        // completes only after BeginWriting, or faults with the thrown exception.
        _actionQueue.Add(() =>
        {
            try { InitializeInternal(bitrate); tcs.SetResult(); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Convert BGRA input to NV12 and hand it to the encoder.
    /// The data buffer is returned to the pool after conversion.
    /// </summary>
    public bool WriteFrame(byte[] data, int dataLength, long timestampTicks, bool returnAfterUse = true, Action? onConsumed = null)
    {
        // On every false return from this overload, the buffer has already been returned (when
        // returnAfterUse) and onConsumed has run. The caller must not touch either again.
        if (_disposed)
        {
            if (returnAfterUse) _returnBuffer?.Invoke(data);
            onConsumed?.Invoke(); // frame was never consumed — owner must still return a pool buffer
            return false;
        }

        // Any frame size other than the configured input cannot be converted (BgraToNv12
        // would index out of bounds and crash the worker thread) — drop it at the boundary.
        var expectedBytes = _inputWidth * _inputHeight * 4;
        if (dataLength != expectedBytes)
        {
            // Logged only once per encoder instance. Later mismatches only raise the dropped
            // count.
            if (Interlocked.CompareExchange(ref _sizeMismatchReported, 1, 0) == 0)
                _logger.LogError(
                    "MfSinkWriterVideoEncoder: frame buffer is {Actual} bytes but encoder expects {Expected} for input {IW}x{IH}. Capture source and encoder disagree on frame size — all frames will be dropped.",
                    dataLength, expectedBytes, _inputWidth, _inputHeight);
            Interlocked.Increment(ref _droppedFrames);
            if (returnAfterUse) _returnBuffer?.Invoke(data);
            onConsumed?.Invoke();
            return false;
        }

        // Ownership of the buffer passes to the queue here. From now on, the worker or the
        // eviction path is responsible for returning it.
        if (!EnqueueOrEvictOldest(new FrameWorkItem(
                FrameData: data, DataLength: dataLength, TimestampTicks: timestampTicks,
                ReturnAfterUse: returnAfterUse, Sample: null, OnRelease: null, OnConsumed: onConsumed)))
        {
            if (returnAfterUse) _returnBuffer?.Invoke(data);
            onConsumed?.Invoke();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Encode a D3D11-backed IMFSample (NV12 GPU surface) directly, no CPU copy.
    /// The sample is released through <paramref name="onRelease"/> (or ReleaseComObject)
    /// once it has been written or dropped.
    /// </summary>
    public bool WriteFrame(IMFSample sample, long timestampTicks, Action<IMFSample>? onRelease = null)
    {
        // On every path the sample is released exactly once, through onRelease when given or
        // ReleaseComObject otherwise. The caller gives up the sample either way.
        if (_disposed)
        {
            SafeReleaseSample(sample, onRelease);
            return false;
        }

        if (!EnqueueOrEvictOldest(new FrameWorkItem(
                FrameData: null, DataLength: 0, TimestampTicks: timestampTicks,
                ReturnAfterUse: false, Sample: sample, OnRelease: onRelease)))
        {
            SafeReleaseSample(sample, onRelease);
            return false;
        }
        return true;
    }

    public Task FinalizeAsync()
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Queued behind any pending actions but ahead of queued frames. FinalizeInternal itself
        // drains the frame queue first.
        _actionQueue.Add(() =>
        {
            try { FinalizeInternal(); tcs.SetResult(); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    public void EndRecording(RecordingEndReason reason, string? detail = null)
        => RecordingEnded?.Invoke(this, new RecordingEndedEventArgs(reason, detail));

    // ── Worker ──────────────────────────────────────────────────────────────

    private void WorkerLoop()
    {
        // MFStartup and every sink writer call live on this one MTA worker thread, so no MF object
        // here is used from two threads except the grabber callback.
        MediaFoundationInterop.MFStartup(MediaFoundationInterop.MF_VERSION, MediaFoundationInterop.MFSTARTUP_FULL);
        try
        {
            while (!_disposed)
            {
                // Actions are polled before frames, with a 1 ms wait, so Initialize and Finalize
                // are never stuck behind a full frame queue.
                if (_actionQueue.TryTake(out var action, millisecondsTimeout: 1))
                { action(); continue; }

                if (_frameQueue.TryTake(out var frame, millisecondsTimeout: 5))
                {
                    try { WriteFrameInternal(frame); }
                    catch (Exception ex)
                    {
                        // Survive a single bad frame rather than tearing down the whole encoder worker
                        Interlocked.Increment(ref _droppedFrames);
                        // With n & 0x3F == 1, the 1st, 65th, 129th… drop are logged.
                        // _droppedFrames is shared with the PTS guard and eviction, so the count
                        // spans all drop causes.
                        if ((_droppedFrames & 0x3F) == 1)   // every 64th failure to bound log volume
                            _logger.LogWarning(ex, "WriteFrameInternal threw — frame dropped");
                    }
                }
                LogPeriodicStatsIfDue();
            }
            // Drain remaining actions so any awaiting callers unblock
            while (_actionQueue.TryTake(out var drain)) drain();
        }
        catch (ObjectDisposedException) when (_disposed) { /* expected at shutdown */ }
        catch (Exception ex) when (_disposed)
        {
            _logger.LogDebug(ex, "MfSinkWriter worker loop exited during teardown");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "MfSinkWriter worker loop terminated unexpectedly");
            StopMuxer();
            // Raised on the worker thread after the muxer is stopped, so handlers see a closed
            // output.
            RecordingFailed?.Invoke(this, new RecordingFailedEventArgs(ex, "Video encoder worker terminated unexpectedly"));
        }
        finally
        {
            // Unconditional MFShutdown balances the unconditional MFStartup above.
            try { MediaFoundationInterop.MFShutdown(); }
            catch { /* best effort */ }
        }
    }

    // ── Init ────────────────────────────────────────────────────────────────

    private void InitializeInternal(uint bitrate)
    {
        // The muxer starts before the sink exists, so any encoded sample the grabber delivers
        // finds a running muxer.
        _muxer = new FragmentedMp4Muxer(_logger, _muxerOutput, _outputWidth, _outputHeight, bitrate, _codec);
        _muxer.Start();

        bool isHevc = _codec == VideoCodec.Hevc;

        // ── Output type (H.264 High Profile or HEVC Main Profile) ─────────────
        // MF_MT_MPEG2_PROFILE takes the codec-API profile enums:
        //   H.264 baseline=66, main=77, high=100
        //   HEVC Main Profile is eAVEncH265VProfile_Main_420_8 (defined above)
        MediaFoundationInterop.MFCreateMediaType(out var outType);
        outType.SetGUID(MediaFoundationGuids.MF_MT_MAJOR_TYPE, MediaFoundationGuids.MFMediaType_Video);
        outType.SetGUID(MediaFoundationGuids.MF_MT_SUBTYPE,
            isHevc ? MFVideoFormat_HEVC : MediaFoundationGuids.MFVideoFormat_H264);
        outType.SetUINT32(MediaFoundationGuids.MF_MT_AVG_BITRATE, bitrate);
        outType.SetUINT32(MediaFoundationGuids.MF_MT_INTERLACE_MODE, MediaFoundationInterop.MFVideoInterlace_Progressive);
        // HEVC: Main profile. H.264: High profile, level picked from resolution and
        // frame rate (PickH264Level).
        if (isHevc)
        {
            outType.SetUINT32(MediaFoundationGuids.MF_MT_MPEG2_PROFILE, eAVEncH265VProfile_Main_420_8);
        }
        else
        {
            outType.SetUINT32(MediaFoundationGuids.MF_MT_MPEG2_PROFILE, MediaFoundationInterop.eAVEncH264VProfile_High);
            // The level is derived from the output size and frame rate, not the input size,
            // because the encoder only sees scaled frames.
            outType.SetUINT32(MediaFoundationGuids.MF_MT_MPEG2_LEVEL,
                DirectMftVideoEncoder.PickH264Level(_outputWidth, _outputHeight, _fps));
        }
        MediaFoundationInterop.SetFrameSize(outType, _outputWidth, _outputHeight);
        MediaFoundationInterop.SetFrameRate(outType, _fps, 1);
        MediaFoundationInterop.SetPixelAspectRatio(outType, 1, 1);

        // ── Sample grabber sink ───────────────────────────────────────────────
        _callback = new GrabberCallback(this);
        var hr = MfSampleGrabber.MFCreateSampleGrabberSinkActivate(outType, _callback, out var activate);
        if (hr != 0) throw new InvalidOperationException($"MFCreateSampleGrabberSinkActivate failed 0x{hr:X8}");

        // Ignore clock so timestamps we supply are used directly.
        activate.SetUINT32(MfSampleGrabber.MF_SAMPLEGRABBERSINK_IGNORE_CLOCK, 1);

        // Activate to get the actual IMFMediaSink
        var iid = MfSampleGrabber.IID_IMFMediaSink;
        // ActivateObject returns an AddRef'd raw pointer. GetObjectForIUnknown takes its own
        // reference for the RCW, so the raw one is released right after. The same pattern is used
        // everywhere a pointer is wrapped below.
        activate.ActivateObject(ref iid, out var pSink);
        _sink = (IMFMediaSink)Marshal.GetObjectForIUnknown(pSink);
        Marshal.Release(pSink);

        // ── Sink writer with the grabber sink ─────────────────────────────────
        // Hardware transforms allowed; throttling disabled so the writer never blocks the worker.
        MediaFoundationInterop.MFCreateAttributes(out var attrs, 2);
        attrs.SetUINT32(MediaFoundationGuids.MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1);
        attrs.SetUINT32(MediaFoundationGuids.MF_SINK_WRITER_DISABLE_THROTTLING, 1);
        // Hardware MFTs are allowed, so which encoder gets loaded is only known after
        // BeginWriting. DetectHardware reports it then.
        hr = MediaFoundationInterop.MFCreateSinkWriterFromMediaSink(
            _sink, attrs, out var writer);
        if (hr != 0) throw new InvalidOperationException($"MFCreateSinkWriterFromMediaSink failed 0x{hr:X8}");
        _writer = writer;

        // Set the NV12 input type and begin writing up front.
        EnsureBegun(bitrate);
    }

    /// <summary>
    /// Configure input NV12 type and begin writing the encoded output. Idempotent.
    /// </summary>
    private void EnsureBegun(uint bitrate)
    {
        // Returns early once writing has begun. Without a writer there is nothing to configure.
        if (_begun || _writer == null) return;

        MediaFoundationInterop.MFCreateMediaType(out var inType);
        inType.SetGUID(MediaFoundationGuids.MF_MT_MAJOR_TYPE, MediaFoundationGuids.MFMediaType_Video);
        inType.SetGUID(MediaFoundationGuids.MF_MT_SUBTYPE, MFVideoFormat_NV12);
        inType.SetUINT32(MediaFoundationGuids.MF_MT_INTERLACE_MODE, MediaFoundationInterop.MFVideoInterlace_Progressive);
        // The input type uses the output size. BgraToNv12 scales each frame to the output
        // dimensions, and GPU samples must already be that size.
        MediaFoundationInterop.SetFrameSize(inType, _outputWidth, _outputHeight);
        MediaFoundationInterop.SetFrameRate(inType, _fps, 1);
        MediaFoundationInterop.SetPixelAspectRatio(inType, 1, 1);

        // Encoder settings: no B-frames, two-second GOP, bitrate-constrained rate control.
        var hr = ConfigureInputType(inType, bitrate, rateControl: true);
        if (hr != 0)
        {
            // Not every encoder accepts rate control through CODECAPI attributes.
            // Non-fatal: retry without rate control and keep the encoder's defaults.
            _logger.LogWarning("SetInputMediaType with rate control failed 0x{HR:X8}; retrying with the encoder's default rate control", (uint)hr);
            // The retry builds fresh attributes that keep zero B-frames, the GOP size and CABAC
            // and omit only the rate-control keys.
            hr = ConfigureInputType(inType, bitrate, rateControl: false);
        }
        if (hr != 0)
            throw new InvalidOperationException($"SetInputMediaType failed 0x{hr:X8}");

        // BeginWriting finalises the pipeline; input types cannot change afterwards.
        hr = _writer.BeginWriting();
        if (hr != 0) throw new InvalidOperationException($"BeginWriting failed 0x{hr:X8}");
        _begun = true;
        DetectHardware();
        LogRateControl();
    }

    private int ConfigureInputType(IMFMediaType inType, uint bitrate, bool rateControl)
    {
        MediaFoundationInterop.MFCreateAttributes(out var inputAttrs, 6);
        inputAttrs.SetUINT32(MediaFoundationGuids.CODECAPI_AVEncMPVDefaultBPictureCount, 0);
        // Two seconds of frames: 60 at 30 fps.
        inputAttrs.SetUINT32(MediaFoundationGuids.CODECAPI_AVEncMPVGOPSize, (uint)(_fps * 2));
        if (rateControl)
        {
            inputAttrs.SetUINT32(MediaFoundationGuids.CODECAPI_AVEncCommonRateControlMode,
                (uint)MfRateControlMode.eAVEncCommonRateControlMode_PeakConstrainedVBR);
            inputAttrs.SetUINT32(MediaFoundationGuids.CODECAPI_AVEncCommonMeanBitRate, bitrate);
            // The peak is 1.5x the mean, e.g. 4,000,000 → 6,000,000 bit/s. The arithmetic is
            // unchecked uint, so a bitrate above 1,431,655,765 wraps bitrate*3 and gives a small
            // peak.
            inputAttrs.SetUINT32(MediaFoundationGuids.CODECAPI_AVEncCommonMaxBitRate, bitrate * 3u / 2u);
        }
        // H.264 only: enable CABAC. Skipped on the HEVC path.
        if (_codec == VideoCodec.H264)
            inputAttrs.SetUINT32(MediaFoundationGuids.CODECAPI_AVEncH264CABACEnable, 1u);

        // The attributes are passed as a raw IUnknown. The extra reference taken here is dropped
        // in finally whether or not the call succeeds.
        var inputAttrsPtr = Marshal.GetIUnknownForObject(inputAttrs);
        try
        {
            return _writer!.SetInputMediaType(0, inType, inputAttrsPtr);
        }
        finally
        {
            Marshal.Release(inputAttrsPtr);
        }
    }

    /// <summary>
    /// Read back the encoder's effective rate-control settings and log them, so the
    /// mode and bitrates actually in use are visible in the log.
    /// </summary>
    private void LogRateControl()
    {
        try
        {
            var sw = _writer;
            if (sw == null) return;
            // An empty service GUID together with an interface IID queries the objects in the
            // stream's pipeline for that interface, which is how the encoder is reached.
            var iid = Guid.Empty;
            var iidApi = MediaFoundationGuids.IID_ICodecAPI;
            var hr = sw.GetServiceForStream(0, ref iid, ref iidApi, out var pApi);
            if (hr != 0 || pApi == IntPtr.Zero) return;
            var api = ((ICodecAPI)Marshal.GetObjectForIUnknown(pApi));
            Marshal.Release(pApi);

            static string ReadValue(Guid key, ref ICodecAPI a)
            {
                var hr = a.GetValue(ref key, out var v);
                // "n/a" when the encoder refuses the key. A value that is not a 32-bit unsigned
                // shows its variant type code instead.
                return hr != 0 ? "n/a" : v.vt == MediaFoundationInterop.VT_UI4 ? v.ulVal.ToString() : $"vt{v.vt}";
            }

            _logger.LogInformation(
                "MfSinkWriter rate control: mode={Mode} mean={Mean} max={Max}",
                ReadValue(MediaFoundationGuids.CODECAPI_AVEncCommonRateControlMode, ref api),
                ReadValue(MediaFoundationGuids.CODECAPI_AVEncCommonMeanBitRate, ref api),
                ReadValue(MediaFoundationGuids.CODECAPI_AVEncCommonMaxBitRate, ref api));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read encoder rate control");
        }
    }
    private void WriteFrameInternal(FrameWorkItem frame)
    {
        if (_writer == null)
        {
            ReleaseFrameWorkItem(frame);
            return;
        }

        // The first frame defines time zero, so the first written sample has PTS 0 whatever its
        // raw timestamp is.
        if (_firstTimestampTicks < 0) _firstTimestampTicks = frame.TimestampTicks;
        var presentationTimeTicks = frame.TimestampTicks - _firstTimestampTicks;

        // Monotonic-PTS guard: drop — never submit — anything at or below the last accepted PTS.
        if (presentationTimeTicks <= _lastSubmittedPtsTicks && _lastSubmittedPtsTicks >= 0)
        {
            Interlocked.Increment(ref _droppedFrames);
            if ((_droppedFrames & 0x3F) == 1)   // bounded: every 64th request
                _logger.LogWarning("Dropping frame with non-monotonic PTS {Pts} (last accepted {Last})",
                    presentationTimeTicks, _lastSubmittedPtsTicks);
            ReleaseFrameWorkItem(frame);
            return;
        }
        // Recorded before WriteSample, so a frame whose write fails still advances the guard.
        _lastSubmittedPtsTicks = presentationTimeTicks;

        if (frame.Sample != null)
        {
            // GPU-resident D3D11 sample — no CPU copy.
            frame.Sample.SetSampleTime(presentationTimeTicks);
            // Duration is 100 ns ticks per frame: 10,000,000 / 30 = 333,333 at 30 fps. fps must be
            // positive or this divides by zero.
            frame.Sample.SetSampleDuration(TimeSpan.TicksPerSecond / _fps);

            var hrWrite = _writer.WriteSample(0, frame.Sample);
            // The sample is released right after WriteSample, whether or not the write succeeded.
            if (frame.OnRelease != null) frame.OnRelease(frame.Sample);
            else { try { Marshal.ReleaseComObject(frame.Sample); } catch { } }

            if (hrWrite != 0)
            {
                Interlocked.Increment(ref _droppedFrames);
                _logger.LogWarning("WriteSample failed 0x{HR:X8}", (uint)hrWrite);
            }
            return;
        }
        else
        {
            if (frame.FrameData == null)
            {
                ReleaseFrameWorkItem(frame);
                return;
            }

            // Persistent NV12 scratch buffer avoids a large allocation per frame;
            // safe to reuse on the single-threaded worker
            int nv12Size = _outputWidth * _outputHeight * 3 / 2;
            // Grows only; a smaller later size reuses the larger buffer.
            if (_nv12Buffer == null || _nv12Buffer.Length < nv12Size) _nv12Buffer = new byte[nv12Size];
            H264BitstreamUtil.BgraToNv12(frame.FrameData, frame.DataLength, _nv12Buffer, _inputWidth, _inputHeight, _outputWidth, _outputHeight);

            // The BGRA data has been copied: return the pool buffer and signal the owner.
            if (frame.ReturnAfterUse) _returnBuffer?.Invoke(frame.FrameData);
            frame.OnConsumed?.Invoke(); // the copy is consumed — owner may free its slot/buffer

            // A fresh MF buffer per frame is handed to the writer, so the reused scratch buffer
            // never reaches the pipeline.
            MediaFoundationInterop.MFCreateMemoryBuffer((uint)nv12Size, out var buffer);
            buffer.Lock(out var dataPtr, out _, out _);
            Marshal.Copy(_nv12Buffer, 0, dataPtr, nv12Size);
            buffer.Unlock();
            buffer.SetCurrentLength((uint)nv12Size);

            MediaFoundationInterop.MFCreateSample(out var mfSample);
            mfSample.AddBuffer(buffer);
            mfSample.SetSampleTime(presentationTimeTicks);
            mfSample.SetSampleDuration(TimeSpan.TicksPerSecond / _fps);

            var hrWrite = _writer.WriteSample(0, mfSample);
            // These release this code's references only. The writer holds its own if it still
            // needs the sample.
            Marshal.ReleaseComObject(mfSample);
            Marshal.ReleaseComObject(buffer);

            if (hrWrite != 0)
            {
                Interlocked.Increment(ref _droppedFrames);
                _logger.LogWarning("WriteSample failed 0x{HR:X8}", (uint)hrWrite);
            }
        }
    }

    // ── Grabber sink callback ──────────────────────────────────────────────

    /// <summary>
    /// Called by the sample grabber sink on its delivery thread for each encoded
    /// sample. Converts from Annex-B to length-prefixed NAL units, takes the parameter
    /// sets from the first sample, and forwards to the muxer.
    /// </summary>
    private void HandleEncodedSample(byte[] annexB, long ptsTicks)
    {
        // Fast exit without the lock. _muxerStopped is checked again inside the lock because
        // StopMuxer can run in between.
        if (_muxer == null || _muxerStopped) return;

        // TEST-INJECTION: simulate a stalled encoder that keeps "producing" but stops writing.
        // Unset by default (a non-numeric/absent var yields 0, so the branch is skipped).
        if (_simStallAfterMs > 0)
        {
            // Armed only when the stall variable holds a positive number. Once the interval has
            // passed since the first output, every sample is discarded before muxing, with one
            // warning in total.
            if (_simFirstOutputMs == 0) _simFirstOutputMs = Environment.TickCount64;
            else if (Environment.TickCount64 - _simFirstOutputMs > _simStallAfterMs)
            {
                if (Interlocked.CompareExchange(ref _simStallLogged, 1, 0) == 0)
                    _logger.LogWarning("TEST: simulating encoder stall - muxing halted after {Ms}ms of output", _simStallAfterMs);
                return;
            }
        }

        // Serializes muxing against StopMuxer, so no sample is written into a stopped muxer from
        // the grabber thread.
        lock (_muxerLock)
        {
            if (_muxerStopped) return;

            if (!_firstSampleSeen)
            {
                // Parameter sets are read only from the first encoded sample. _firstSampleSeen is
                // set even when they were not found, so there is no second attempt.
                EnsureParamSets(annexB);
                _firstSampleSeen = true;
            }

            // Convert to the MP4 sample format (AVCC for H.264, HVCC for HEVC) and
            // detect whether the access unit is a keyframe.
            byte[] avcc;
            bool isKey;
            if (_codec == VideoCodec.Hevc)
            {
                avcc = HevcBitstreamUtil.AnnexBToHvcc(annexB);
                // A conversion that yields no NAL units is dropped without reaching the muxer.
                if (avcc.Length == 0) return;
                isKey = HevcBitstreamUtil.HevcHasIrap(avcc);
            }
            else
            {
                avcc = H264BitstreamUtil.AnnexBToAvcC(annexB);
                if (avcc.Length == 0) return;
                isKey = H264BitstreamUtil.AvcCHasIdr(avcc);
            }

            // ptsTicks is the grabber's sample time, which is the first-frame-relative PTS set on
            // the worker.
            _muxer.WriteSample(avcc, ptsTicks, isKey);
        }
    }

    private void StopMuxer()
    {
        lock (_muxerLock)
        {
            if (_muxerStopped) return;
            // Set under the lock before Stop, so HandleEncodedSample callers waiting on the lock
            // see it and return.
            _muxerStopped = true;
            try { _muxer?.Stop(); }
            catch (Exception ex) { _logger.LogWarning(ex, "Muxer Stop threw"); }
        }
    }

    /// <summary>
    /// Pull SPS+PPS (and HEVC VPS+SPS+PPS) from the encoded stream. The Sample
    /// Grabber may not always surface them, so as a fallback ask the encoder MFT.
    /// </summary>
    private void EnsureParamSets(byte[] firstAnnexB)
    {
        if (_codec == VideoCodec.Hevc)
        {
            byte[]? vps = null;
            byte[]? sps = null;
            byte[]? pps = null;
            // The sequence header is consulted only for the sets the first sample lacked. Sets
            // already found are kept.
            HevcBitstreamUtil.ScanAnnexBForParamSets(firstAnnexB, ref vps, ref sps, ref pps);
            if (vps == null || sps == null || pps == null)
            {
                var seqHdr = GetEncoderSequenceHeader();
                if (seqHdr != null)
                    HevcBitstreamUtil.ScanAnnexBForParamSets(seqHdr, ref vps, ref sps, ref pps);
            }
            if (_muxer != null)
            {
                // Assigned even when null. The muxer's own failure then follows, after the error
                // below is logged.
                _muxer.Vps = vps;
                _muxer.Sps = sps;
                _muxer.Pps = pps;
            }
            if (vps == null || sps == null || pps == null)
                _logger.LogError("MfSinkWriterVideoEncoder: could not obtain HEVC VPS/SPS/PPS — muxer will fail");
            return;
        }

        byte[]? sp = null, pp = null;
        H264BitstreamUtil.ScanAnnexBForParamSets(firstAnnexB, ref sp, ref pp);
        if (sp == null || pp == null)
        {
            var seqHdr = GetEncoderSequenceHeader();
            if (seqHdr != null)
                H264BitstreamUtil.ScanAnnexBForParamSets(seqHdr, ref sp, ref pp);
        }

        if (_muxer != null)
        {
            _muxer.Sps = sp;
            _muxer.Pps = pp;
        }
        if (sp == null || pp == null)
            _logger.LogError("MfSinkWriterVideoEncoder: could not obtain SPS/PPS — muxer will fail");
    }

    private byte[]? GetEncoderSequenceHeader()
    {
        try
        {
            var sw = _writer;
            if (sw == null) return null;
            // Walk the sink-writer service chain to find the underlying encoder MFT
            var iid = Guid.Empty;
            var iidMft = MftInteropHelpers.IID_IMFTransform;
            var hr = sw.GetServiceForStream(0, ref iid, ref iidMft, out var pTransform);
            if (hr != 0 || pTransform == IntPtr.Zero) return null;
            var transform = (IMFTransform)Marshal.GetObjectForIUnknown(pTransform);
            Marshal.Release(pTransform);

            hr = transform.GetOutputCurrentType(0, out var outType);
            if (hr != 0 || outType == null) return null;
            var key = MftInteropHelpers.MF_MT_MPEG_SEQUENCE_HEADER;
            // A size of 0 means the output type carries no sequence header.
            outType.GetBlobSize(ref key, out var size);
            if (size == 0) return null;

            var buf = Marshal.AllocHGlobal((int)size);
            try
            {
                outType.GetBlob(ref key, buf, size, out _);
                byte[] result = new byte[size];
                Marshal.Copy(buf, result, 0, (int)size);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GetEncoderSequenceHeader failed");
            return null;
        }
    }

    private void DetectHardware()
    {
        try
        {
            var sw = _writer;
            if (sw == null) return;
            // Resolve the encoder MFT through the writer's stream service chain.
            var iid = Guid.Empty;
            var iidMft = MftInteropHelpers.IID_IMFTransform;
            var hr = sw.GetServiceForStream(0, ref iid, ref iidMft, out var pTransform);
            if (hr != 0 || pTransform == IntPtr.Zero) return;
            var transform = (IMFTransform)Marshal.GetObjectForIUnknown(pTransform);
            Marshal.Release(pTransform);

            hr = transform.GetAttributes(out var pAttrs);
            if (hr != 0 || pAttrs == IntPtr.Zero) return;
            var a = (IMFAttributes)Marshal.GetObjectForIUnknown(pAttrs);
            Marshal.Release(pAttrs);
            var hwUrl = GetAllocatedString(a, MediaFoundationGuids.MFT_ENUM_HARDWARE_URL_Attribute);
            // Hardware detection rests solely on whether the MFT publishes a hardware URL
            // attribute.
            IsHardwareEncoder = hwUrl != null;

            // Without a friendly name, match the hardware URL against an encoder MFT
            // enumeration, then fall back to the CLSID, then to a generic label.
            var name = GetAllocatedString(a, MediaFoundationGuids.MFT_FRIENDLY_NAME_Attribute)
                       ?? ResolveFriendlyNameByHardwareUrl(hwUrl)
                       ?? DescribeByClsid(a, transform)
                       ?? (IsHardwareEncoder ? $"(unnamed hardware {(_codec == VideoCodec.Hevc ? "HEVC" : "H.264")} MFT)" : "Microsoft H264 Encoder MFT (software, name not published)");
            _logger.LogInformation("MfSinkWriter encoder MFT: \"{Name}\" — {Kind}",
                name, IsHardwareEncoder ? "HARDWARE" : "SOFTWARE");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not identify encoder MFT");
        }
    }

    /// <summary>
    /// Best-effort identity without a friendly name: the transform's encoder CLSID
    /// (MFT_TRANSFORM_CLSID_Attribute, falling back to IPersist.GetClassID). The CLSID alone
    /// distinguishes the Microsoft software encoder from a vendor one.
    /// </summary>
    private static string? DescribeByClsid(IMFAttributes a, IMFTransform transform)
    {
        var clsid = Guid.Empty;
        var clsidKey = MediaFoundationGuids.MFT_TRANSFORM_CLSID_Attribute;
        // The attribute is preferred. IPersist is asked only when the attribute is missing or
        // empty.
        if (a.GetGUID(ref clsidKey, out var attrClsid) == 0 && attrClsid != Guid.Empty)
            clsid = attrClsid;
        else if (transform is IPersist persist && persist.GetClassID(out var g) == 0)
            clsid = g;
        if (clsid == Guid.Empty) return null;
        if (clsid == CLSID_CMSH264EncoderMFT) return "Microsoft H264 Encoder MFT (software)";
        return $"CLSID {clsid:B}";
    }

    /// <summary>
    /// Enumerate video encoder MFTs producing the current codec and return the friendly
    /// name of the one whose MFT_ENUM_HARDWARE_URL_Attribute matches <paramref name="hwUrl"/>.
    /// </summary>
    private string? ResolveFriendlyNameByHardwareUrl(string? hwUrl)
    {
        if (string.IsNullOrEmpty(hwUrl)) return null;
        var outputTypeInfo = new MftInteropHelpers.MFT_REGISTER_TYPE_INFO
        {
            guidMajorType = MediaFoundationGuids.MFMediaType_Video,
            guidSubtype = _codec == VideoCodec.Hevc ? MFVideoFormat_HEVC : MediaFoundationGuids.MFVideoFormat_H264
        };
        var outputTypeInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<MftInteropHelpers.MFT_REGISTER_TYPE_INFO>());
        Marshal.StructureToPtr(outputTypeInfo, outputTypeInfoPtr, false);
        try
        {
            var hr = MediaFoundationInterop.MFTEnumEx(
                MediaFoundationGuids.MFT_CATEGORY_VIDEO_ENCODER,
                MediaFoundationInterop.MFT_ENUM_FLAG_SYNCMFT | MediaFoundationInterop.MFT_ENUM_FLAG_ASYNCMFT | MediaFoundationInterop.MFT_ENUM_FLAG_HARDWARE | MediaFoundationInterop.MFT_ENUM_FLAG_SORTANDFILTER,
                IntPtr.Zero, outputTypeInfoPtr, out var pActivates, out var count);
            if (hr != 0 || count == 0) return null;
            try
            {
                string? match = null;
                for (uint i = 0; i < count; i++)
                {
                    var pActivate = Marshal.ReadIntPtr(pActivates, (int)i * IntPtr.Size);
                    if (pActivate == IntPtr.Zero) continue;
                    // After a match the loop still runs to the end, because every enumerated
                    // activate holds a reference that must be released.
                    var activate = (IMFActivate)Marshal.GetObjectForIUnknown(pActivate);
                    Marshal.Release(pActivate);
                    try
                    {
                        if (match != null) continue;
                        var url = GetAllocatedString(activate, MediaFoundationGuids.MFT_ENUM_HARDWARE_URL_Attribute);
                        if (url != null && string.Equals(url, hwUrl, StringComparison.OrdinalIgnoreCase))
                            match = GetAllocatedString(activate, MediaFoundationGuids.MFT_FRIENDLY_NAME_Attribute);
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(activate);
                    }
                }
                return match;
            }
            finally
            {
                // The activate array itself is allocated by MFTEnumEx and freed here after the
                // loop has released each element.
                MediaFoundationInterop.CoTaskMemFree(pActivates);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ResolveFriendlyNameByHardwareUrl failed");
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(outputTypeInfoPtr);
        }
    }

    private static string? GetAllocatedString(IMFAttributes a, Guid key)
    {
        var hr = a.GetAllocatedString(ref key, out var pStr, out _);
        if (hr != 0 || pStr == IntPtr.Zero) return null;
        // The string is allocated by MF and must be freed with CoTaskMemFree. A present but empty
        // value returns "" rather than null.
        var s = Marshal.PtrToStringUni(pStr) ?? "";
        MediaFoundationInterop.CoTaskMemFree(pStr);
        return s;
    }

    /// <summary>
    /// Read a wide-string attribute from an IMFActivate; null when it is absent or the call fails.
    /// </summary>
    private static string? GetAllocatedString(IMFActivate a, Guid key)
    {
        try
        {
            a.GetAllocatedString(ref key, out var pStr, out _);
            if (pStr == IntPtr.Zero) return null;
            var s = Marshal.PtrToStringUni(pStr) ?? "";
            MediaFoundationInterop.CoTaskMemFree(pStr);
            return s;
        }
        catch { return null; }
    }

    private void FinalizeInternal()
    {
        // Frames still queued belong to the recording: write them before the writer finalizes.
        while (_frameQueue.TryTake(out var pending)) WriteFrameInternal(pending);

        try { _writer?.Finalize(); }
        catch (Exception ex) { _logger.LogWarning(ex, "SinkWriter Finalize threw"); }

        // The sink is shut down after Finalize and before the muxer stops, so no late delivery
        // races the muxer close.
        try { _sink?.Shutdown(); } catch { }
        StopMuxer();
    }

    /// <summary>
    /// Add the work item without blocking; on queue-full, evict the oldest queued frame
    /// (releasing its resources) and retry. This keeps the producer non-blocking.
    /// </summary>
    private bool EnqueueOrEvictOldest(FrameWorkItem newItem)
    {
        // Never blocks the producer. The queue holds at most five frames.
        if (_frameQueue.TryAdd(newItem)) return true;

        // Queue is full. Evict the oldest frame to admit the newer one — capped at 4
        // consecutive evictions to avoid pathological thrash if the consumer is stuck.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            if (_frameQueue.TryTake(out var oldest))
            {
                // Only the start of each eviction burst is logged (LogDropBurstStart).
                var dropped = Interlocked.Increment(ref _droppedFrames);
                ReleaseFrameWorkItem(oldest);
                LogDropBurstStart(dropped);
                if (_frameQueue.TryAdd(newItem)) return true;
            }
            else if (_frameQueue.TryAdd(newItem)) return true;
        }

        LogDropBurstStart(Interlocked.Increment(ref _droppedFrames));
        return false;
    }

    /// <summary>One Warning at the start of an eviction burst.</summary>
    private void LogDropBurstStart(int totalDropped)
    {
        // The compare-and-swap from 0 lets only the first drop after a reset log. The reset
        // happens in LogPeriodicStatsIfDue after a drop-free window.
        if (Interlocked.CompareExchange(ref _dropBurstStartMs, Environment.TickCount64, 0) == 0)
            _logger.LogWarning("Encoder queue full — evicting oldest queued frames (queue={Queue}/{Cap}, total dropped so far={Total})",
                _frameQueue.Count, _frameQueue.BoundedCapacity, totalDropped);
    }

    private void LogPeriodicStatsIfDue()
    {
        var now = Environment.TickCount64;
        // The first call only arms the timer, so the first stats line comes about five seconds
        // into the loop.
        if (_lastStatsMs == 0) { _lastStatsMs = now; return; }
        if (now - _lastStatsMs < StatsIntervalMs) return;

        var samples = SampleCount;
        var dropped = _droppedFrames;
        int dS = samples - _samplesAtLastStats, dD = dropped - _droppedAtLastStats;
        // Silent when nothing changed, so an idle encoder does not log every interval.
        if (dS > 0 || dD > 0)
            _logger.LogInformation(
                "MfSinkWriter stats: {Samples} samples (+{DS}), {Dropped} dropped (+{DD}), {Hw}",
                samples, dS, dropped, dD, IsHardwareEncoder ? "HW" : "SW");

        // A drop-free window closes the current eviction burst — the NEXT drop
        // logs a fresh start marker.
        if (dD == 0) Interlocked.Exchange(ref _dropBurstStartMs, 0L);

        _samplesAtLastStats = samples;
        _droppedAtLastStats = dropped;
        _lastStatsMs = now;
    }

    private void ReleaseFrameWorkItem(FrameWorkItem frame)
    {
        if (frame.Sample != null)
        {
            // A frame released here was never encoded. Its sample, or its buffer and owner hook,
            // go back exactly as on the rejection paths.
            SafeReleaseSample(frame.Sample, frame.OnRelease);
        }
        else
        {
            if (frame.ReturnAfterUse && frame.FrameData != null) _returnBuffer?.Invoke(frame.FrameData);
            frame.OnConsumed?.Invoke();
        }
    }

    private static void SafeReleaseSample(IMFSample sample, Action<IMFSample>? onRelease)
    {
        if (onRelease != null) onRelease(sample);
        else { try { Marshal.ReleaseComObject(sample); } catch { } }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Setting this first makes the worker loop exit and both WriteFrame overloads reject new
        // frames.
        _disposed = true;

        // Wait for the worker to leave any sink writer call before its objects are released.
        try { _workerThread.Join(); } catch { }

        while (_frameQueue.TryTake(out var f)) ReleaseFrameWorkItem(f);

        if (_sink != null) { try { _sink.Shutdown(); } catch { } }
        // The sink is shut down before StopMuxer so the grabber stops delivering before the muxer
        // closes.
        StopMuxer();

        if (_writer != null) { try { Marshal.ReleaseComObject(_writer); } catch { } _writer = null; }
        if (_sink != null) { try { Marshal.ReleaseComObject(_sink); } catch { } _sink = null; }

        // The queues are disposed last. The worker has exited, and the frame queue has already
        // been drained and released.
        _frameQueue.Dispose();
        _actionQueue.Dispose();
    }

    /// <summary>
    /// One queued encoder ingress unit. Exactly one of the two shapes is populated:
    ///   a) Sample path (D3D11 frames) — <see cref="Sample"/> + <see cref="OnRelease"/>,
    ///      <see cref="FrameData"/> null, <see cref="DataLength"/> zero. Zero CPU copy.
    ///   b) Byte path (BGRA frames) — <see cref="FrameData"/> + <see cref="DataLength"/> +
    ///      <see cref="ReturnAfterUse"/>, Sample null. Converted into an NV12 buffer by the
    ///      worker's WriteFrameInternal.
    /// Presence of <see cref="Sample"/> disambiguates the path.
    /// </summary>
    private readonly record struct FrameWorkItem(
        byte[]? FrameData,
        int DataLength,
        long TimestampTicks,
        bool ReturnAfterUse,
        IMFSample? Sample,
        Action<IMFSample>? OnRelease,
        // OWNER HOOK: invoked once the frame's bytes have been consumed — after the NV12
        // copy on the byte path, and on every rejection/drop path.
        Action? OnConsumed = null);

    /// <summary>
    /// Bridges grabber callbacks to the owner. The clock notifications are acknowledged with 0 and
    /// ignored.
    /// </summary>
    private sealed class GrabberCallback : IMFSampleGrabberSinkCallback
    {
        private readonly MfSinkWriterVideoEncoder _owner;
        private int _cbErrors;
        public GrabberCallback(MfSinkWriterVideoEncoder owner) => _owner = owner;

        public int OnClockStart(long t, long o) => 0;
        public int OnClockStop(long t) => 0;
        public int OnClockPause(long t) => 0;
        public int OnClockRestart(long t) => 0;
        public int OnClockSetRate(long t, float r) => 0;
        public int OnSetPresentationClock(IntPtr clock) => 0;
        public int OnShutdown() => 0;

        /// <summary>
        /// Runs on the MF pipeline thread; copies the encoded bytes and forwards them.
        /// </summary>
        public int OnProcessSample(ref Guid major,
                                   uint flags,
                                   long sampleTime,
                                   long duration,
                                   IntPtr buf,
                                   uint size)
        {
            try
            {
                // buf is copied before forwarding, so the muxer never holds a pointer into
                // MF-owned memory.
                byte[] data = new byte[size];
                Marshal.Copy(buf, data, 0, (int)size);
                _owner.HandleEncodedSample(data, sampleTime);
            }
            catch (Exception ex)
            {
                // Never unwind into the MF pipeline thread, but never swallow silently
                // either. Bounded so a failing stream cannot flood the log.
                if ((Interlocked.Increment(ref _cbErrors) & 0x3F) == 1)
                    _owner._logger.LogWarning(ex, "grabber OnProcessSample failed — encoded sample dropped");
            }
            // Always returns 0, even after a failure, so one bad sample does not stop delivery of
            // later ones.
            return 0;
        }
    }
}
