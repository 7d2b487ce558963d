/*
 * Records a display or a single window into fragmented MP4 segment files and an HLS playlist.
 * StartAsync or StartWindowAsync creates a ScreenFrameSource and fixes the capture and encode
 * sizes; InitEncoderAsync then builds the segmenter, its intercept stream, the encoder, the
 * retimer, the frame repeater and the stall watchdog. Captured frames flow through
 * OnFrameCaptured, the FrameRepeater, OnRepeaterFrame, the retimer and OnRetimerEmit into the
 * encoder. Encoder output reaches the segmenter, whose events queue files on a background writer.
 * Each frame travels as a RefCounted handle whose final release returns the sample or buffer to
 * the source. StopAsync finalises in a fixed order and writes the playlist, while Dispose only
 * releases.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Windows.Graphics;
using RecordKit.Recorders.Camera;
using RecordKit.Internal;
using RecordKit.Sources;
using static RecordKit.Internal.Interop.MediaFoundationInterop;
using IMFSample = RecordKit.Internal.Interop.IMFSample;

namespace RecordKit.Recorders.Screen;

/// <summary>
/// 屏幕录制会话
/// </summary>
internal sealed class ScreenRecordingSession : IRecordingSession, IFrameTimestampSource
{
    /// <summary>
    /// Logger tagged with the "screen" role; the source, segmenter and encoder get their own
    /// loggers from the factory.
    /// </summary>
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;

    private ScreenFrameSource? _screenFrameSource;
    private IVideoEncoderPipeline? _videoEncoder;
    /// <summary>
    /// Filled by OnMediaSegmentReady on the encoding pipeline thread, read by StopAsync to build
    /// the playlist, and cleared by each start method.
    /// </summary>
    private readonly List<(string FileName, double DurationSeconds)> _segments = [];
    /// <summary>
    /// Counts frames handed to the encoder; the watchdog compares it with the encoder's SampleCount
    /// to detect a stall.
    /// </summary>
    private long _framesSubmitted;

    // Watchdog
    private static readonly TimeSpan OutputStallTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Zero means no stall window is open; otherwise it holds the Environment.TickCount64 value of
    /// the first tick that saw input without output.
    /// </summary>
    private long _outStallSinceMs;
    /// <summary>
    /// The watchdog's counts from its previous tick; "advancing" means the current value is greater
    /// than these.
    /// </summary>
    private int _outStallLastFramesIn;
    private int _outStallLastSamplesOut;
    /// <summary>
    /// Switched from 0 to 1 by Interlocked.Exchange, so Stalled is raised at most once per session
    /// and the watchdog loop exits once it is set.
    /// </summary>
    private int _outStallFired;
    private CancellationTokenSource? _outStallCts;
    private Task? _outStallTask;
    private RecordingTimelineBoundedRetimer<RefCounted<VideoFrame>>? _retimer;
    private FrameRepeater<RefCounted<VideoFrame>>? _frameRepeater;
    private StreamSegmenter? _videoSegmenter;
    private BackgroundFileWriter? _segmentWriter;
    private Stream? _muxerOutput;

    /// <summary>
    /// Completed by the first captured frame that carries data; RunContinuationsAsynchronously
    /// keeps awaiting code off the capture thread.
    /// </summary>
    private TaskCompletionSource? _firstFrameTcs;
    /// <summary>
    /// 0 while recording, 1 after BeginStop; the window source's CaptureFailed handler reads it
    /// with Volatile.Read.
    /// </summary>
    private int _stopping;
    /// <summary>
    /// Shared timeline passed in by the caller and handed to the retimer created in
    /// InitEncoderAsync.
    /// </summary>
    private readonly StableRecordingTimeline _timeline;

    public string? OutputDirectory { get; private set; }

    public int VideoWidth { get; private set; }
    public int VideoHeight { get; private set; }
    /// <summary>Captured surface size BEFORE encode-downscale. Equals VideoWidth/Height when not downscaling.</summary>
    public int SourceWidth { get; private set; }
    public int SourceHeight { get; private set; }

    /// <summary>Prefix for segment and init file paths (e.g. "screen-slow-", "screen-fast-")</summary>
    public string FilePrefix { get; set; } = "screen-";
    public int SegmentCount => _segments.Count;
    /// <summary>
    /// Exposes the live list, so it keeps growing while segments are produced.
    /// </summary>
    public IReadOnlyList<(string File, double Duration)> Segments => _segments;

    public event EventHandler<string>? FileWritten;
    public event EventHandler<WriteFailedEventArgs>? WriteFailed;
    public event EventHandler<RecordingEndedEventArgs>? RecordingEnded;
    public event EventHandler<RecordingFailedEventArgs>? RecordingFailed;
    public event EventHandler<StallEventArgs>? Stalled;
    public event EventHandler<TimeSpan>? FrameTimestampObserved;

    /// <summary>
    /// Comes from FrameConverter's static pool, not from this instance.
    /// </summary>
    public FrameBufferPool? BufferPool => FrameConverter.FramePool;

    internal VideoEncoderChoice VideoEncoder { get; set; } = VideoEncoderChoice.Software;
    internal bool? IsHardwareEncoder => _videoEncoder?.IsHardwareEncoder;
    internal bool IsLikelyIntegratedGpu => _screenFrameSource?.IsLikelyIntegratedGpu ?? false;

    public ScreenRecordingSession(ILoggerFactory loggerFactory, StableRecordingTimeline timeline)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<ScreenRecordingSession>().WithRole("screen");
        _timeline = timeline;
    }

    /// <summary>
    /// 录制目标帧率。null（默认）→ 按编码器类型自动选（RKEncoderDefaults.ScreenFor）。
    /// 显式设置则优先。
    /// </summary>
    public int? TargetFps { get; set; }

    /// <summary>
    /// Display capture: the source is paused before its events are wired, sizes are worked out
    /// after capture starts, and processing resumes only once the encoder pipeline exists.
    /// </summary>
    public async Task StartAsync(string outputDirectory, RKDisplay display, CaptureRegion? cropRegion = null, bool showCursor = true, QualityLevel qualityLevel = QualityLevel.Medium)
    {
        OutputDirectory = outputDirectory;
        Directory.CreateDirectory(outputDirectory);
        _segments.Clear();
        _firstFrameTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        _screenFrameSource = new ScreenFrameSource(_loggerFactory.CreateLogger<ScreenFrameSource>().WithRole("screen"));
        // Holds frame processing until ResumeProcessing runs at the end of this method, after
        // InitEncoderAsync.
        _screenFrameSource.PauseProcessing();
        _screenFrameSource.FrameCaptured += (_, frame) => FrameTimestampObserved?.Invoke(this, frame.SystemRelativeTime);
        _screenFrameSource.FrameCaptured += OnFrameCaptured;
        // A mid-recording source failure ends the encoder with SourceDisconnected; the encoder's
        // RecordingEnded is then forwarded through this session's event.
        _screenFrameSource.CaptureFailed += (_, ex) =>
        {
            _logger.LogWarning(ex, "Capture source closed mid-recording");
            _videoEncoder?.EndRecording(RecordingEndReason.SourceDisconnected, ex.Message);
        };
        // The encode size is fixed at start, so any source size change ends the recording instead
        // of resizing the pipeline.
        _screenFrameSource.SourceSizeChanged += (_, newSize) =>
        {
            _videoEncoder?.EndRecording(RecordingEndReason.SourceSizeChanged,
                $"new size {newSize.Width}x{newSize.Height}");
        };

        await _screenFrameSource.StartCaptureAsync(display, cropRegion, showCursor);

        int captureWidth, captureHeight;
        // Crop coordinates are in display units and the source is in pixels, so they are scaled.
        // For example, bounds 1920 wide, source 3840 and crop 800 give scaleX 2 and captureWidth
        // 1600; the int cast truncates.
        if (cropRegion != null && _screenFrameSource.SourceSize.Width > 0)
        {
            double scaleX = (double)_screenFrameSource.SourceSize.Width / display.Bounds.Width;
            double scaleY = (double)_screenFrameSource.SourceSize.Height / display.Bounds.Height;
            captureWidth = (int)(cropRegion.Width * scaleX);
            captureHeight = (int)(cropRegion.Height * scaleY);
        }
        else
        {
            captureWidth = _screenFrameSource.SourceSize.Width;
            captureHeight = _screenFrameSource.SourceSize.Height;
        }

        // Downscale at encode time when the captured area exceeds the quality level's maximum area.
        var (maxW, maxH) = QualityLevelExtensions.GetScreenResolution(qualityLevel);
        (int encodeWidth, int encodeHeight) = FrameConverter.ScaleToMaxArea(captureWidth, captureHeight, (long)maxW * maxH);
        VideoWidth = encodeWidth;
        VideoHeight = encodeHeight;
        // Records the full source size even when a crop region is used.
        SourceWidth = _screenFrameSource.SourceSize.Width;
        SourceHeight = _screenFrameSource.SourceSize.Height;
        // DownscaleTo is set only when shrinking is needed; InitEncoderAsync uses
        // DownscaleTo.HasValue to choose the encoder's input size.
        if (encodeWidth < captureWidth || encodeHeight < captureHeight)
            _screenFrameSource.DownscaleTo = ((uint)encodeWidth, (uint)encodeHeight);
        _logger.LogInformation(
            "ScreenRecordingSession: source {SW}x{SH}, encode {EW}x{EH}, quality={Q}",
            _screenFrameSource.SourceSize.Width, _screenFrameSource.SourceSize.Height, encodeWidth, encodeHeight, qualityLevel);

        await InitEncoderAsync(captureWidth, captureHeight, encodeWidth, encodeHeight);
        _screenFrameSource.ResumeProcessing();
    }

    /// <summary>
    /// 抓单个窗口录制。和 StartAsync 同构的状态机，
    /// 差别只在捕获源（PrepareWindowCaptureAsync）和无裁剪。
    /// </summary>
    internal async Task StartWindowAsync(string outputDirectory, WindowInfo window, bool showCursor = true,
        QualityLevel qualityLevel = QualityLevel.Medium, CaptureRegion? crop = null)
    {
        // Window capture follows the same sequence but prepares capture first and starts it with
        // BeginPreparedCapture only after the encoder exists. Its failure handler respects
        // stopping and separates processing failures from disconnects.
        OutputDirectory = outputDirectory;
        Directory.CreateDirectory(outputDirectory);
        _segments.Clear();
        _firstFrameTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // The crop is only logged; the rest of the method never uses it.
        if (crop != null)
            _logger.LogWarning("Crop region ignored for a window source ({W}x{H} requested) — window capture has no crop",
                crop.Width, crop.Height);

        // Runs before any capture source is created for the window.
        WindowCaptureValidator.Validate(window);

        _screenFrameSource = new ScreenFrameSource(_loggerFactory.CreateLogger<ScreenFrameSource>().WithRole("screen"));
        _screenFrameSource.FrameCaptured += (_, frame) => FrameTimestampObserved?.Invoke(this, frame.SystemRelativeTime);
        _screenFrameSource.FrameCaptured += OnFrameCaptured;
        _screenFrameSource.CaptureFailed += (_, ex) =>
        {
            // Once stopping has begun, a source ending is expected and StopAsync finalises, so the
            // encoder is left alone.
            if (Volatile.Read(ref _stopping) != 0)
            {
                _logger.LogInformation("Capture source ended during stop; the stop already owns finalisation");
                return;
            }
            // A CaptureProcessingException maps to ProcessingFailed; every other exception counts
            // as a disconnect.
            var reason = ex is CaptureProcessingException
                ? RecordingEndReason.ProcessingFailed
                : RecordingEndReason.SourceDisconnected;
            _logger.LogWarning(ex, "Window recording ended: {Reason}", reason);
            _videoEncoder?.EndRecording(reason, ex.Message);
        };

        await _screenFrameSource.PrepareWindowCaptureAsync(window, showCursor);

        int captureWidth = _screenFrameSource.SourceSize.Width;
        int captureHeight = _screenFrameSource.SourceSize.Height;

        var (maxW, maxH) = QualityLevelExtensions.GetScreenResolution(qualityLevel);
        (int encodeWidth, int encodeHeight) = FrameConverter.ScaleToMaxArea(captureWidth, captureHeight, (long)maxW * maxH);
        // H.264 需要偶数尺寸（4:2:0 子采样）
        encodeWidth &= ~1;
        encodeHeight &= ~1;

        VideoWidth = encodeWidth;
        VideoHeight = encodeHeight;
        SourceWidth = captureWidth;
        SourceHeight = captureHeight;
        // 总是 downscale（即使恰好等于源尺寸也要显式设 DownscaleTo）：ScaleToMaxArea 保持窗口宽高比，
        // 而拖拽缩放不保比例——只有显式 downscale 才能把每帧拉到固定 encodeSize，保证输出恒定。
        _screenFrameSource.DownscaleTo = ((uint)encodeWidth, (uint)encodeHeight);
        // Logs the title length, not the title text.
        _logger.LogInformation(
            "Window session: {Process} (title {TitleLen} chars) source {SW}x{SH} px, encode {EW}x{EH} px ({Ratio:F2}x, fixed for the session), quality={Q} (max {MaxW}x{MaxH}), cursor={Cursor}",
            window.ProcessName, window.Title?.Length ?? 0,
            captureWidth, captureHeight, encodeWidth, encodeHeight,
            captureWidth > 0 ? (double)encodeWidth / captureWidth : 0,
            qualityLevel, maxW, maxH, showCursor);

        await InitEncoderAsync(captureWidth, captureHeight, encodeWidth, encodeHeight);
        // Started only after InitEncoderAsync, so the first frames find the repeater, retimer and
        // encoder in place.
        _screenFrameSource.BeginPreparedCapture();
    }

    /// <summary>
    /// 窗口 resize 累计次数 + tiny 帧丢弃次数。
    /// </summary>
    internal (int Resizes, int Drops) WindowCounters
    {
        get
        {
            // Reads the field once into a local, so a concurrent Dispose that nulls it cannot
            // cause a null dereference between the check and the reads.
            var src = _screenFrameSource;
            return src is null ? (0, 0) : (src.WindowPoolResizes, src.WindowTinyFrameDrops);
        }
    }

    /// <summary>
    /// Races the first-frame task against a delay; on timeout it throws but leaves the session
    /// running, and the delay is not cancelled when a frame wins.
    /// </summary>
    public async Task WaitForFirstFrameAsync(TimeSpan timeout)
    {
        if (_firstFrameTcs is null)
            throw new InvalidOperationException("StartAsync must be called first");

        var completed = await Task.WhenAny(_firstFrameTcs.Task, Task.Delay(timeout));
        if (completed != _firstFrameTcs.Task)
            throw new TimeoutException($"No frames received from capture in {timeout.TotalSeconds}s");
    }

    /// <summary>
    /// Test-only: inject a ScreenFrameSource failure, or a synthetic size change to 1280x720.
    /// </summary>
    internal void InjectSourceFailureForTest(bool sizeChanged)
    {
        // A size change is simulated as 1280x720; otherwise a source failure is raised.
        if (sizeChanged)
            _screenFrameSource?.SimulateSizeChangedForTest(new SizeInt32 { Width = 1280, Height = 720 });
        else
            _screenFrameSource?.SimulateSourceFailureForTest();
    }

    /// The tick-thread path: a persistent failure in frame processing.
    internal void InjectProcessingFailureForTest()
    {
        _screenFrameSource?.SimulateProcessingFailureForTest();
    }

    internal void InjectBlitFailuresForTest()
    {
        if (_screenFrameSource is not null) _screenFrameSource.FailFrameProcessingForTest = true;
    }

    // 置位后，窗口捕获源结束的回调不再去结束编码管线，由 stop 负责收尾。
    internal void BeginStop() => Volatile.Write(ref _stopping, 1);

    /// <summary>
    /// Order matters. BeginStop comes first so the window source ending during StopCapture does not
    /// end the encoder. The repeater stops before the retimer finishes, and the encoder is
    /// finalised before the muxer stream is disposed. The segmenter is flushed and the writer
    /// drained so every file exists before the playlist names them.
    /// </summary>
    public async Task StopAsync()
    {
        BeginStop();
        _screenFrameSource?.StopCapture();

        _frameRepeater?.Dispose();
        _frameRepeater = null;
        if (_retimer is not null)
        {
            // Finish is only tried once something has been appended; a retimer that never got a
            // frame is simply dropped.
            if (_retimer.LastAppendedItemTime.HasValue)
            {
                try
                {
                    // FinishedWithoutFramesException is ignored, and an InvalidOperationException
                    // after the encoder has ended is only logged at debug level.
                    _retimer.Finish();
                }
                catch (FinishedWithoutFramesException)
                {
                    // 停止时没有可收尾的帧，属预期分支，忽略。
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogDebug(ex, "Retimer finish after encoder end — ignoring close-out");
                }
            }
            _retimer = null;
        }

        // The watchdog stops before finalisation so a slow FinalizeAsync cannot be read as a
        // stall.
        StopOutputStallWatchdog();

        if (_videoEncoder is not null)
        {
            await _videoEncoder.FinalizeAsync();
            _videoEncoder.Dispose();
            _videoEncoder = null;

            _muxerOutput?.Dispose();
            _muxerOutput = null;

            if (_videoSegmenter is not null)
            {
                // Flushing before unsubscribing lets the final segment still reach
                // OnMediaSegmentReady and be queued.
                _videoSegmenter.Flush();
                _videoSegmenter.InitSegmentReady -= OnInitSegmentReady;
                _videoSegmenter.MediaSegmentReady -= OnMediaSegmentReady;
                _videoSegmenter.Dispose();
                _videoSegmenter = null;
            }

            // Draining blocks until queued segment writes finish, so the playlist below only lists
            // segments whose writes have run.
            _segmentWriter?.DrainAndStop();
            _segmentWriter?.Dispose();
            _segmentWriter = null;

            if (OutputDirectory is not null && _segments.Count > 0)
            {
                // With SegmentPrefix "screen" this writes screen-output.m3u8 pointing at
                // screen-init.mp4, the same name OnInitSegmentReady uses.
                var playlistPath = Path.Combine(OutputDirectory, $"{SegmentPrefix}-output.m3u8");
                var playlist = HlsPlaylistWriter.Generate(_segments.Select(s => (s.FileName, s.DurationSeconds)).ToList(), $"{SegmentPrefix}-init.mp4", _logger);
                File.WriteAllText(playlistPath, playlist);
                _logger.LogInformation("Playlist: {Count} segments", _segments.Count);
            }
        }

        // The source is not nulled here, so its rate-gate counters stay readable; Dispose releases
        // it later.
        var source = _screenFrameSource;
        if (source is not null)
            _logger.LogInformation("ScreenRecordingSession stopped: rate cap passed {Forwarded} and dropped {Dropped} frames",
                source.RateGate.Forwarded, source.RateGate.Dropped);
        else
            _logger.LogInformation("ScreenRecordingSession stopped");
    }

    /// <summary>
    /// Builds the output chain in order: segmenter and intercept stream, encoder writing into that
    /// stream, source output format, source rate cap, retimer, repeater, then the watchdog last.
    /// </summary>
    private async Task InitEncoderAsync(int captureWidth, int captureHeight, int encodeWidth, int encodeHeight)
    {
        // The encoder takes the downscaled size only if the source was told to downscale;
        // otherwise it takes the raw capture size.
        int encInputW = _screenFrameSource!.DownscaleTo.HasValue ? encodeWidth : captureWidth;
        int encInputH = _screenFrameSource.DownscaleTo.HasValue ? encodeHeight : captureHeight;

        // Direct MF encoder with fragcb intercept for fragmented MP4 segments
        _videoSegmenter = new StreamSegmenter(_loggerFactory.CreateLogger<StreamSegmenter>().WithRole("screen"));
        _videoSegmenter.InitSegmentReady += OnInitSegmentReady;
        _videoSegmenter.MediaSegmentReady += OnMediaSegmentReady;

        _muxerOutput = _videoSegmenter.CreateInterceptStream();

        // 帧率：显式 TargetFps 优先；否则编码器以 30 初始化
        int encoderFps = TargetFps ?? 30;
        // The bitrate depends only on the encode size.
        uint bitrate = DirectMftVideoEncoder.PickScreenBitrate(encodeWidth, encodeHeight);

        _videoEncoder = await VideoEncoderFactory.CreateAsync(
            _loggerFactory, _muxerOutput,
            encInputW, encInputH, encodeWidth, encodeHeight, encoderFps, bitrate,
            _screenFrameSource.ReturnFrameBuffer,
            _screenFrameSource.D3DDevice,
            VideoEncoder,
            role: "screen");
        // Encoder lifecycle events are re-raised with this session as sender.
        _videoEncoder.RecordingFailed += (_, args) => RecordingFailed?.Invoke(this, args);
        _videoEncoder.RecordingEnded += (_, args) => RecordingEnded?.Invoke(this, args);

        // Set output format based on encoder type: MF SinkWriter (HW: NV12 CPU readback,
        // SW: BGRA bytes) or direct encoder (HW: NV12 GPU surface, SW: BGRA bytes).
        if (_videoEncoder is MfSinkWriterVideoEncoder)
        {
            if (_videoEncoder.IsHardwareEncoder)
            {
                // HW MF SinkWriter: GPU BGRA→NV12, then CPU readback of NV12.
                _screenFrameSource.OutputFormat = ScreenOutputFormat.Nv12Cpu;
                _logger.LogInformation("Source format: NV12 CPU readback (MF SinkWriter HW encoder, GPU BGRA→NV12)");
            }
            else
            {
                // SW MF SinkWriter takes BGRA bytes directly.
                _screenFrameSource.OutputFormat = ScreenOutputFormat.Bgra;
                _logger.LogInformation("Source format: BGRA CPU bytes (MF SinkWriter SW encoder)");
            }
        }
        else if (_videoEncoder.IsHardwareEncoder)
        {
            _screenFrameSource.OutputFormat = ScreenOutputFormat.Nv12;
            _logger.LogInformation("Source format: NV12 GPU surface (HW encoder path)");
        }
        else
        {
            _screenFrameSource.OutputFormat = ScreenOutputFormat.Bgra;
            _logger.LogInformation("Source format: BGRA CPU bytes (SW encoder path)");
        }

        // Source-side frame-rate cap. Drops captured frames that exceed target rate BEFORE
        // they are converted and handed to the encoder.
        int sourceFps = TargetFps ?? RKEncoderDefaults.ScreenFor(_videoEncoder!.IsHardwareEncoder);
        _screenFrameSource.TargetFps = sourceFps;
        _logger.LogInformation("Source rate cap: {Fps} fps{Note}",
            sourceFps,
            TargetFps is not null ? " (explicit)" : " (auto from encoder type)");

        // The retimer takes a reference when it keeps an item and releases it when discarding one,
        // so buffers go back to the source exactly when the last holder lets go.
        _retimer = new RecordingTimelineBoundedRetimer<RefCounted<VideoFrame>>(
            _timeline, 3,
            handler: OnRetimerEmit,
            onItemAddRef: h => h.AddRef(),
            onItemDiscarded: h => h.Release());

        // Frame-repeater: synthesize frames at the output fps even when the source
        // drops below it. Fall back to 30 fps if the rate would divide by zero.
        int repeatFps = sourceFps > 0 ? sourceFps : 30;
        _frameRepeater = new FrameRepeater<RefCounted<VideoFrame>>(TimeSpan.FromSeconds(1.0 / repeatFps))
        {
            Handler = (handle, time, _) => OnRepeaterFrame(handle, time),
            Release = handle => handle.Release(),
        };

        _outStallCts = new CancellationTokenSource();
        // The watchdog runs on the thread pool until StopOutputStallWatchdog cancels it or it
        // fires.
        _outStallTask = Task.Run(() => RunEncoderOutputStallWatchdogAsync(_outStallCts.Token));
    }

    private void OnFrameCaptured(object? sender, ScreenFrameData frame)
    {
        bool isSample = frame.Sample is not null;
        // A frame with neither sample nor bytes is ignored and does not count as the first frame.
        if (!isSample && frame.FrameData is null) return;

        _firstFrameTcs?.TrySetResult();

        // Retimed path: wrap in RefCounted, retime via FrameRepeater/Retimer, emit to encoder.
        // Handle release (sample release OR buffer return) is deferred into the handle so
        // two consumers can share via AddRef. If the retimer or repeater isn't ready yet
        // (StartAsync race), release immediately on the capture thread.
        var repeater = _frameRepeater;
        if (repeater is not null && _retimer is not null && _videoEncoder is not null)
        {
            var sample = frame.Sample;
            var sampleRelease = frame.SampleRelease;
            var frameData = frame.FrameData;
            var sysTime = frame.SystemRelativeTime;
            var vf = new VideoFrame
            {
                Sample = sample,
                FrameData = frameData,
                FrameDataLength = frame.FrameDataLength,
                SystemRelativeTime = sysTime,
            };
            // The release action picks what to return: a GPU sample goes through the frame's own
            // release delegate, otherwise the byte buffer goes back to the source.
            var handle = new RefCounted<VideoFrame>(vf, () =>
            {
                if (sample is not null) sampleRelease?.Invoke(sample);
                else if (frameData is not null) _screenFrameSource?.ReturnFrameBuffer(frameData);
            });
            repeater.Append(handle, sysTime);
        }
        else
        {
            // The pipeline is not ready, so the frame is returned at once rather than being held.
            if (isSample) frame.SampleRelease?.Invoke(frame.Sample!);
            else _screenFrameSource?.ReturnFrameBuffer(frame.FrameData!);
        }
    }

    /// <summary>
    /// Repeater callback, which may fire for a new frame or a repeat. It takes an extra reference
    /// for the retimer and appends the frame; if AddRef throws InvalidOperationException, the frame
    /// is skipped.
    /// </summary>
    private void OnRepeaterFrame(RefCounted<VideoFrame> handle, TimeSpan time)
    {
        var retimer = _retimer;
        if (retimer is null) return;
        try { handle.AddRef(); }
        catch (InvalidOperationException) { return; }
        // RecordingTimelineBoundedRetimer enforces strict time-ordering for append, so a
        // repeater frame that arrives out of order is dropped.
        try { retimer.Append(handle, time); }
        catch (WrongOrderException ex)
        {
            _logger.LogWarning("Screen frame arrived in wrong order, dropping frame. previous={Prev} current={Cur}",
                ex.PreviousTime, ex.CurrentTime);
        }
    }

    /// <summary>
    /// Takes one reference per submission and releases it in the encoder's completion callback. The
    /// timestamp goes to the encoder in 100-ns TimeSpan ticks.
    /// </summary>
    private void OnRetimerEmit(TimelineItemPosition position, RefCounted<VideoFrame> handle, TimeSpan time)
    {
        var enc = _videoEncoder;
        if (enc is null) return;
        var vf = handle.AddRef().Value;
        var presentationTimeTicks = time.Ticks;

        if (vf.Sample is not null)
        {
            // The encoder may hold the sample after WriteFrame returns, so hand it a clone
            // that shares the IMFMediaBuffer; the buffer refcount keeps the texture alive
            // until the encoder releases it.
            IMFSample clone;
            try
            {
                clone = CloneSampleSharingBuffer(vf.Sample);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to clone NV12 sample for encoder submission — dropping frame");
                handle.Release();
                return;
            }
            // When the encoder finishes with the clone, the clone's COM reference is released
            // first, then the frame handle.
            enc.WriteFrame(clone, presentationTimeTicks, releasedClone =>
            {
                try { Marshal.ReleaseComObject(releasedClone); } catch { /* ignore */ }
                handle.Release();
            });
        }
        else
        {
            enc.WriteFrame(vf.FrameData!, vf.FrameDataLength, presentationTimeTicks, false,
                () => handle.Release());
        }

        // Counted only after a write is issued; a failed clone returns before this point, so the
        // watchdog never sees it.
        Interlocked.Increment(ref _framesSubmitted);
    }

    /// <summary>
    /// Make a new IMFSample wrapping the same underlying IMFMediaBuffer as `source`.
    /// </summary>
    private static IMFSample CloneSampleSharingBuffer(IMFSample source)
    {
        // Only the sample's first buffer is shared.
        source.GetBufferByIndex(0, out var buffer);

        MFCreateSample(out var clone);
        clone.AddBuffer(buffer);

        // Drops the local buffer reference after AddBuffer, which adds the clone's own, so the
        // clone keeps the buffer alive alone.
        Marshal.ReleaseComObject(buffer);
        return clone;
    }

    /// <summary>
    /// Watchdog for frozen HW encoder. If input keeps flowing but encoder doesn't emit
    /// samples for 3 seconds, fire Stalled event.
    /// </summary>
    private async Task RunEncoderOutputStallWatchdogAsync(CancellationToken ct)
    {
        // Checks once a second, for hardware encoders only. The first tick where input grows but
        // output does not opens a window, and any other tick closes it. Example: opened at 1 s,
        // gaps of 1000, 2000 and 3000 ms do not exceed 3000, so it fires at 5 s with a 4000 ms
        // gap.
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(1000, ct);
                if (_outStallFired != 0) break;

                var enc = _videoEncoder;
                if (enc is null || !enc.IsHardwareEncoder) continue;

                // The long counter is read atomically, then narrowed to int to match SampleCount.
                int framesIn = (int)Interlocked.Read(ref _framesSubmitted);
                int samplesOut = enc.SampleCount;

                bool inputAdvancing = framesIn > _outStallLastFramesIn;
                bool outputAdvancing = samplesOut > _outStallLastSamplesOut;

                _outStallLastFramesIn = framesIn;
                _outStallLastSamplesOut = samplesOut;

                if (inputAdvancing && !outputAdvancing)
                {
                    if (_outStallSinceMs == 0)
                    {
                        _outStallSinceMs = Environment.TickCount64;
                    }
                    else
                    {
                        long gapMs = Environment.TickCount64 - _outStallSinceMs;
                        if (gapMs > OutputStallTimeout.TotalMilliseconds)
                        {
                            FireOutputStallOnce(framesIn, samplesOut, gapMs);
                            break;
                        }
                    }
                }
                else
                {
                    _outStallSinceMs = 0;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void FireOutputStallOnce(int framesIn, int samplesOut, long gapMs)
    {
        // Checked again here so the event is raised only once even if called twice.
        if (Interlocked.Exchange(ref _outStallFired, 1) != 0) return;
        _logger.LogError("Screen HW encoder output stalled: {In} frames in, {Out} samples out over {Gap}ms",
            framesIn, samplesOut, gapMs);
        Stalled?.Invoke(this, new StallEventArgs
        {
            Reason = StallReason.HardwareEncoderStalled,
            Source = StallSource.Screen,
            Message = $"HW encoder output stalled: {framesIn} frames in, {samplesOut} samples out over {gapMs}ms",
            FramesIn = framesIn,
            SamplesOut = samplesOut,
            GapMs = gapMs,
        });
    }

    /// <summary>
    /// Get segment directory prefix from file prefix.
    /// "screen-slow-" → "screen-slow", "screen-" → "screen"
    /// </summary>
    private string SegmentPrefix => FilePrefix.TrimEnd('-');

    /// <summary>
    /// Called directly from encoding pipeline thread when init segment is ready.
    /// </summary>
    private void OnInitSegmentReady(object? sender, SegmentDataEventArgs e)
    {
        if (OutputDirectory is null) return;

        // The writer is created lazily, because the init segment can be the first output.
        var initPath = Path.Combine(OutputDirectory, $"{SegmentPrefix}-init.mp4");
        EnsureSegmentWriter();
        _segmentWriter!.Enqueue(initPath, e.Data);
    }

    /// <summary>
    /// Called directly from encoding pipeline thread when media segment is ready.
    /// </summary>
    private void OnMediaSegmentReady(object? sender, SegmentDataEventArgs e)
    {
        if (OutputDirectory is null) return;

        // The index is padded to four digits, e.g. index 7 gives screen-0007.m4s.
        var fileName = $"{SegmentPrefix}-{e.Index:D4}.m4s";
        var segPath = Path.Combine(OutputDirectory, fileName);

        // Recorded when queued, before the write completes; StopAsync drains the writer before
        // using the list.
        _segments.Add((fileName, e.Duration));

        EnsureSegmentWriter();
        _segmentWriter!.Enqueue(segPath, e.Data);
    }

    private void EnsureSegmentWriter()
    {
        // Writer results are re-raised as this session's FileWritten and WriteFailed events.
        _segmentWriter ??= new BackgroundFileWriter(
            _logger,
            onFileWritten: path => FileWritten?.Invoke(this, path),
            onWriteFailed: f => WriteFailed?.Invoke(this,
                new WriteFailedEventArgs(f.Path, f.Exception, f.IsDiskFull)));
    }

    private void StopOutputStallWatchdog()
    {
        // Cancels, waits up to one second for the loop to end, and ignores errors from either step
        // before disposing the token source.
        if (_outStallCts is null) return;
        try { _outStallCts.Cancel(); } catch { /* ignore */ }
        try { _outStallTask?.Wait(TimeSpan.FromSeconds(1)); } catch { /* ignore */ }
        _outStallCts.Dispose();
        _outStallCts = null;
        _outStallTask = null;
    }

    /// <summary>
    /// Releases everything without finalising the encoder or writing a playlist. Each part has its
    /// own try/catch, so one failure does not stop the rest, and the writer is still drained so
    /// queued segments are written.
    /// </summary>
    public void Dispose()
    {
        StopOutputStallWatchdog();

        if (_screenFrameSource is not null)
        {
            try
            {
                // Unsubscribes before disposing, so frames raised during disposal do not enter the
                // pipeline.
                _screenFrameSource.FrameCaptured -= OnFrameCaptured;
                _screenFrameSource.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ScreenRecordingSession: frame source dispose failed");
            }
            _screenFrameSource = null;
        }

        _frameRepeater?.Dispose();
        _frameRepeater = null;
        _retimer = null;

        if (_videoEncoder is not null)
        {
            try { _videoEncoder.Dispose(); }
            catch (Exception ex) { _logger.LogWarning(ex, "ScreenRecordingSession: encoder dispose failed"); }
            _videoEncoder = null;
        }

        try { _muxerOutput?.Dispose(); }
        catch (Exception ex) { _logger.LogWarning(ex, "ScreenRecordingSession: intercept stream dispose failed"); }
        _muxerOutput = null;

        if (_videoSegmenter is not null)
        {
            try
            {
                _videoSegmenter.InitSegmentReady -= OnInitSegmentReady;
                _videoSegmenter.MediaSegmentReady -= OnMediaSegmentReady;
                _videoSegmenter.Dispose();
            }
            catch (Exception ex) { _logger.LogWarning(ex, "ScreenRecordingSession: segmenter dispose failed"); }
            _videoSegmenter = null;
        }

        if (_segmentWriter is not null)
        {
            try
            {
                _segmentWriter.DrainAndStop();
                _segmentWriter.Dispose();
            }
            catch (Exception ex) { _logger.LogWarning(ex, "ScreenRecordingSession: segment writer drain failed"); }
            _segmentWriter = null;
        }
    }
}
