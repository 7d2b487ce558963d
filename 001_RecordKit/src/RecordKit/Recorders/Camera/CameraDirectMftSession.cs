using Microsoft.Extensions.Logging;
using RecordKit.Internal;
using RecordKit.Internal.Interop;
using RecordKit.Sources;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Storage;
using Windows.Storage.Streams;

namespace RecordKit.Recorders.Camera
{
    /// <summary>
    /// Camera-only recording session.
    /// 
    /// Fast start mode: zero latency by starting frame capture immediately,
    /// and starting the MFT encoder.
    /// 
    /// Capture frames → SoftwareBitmap (NV12/BGRA) →
    /// DirectMftVideoEncoder → StreamSegmenter → HLS on disk.
    /// </summary>
    internal sealed class CameraDirectMftSession : IRecordingSession, IDisposable, IAsyncDisposable
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;

        // Frame source (abstract: MediaFrameReader on good cameras,
        // DirectShow IAMCameraControl on custom-driver cameras)
        private IVideoFrameSource? _frameSource;
        private IVideoEncoderPipeline? _videoEncoder;

        /// <summary>
        /// Visible-to-tests accessor for the session's frame source. Used by
        /// the test-only hooks on <see cref="CameraRecorder"/>; not part of
        /// the 1.x contract and may change.
        /// </summary>
        public CameraFrameSource? FrameSource => _frameSource as CameraFrameSource;

        // Clock-mode override handed to the DirectShow frame source. Null
        // leaves the source's default.
        internal CameraClockMode? ClockOverride { get; set; }

        // Unified retimer — shared primitive across both clocking modes (see
        // RecordingTimelineBoundedRetimer).
        private RecordingTimelineBoundedRetimer<RefCounted<VideoFrame>>? _retimer;

        // Source-stream FPS ceiling. Set explicitly by callers, or auto-seeded
        // at session start to encoder-aware defaults.
        // 0 = passthrough — frames ride the rate gate unthrottled.
        public int? TargetFps { get; set; }

        // Producer-side rate gate: caps ingestion at the camera capture side
        // rather than at the consumer-side retimer, and skips SoftwareBitmap
        // conversion outright on dropped frames.
        private readonly FrameRateGate _rateGate = new();

        /// <summary>
        /// True if the video encoder ended up on hardware. Null until the session starts.
        /// </summary>
        internal bool? IsHardwareEncoder => _videoEncoder?.IsHardwareEncoder;

        // Source stall watchdog: catches a camera that never delivers a first
        // frame and one that stops delivering mid-recording. Polls every second.
        private Stopwatch? _stallSw;
        private CancellationTokenSource? _stallCts;
        private Task? _stallTask;
        private int _stallFrameCount;
        private long _stallLastFrameAtTicks;
        private int _stallFired;
        private int _degraded;

        // Frames the producer actually pushed to the encoder; the watchdog
        // compares this against _videoEncoder.SampleCount to detect
        // "frames in, no samples out".
        private long _framesSubmitted;
        private long _outStallSinceMs;
        private int _outStallLastFramesIn;
        private int _outStallLastSamplesOut;
        private static readonly TimeSpan StallFirstFrameTimeout = TimeSpan.FromSeconds(6);

        // Gap timeout split by encoder: the software-encoder path gets a far
        // longer allowance than the tight 5 s that the HW path uses.
        private static readonly TimeSpan StallFrameGapTimeoutHardware = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan StallFrameGapTimeoutSoftware = TimeSpan.FromSeconds(60);
        private TimeSpan _stallGapTimeout = StallFrameGapTimeoutHardware;

        // Output-stall threshold for the hardware encoder.
        private static readonly TimeSpan OutputStallTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Captured from the first ready frame in <see cref="OnCameraFrameCaptured"/>.
        /// <see cref="RecorderBase.StartAsync"/> reads this to shift the timeline origin to
        /// frame-1 wall-clock, so recordings go through the same biased start as Screen
        /// instead of robbing the user of pre-frame-1 content.
        /// </summary>
        public DateTimeOffset? PreWarmFirstFrameWallclock { get; private set; }

        // Encoder selection — overrides which path is used for video encoding.
        internal VideoEncoderChoice VideoEncoder { get; set; } = VideoEncoderChoice.Software;

        // Segments — video only
        private readonly List<(string Filename, double Duration)> _videoSegments = new();
        public int VideoSegmentCount => _videoSegmenter?.SegmentCount ?? 0;

        public string? FilePrefix { get; set; } = "camera-";
        private string VideoSegmentPrefix => FilePrefix + "video";
        public string? OutputDirectory { get; private set; }

        public event EventHandler<string>? FileWritten;

        // Video stream muxed directly to disk
        private StreamSegmenter? _videoSegmenter;

        // Background writer for durable disk I/O
        private BackgroundFileWriter? _videoSegmentWriter;

        // Cached encode dimensions, populated at StartAsync so frame-capture
        // handlers can pre-scale before handing bytes to the encoder.
        private int _encodeWidth;
        private int _encodeHeight;

        public int VideoWidth { get; private set; }
        public int VideoHeight { get; private set; }

        // Recording timeline shared with the other sources of the recorder.
        private StableRecordingTimeline _timeline;

        // Completed by the first captured frame; WaitForFirstFrameAsync fails
        // fast when it doesn't arrive in time.
        private TaskCompletionSource? _firstFrameTcs;
        public event EventHandler<StallEventArgs>? Stalled;
        public event EventHandler<StallEventArgs>? Degraded;
        public event EventHandler<StallEventArgs>? StoppedDelivering;
        public event EventHandler? ResumedDelivering;
        public event EventHandler? Recovered;
        public event EventHandler<WriteFailedEventArgs>? WriteFailed;

        public CameraDirectMftSession(ILoggerFactory loggerFactory, StableRecordingTimeline timeline)
        {
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<CameraDirectMftSession>().WithRole("camera");
            _timeline = timeline;
        }

        public async Task StartAsync(string outputDirectory, RKCamera camera, QualityLevel quality = QualityLevel.Medium,
            MediaCapture? sharedMediaCapture = null)
        {
            OutputDirectory = outputDirectory;
            Directory.CreateDirectory(outputDirectory);

            _videoSegments.Clear();
            _firstFrameTcs = new TaskCompletionSource();

            // Reset the rate gate before the first frame can arrive so it stays
            // honest across session reuse (same as _firstFrameTcs above).
            _rateGate.Reset();
            // Likewise the first-frame wallclock and the stall watchdog's counters.
            PreWarmFirstFrameWallclock = null;
            _stallFrameCount = 0;
            _stallFired = 0;
            _degraded = 0;
            _outStallSinceMs = 0;
            _outStallLastSamplesOut = 0;

            _frameSource = camera.Backend == CameraBackend.DirectShow
                ? new DirectShowFrameSource(_loggerFactory.CreateLogger<DirectShowFrameSource>().WithRole("camera")) { ClockOverride = ClockOverride }
                : new CameraFrameSource(_loggerFactory.CreateLogger<CameraFrameSource>().WithRole("camera"));
            await _frameSource.StartCaptureAsync(camera, quality, sharedMediaCapture);

            VideoWidth = _frameSource.Resolution.Width;
            VideoHeight = _frameSource.Resolution.Height;

            var (maxWidth, maxHeight) = quality.GetCameraResolution();
            var (encodeWidth, encodeHeight) = FrameConverter.ScaleToMaxDimensions(VideoWidth, VideoHeight, maxWidth, maxHeight);

            _encodeWidth = encodeWidth;
            _encodeHeight = encodeHeight;

            // Create segmenter to write MP4 segments directly to disk
            _videoSegmenter = new StreamSegmenter(_loggerFactory.CreateLogger<StreamSegmenter>().WithRole("camera"),
                targetSegmentSeconds: 2, forceSegmentOnDuration: false);
            _videoSegmenter.InitSegmentReady += OnVideoInitSegmentReady;
            _videoSegmenter.MediaSegmentReady += OnVideoMediaSegmentReady;
            var muxerOutput = _videoSegmenter.CreateInterceptStream();

            // Video encoder
            var encoderFps = TargetFps ?? 30;
            _videoEncoder = await VideoEncoderFactory.CreateAsync(
                _loggerFactory,
                muxerOutput,
                inputWidth: VideoWidth,
                inputHeight: VideoHeight,
                outputWidth: encodeWidth,
                outputHeight: encodeHeight,
                fps: encoderFps,
                bitrate: DirectMftVideoEncoder.PickCameraBitrate(encodeWidth, encodeHeight),
                returnBuffer: FrameConverter.ReturnPooledArray,
                choice: VideoEncoder,
                role: "camera");

            // Seed the ingestion-rate cap by encoder type when the caller didn't
            // set one, before any frame reaches the rate gate.
            bool explicitFps = TargetFps.HasValue;
            if (TargetFps == null)
            {
                TargetFps = RKEncoderDefaults.CameraFor(_videoEncoder.IsHardwareEncoder);
            }
            _logger.LogInformation(
                "Source rate cap: {Fps} fps{Note}",
                TargetFps, explicitFps ? " (explicit)" : " (auto from encoder type)");

            _retimer = new RecordingTimelineBoundedRetimer<RefCounted<VideoFrame>>(
                _timeline,
                capacity: 3,
                handler: OnRetimerEmit,
                onItemAddRef: h => h.AddRef(),
                onItemDiscarded: h => h.Release());
            _frameSource.FrameCaptured += OnCameraFrameCaptured;
            _frameSource.CaptureFailed += OnCameraCaptureFailed;

            // Arm the stall watchdog last so its first-frame budget measures
            // the steady-state capture path, not encoder-init or source-start
            // setup.
            _stallGapTimeout = _videoEncoder.IsHardwareEncoder ? StallFrameGapTimeoutHardware : StallFrameGapTimeoutSoftware;
            _stallSw = Stopwatch.StartNew();
            _stallCts = new CancellationTokenSource();
            _stallTask = Task.Run(() => RunStallWatchdogAsync(_stallCts.Token));
            _logger.LogInformation("Camera stall watchdog armed: firstFrameTimeout={FirstS}s, gapTimeout={GapS}s ({EncMode})",
                StallFirstFrameTimeout.TotalSeconds, _stallGapTimeout.TotalSeconds,
                _videoEncoder.IsHardwareEncoder ? "HW" : "SW");

            _logger.LogInformation("CameraDirectMftSession started: {W}x{H} → {EW}x{EH} @ {FPS}fps",
                VideoWidth, VideoHeight, encodeWidth, encodeHeight, TargetFps);
        }

        /// <summary>
        /// Block until the capture pipeline delivers a real frame into the muxer
        /// (or the timeout fires).
        /// </summary>
        public async Task WaitForFirstFrameAsync(TimeSpan timeout)
        {
            var tcs = _firstFrameTcs;
            if (tcs == null) return;
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeout));
            if (!ReferenceEquals(completed, tcs.Task))
                throw new TimeoutException(
                    $"Camera DirectMft capture didn't produce a first frame within {timeout.TotalSeconds}s");
        }

        private void OnCameraFrameCaptured(object? sender, CameraFrameData frame)
        {
            // Any real frame fulfills the first-frame fast-fail wait, even if
            // we later drop it here or in the rate cap below — otherwise a
            // heavily-rate-capped or retimer-rejected camera path could time
            // out StartAsync despite being live.
            _firstFrameTcs?.TrySetResult();

            var retimer = _retimer;
            if (retimer == null || _videoEncoder == null)
                return;

            // Capture wall-clock time of the first ready frame so RecorderBase.StartAsync
            // can bias the timeline origin by the pre-warm delta and pull the first
            // produced frame to t=0.
            PreWarmFirstFrameWallclock ??= DateTimeOffset.UtcNow;

            // Pulse the stall watchdog: arrival of a captured frame regardless
            // of subsequent rate-cap drop or retimer rejection.
            Interlocked.Exchange(ref _stallLastFrameAtTicks, DateTimeOffset.UtcNow.Ticks);
            Interlocked.Increment(ref _stallFrameCount);

            // Recovery from a degraded gap: frames are flowing again, so tell
            // subscribers we're back (the camera track resumes on its own).
            if (Interlocked.Exchange(ref _degraded, 0) == 1)
            {
                _logger.LogInformation("Camera recovered: frames resumed after a degraded gap");
                Recovered?.Invoke(this, EventArgs.Empty);
            }

            // The timebase travels with the frame.
            var relativeTime = frame.SystemRelativeTime;

            // Producer-side rate gate. Test seam:
            // SystemRelativeTime defaults to Zero in synthetic-frame tests so
            // the gate is bypassed there and every submitted frame is processed.
            if (relativeTime > TimeSpan.Zero && !_rateGate.ShouldForward(TargetFps ?? 0, relativeTime))
                return;
            // The frame's SoftwareBitmap is deliberately not disposed here.

            // Wrap the captured frame in a RefCounted handle. The dispose
            // closure releases any underlying pooled camera bitmap / byte
            // array, then the retimer's release action drops the retimer's
            // reference. When the last reference releases (after the encoder
            // consumer has called handle.Release() at its consume site), the
            // closure fires exactly once and frame memory is recycled.
            RefCounted<VideoFrame>? handle = null;

            if (frame.SoftwareBitmap.BitmapPixelFormat == BitmapPixelFormat.Nv12) {
                // NV12 path: copy the bitmap's raw NV12 bytes and wrap them in
                // an IMFSample for the encoder.
                byte[]? nv12 = FrameConverter.CopySoftwareBitmapRawBytes(frame.SoftwareBitmap);
                if (nv12 == null) return;

                byte[]? scaled = null;
                byte[] encodeData;
                int encodeLen;
                if (frame.Width == _encodeWidth && frame.Height == _encodeHeight) {
                    encodeData = nv12;
                    encodeLen = frame.Width * frame.Height * 3 / 2;
                } else {
                    // Pre-scale on the capture thread when the native frame size
                    // doesn't match the encode size, before the encoder sees it.
                    encodeLen = _encodeWidth * _encodeHeight * 3 / 2;
                    scaled = FrameConverter.FramePool.Rent(encodeLen);
                    FrameConverter.ScaleNv12(
                        nv12, frame.Width, frame.Height,
                        scaled, _encodeWidth, _encodeHeight);
                    encodeData = scaled;
                }

                var sample = CreateNv12Sample(encodeData, encodeLen);
                var videoFrame = new VideoFrame
                {
                    Sample = sample,
                    SystemRelativeTime = relativeTime,
                };
                handle = new RefCounted<VideoFrame>(videoFrame, () =>
                {
                    // Final release — runs after both the producer-side
                    // RefCounted reference and every consumer has dropped
                    // theirs. Drop the synthetic IMFSample to free the
                    // underlying MFCreateMemoryBuffer block and return the
                    // pooled arrays.
                    try { Marshal.ReleaseComObject(sample); } catch { }
                    FrameConverter.ReturnPooledArray(nv12);
                    if (scaled != null) FrameConverter.ReturnPooledArray(scaled);
                });
            } else {
                // BGRA path: hand the converted buffer through the handle.
                byte[]? pixelData = FrameConverter.ConvertSoftwareBitmapToBytes(frame.SoftwareBitmap);
                if (pixelData == null) return;

                var videoFrame = new VideoFrame
                {
                    FrameData = pixelData,
                    // The pooled rental is BGRA over the full source width x
                    // height.
                    FrameDataLength = frame.Width * frame.Height * 4,
                    SystemRelativeTime = relativeTime,
                };
                // No release closure needed: the encoder's WriteFrame copies
                // the buffer into its own pool.
                handle = new RefCounted<VideoFrame>(videoFrame, () => { });
            }

            try
            {
                retimer.Append(handle, relativeTime);
            }
            catch (WrongOrderException e)
            {
                if (handle.Value.FrameData != null)
                    FrameConverter.ReturnPooledArray(handle.Value.FrameData);
                // Camera frame arrived in wrong order relative to the retimer's internal
                // timeline. Dropping the frame is the correct response — the retimer
                // enforces monotonic timestamps to protect the encoder. This catch surfaces
                // upstream wall-clock skew or capture-source timestamp regressions.
                _logger.LogWarning(
                    "Camera frame arrived in wrong order, dropping frame. previous={Prev} current={Cur}",
                    e.PreviousTime, e.CurrentTime);
            }
        }

        // Retimer output: hand each retimed frame to the encoder at its
        // timeline position.
        private void OnRetimerEmit(TimelineItemPosition position, RefCounted<VideoFrame> handle, TimeSpan time)
        {
            var enc = _videoEncoder;
            if (enc == null) return;

            var shared = handle.AddRef();
            var videoFrame = shared.Value;
            var frameTicks = time.Ticks;

            if (videoFrame.Sample != null) {
                enc.WriteFrame(videoFrame.Sample, frameTicks,
                    _ => handle.Release());
            } else {
                enc.WriteFrame(videoFrame.FrameData!, videoFrame.FrameDataLength, frameTicks,
                    returnAfterUse: false,
                    onConsumed: null);
                handle.Release();
            }
            Interlocked.Increment(ref _framesSubmitted);
        }

        /// <summary>
        /// Wrap existing NV12 bytes in an IMFSample using MFCreateMemoryBuffer.
        /// Returns a +1-ref'd sample COM object.
        /// </summary>
        private static IMFSample CreateNv12Sample(byte[] nv12, int length)
        {
            uint len = (uint)length;
            MediaFoundationInterop.MFCreateMemoryBuffer(len, out var buf);
            buf.Lock(out var ptr, out _, out _);
            Marshal.Copy(nv12, 0, ptr, length);
            buf.Unlock();
            buf.SetCurrentLength(len);

            MediaFoundationInterop.MFCreateSample(out var sample);
            sample.AddBuffer(buf);
            Marshal.ReleaseComObject(buf);
            return sample;
        }

        // --- Video segment events ---

        private void OnVideoInitSegmentReady(object? sender, SegmentDataEventArgs e)
        {
            if (OutputDirectory == null) return;
            string filename = VideoSegmentPrefix + "-init.mp4";
            string fullPath = Path.Combine(OutputDirectory, filename);
            EnsureVideoSegmentWriter();
            _videoSegmentWriter!.Enqueue(fullPath, e.Data);
        }

        private void OnVideoMediaSegmentReady(object? sender, SegmentDataEventArgs e)
        {
            if (OutputDirectory == null) return;
            string filename = $"{VideoSegmentPrefix}-{e.Index:D4}.m4s";
            string fullPath = Path.Combine(OutputDirectory, filename);
            _videoSegments.Add((filename, e.Duration));
            EnsureVideoSegmentWriter();
            _videoSegmentWriter!.Enqueue(fullPath, e.Data);
        }

        private void EnsureVideoSegmentWriter()
        {
            _videoSegmentWriter ??= new BackgroundFileWriter(
                _logger,
                path => FileWritten?.Invoke(this, path),
                f => WriteFailed?.Invoke(this, new WriteFailedEventArgs(f.Path, f.Exception, f.IsDiskFull)));
        }

        /// <summary>
        /// Watchdog for source stalls between capture and encoder. Two-branch
        /// design (frames-arrived detection + encoder-output detection), with
        /// independent gap thresholds for HW vs SW encoders. Ends once a stall
        /// has fired.
        /// </summary>
        private async Task RunStallWatchdogAsync(CancellationToken ct)
        {
            var escalator = default(DegradationEscalator);
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                    try
                    {
                        if (_stallFired != 0 || _stallSw == null)
                            return;

                        var elapsed = _stallSw.Elapsed;
                        int frameCount = Interlocked.CompareExchange(ref _stallFrameCount, 0, 0);

                        if (frameCount == 0 && elapsed > StallFirstFrameTimeout)
                        {
                            // Capture is reading no frames at all — probe whether
                            // the format is being held before the stall fires.
                            FrameSource?.JudgeFormatAfterNoFirstFrame(StallFirstFrameTimeout);
                            FireStallOnce(StallReason.FirstSegmentTimeout, null,
                                $"no camera frame within {StallFirstFrameTimeout.TotalSeconds:F0}s");
                            return;
                        }
                        else if (frameCount > 0)
                        {
                            long lastTicks = Interlocked.Read(ref _stallLastFrameAtTicks);
                            var gap = DateTimeOffset.UtcNow - new DateTimeOffset(lastTicks, TimeSpan.Zero);
                            EscalationChange change = escalator.Observe(gap, _stallGapTimeout);
                            if (change == EscalationChange.Cleared)
                            {
                                _logger.LogInformation("Camera resumed delivering after {N} frames; clearing the stopped warning.", frameCount);
                                ResumedDelivering?.Invoke(this, EventArgs.Empty);
                            }
                            // If a frame gap exceeds the gap timeout, the camera is
                            // degraded but the recording continues. Only if delivery
                            // is still gone past the recovery window do we declare
                            // it stopped — see DegradationEscalator.
                            if (gap > _stallGapTimeout)
                            {
                                if (Interlocked.Exchange(ref _degraded, 1) == 0)
                                {
                                    _logger.LogWarning("Camera degraded: no frame for {Gap:F1}s (after {N} frames). " +
                                        "Recording continues; camera track will resume when frames return.",
                                        gap.TotalSeconds, frameCount);
                                    Degraded?.Invoke(this, new StallEventArgs
                                    {
                                        Reason = StallReason.SegmentGapTimeout,
                                        Source = StallSource.Camera,
                                        Message = $"no camera frame for {gap.TotalSeconds:F1}s (after {frameCount} frames)",
                                    });
                                }
                                if (change == EscalationChange.Escalated)
                                {
                                    _logger.LogWarning("Camera stopped delivering: no frame for {Gap:F1}s (after {N} frames). " +
                                        "Past the {Limit:F0}s recovery window; the camera track is likely dead for the rest of the recording.",
                                        gap.TotalSeconds, frameCount, (_stallGapTimeout + DegradationEscalator.EscalationDelay).TotalSeconds);
                                    StoppedDelivering?.Invoke(this, new StallEventArgs
                                    {
                                        Reason = StallReason.SegmentGapTimeout,
                                        Source = StallSource.Camera,
                                        Message = $"no camera frame for {gap.TotalSeconds:F1}s (after {frameCount} frames)",
                                    });
                                }
                            }
                        }

                        CheckEncoderOutputStall();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Camera stall watchdog tick failed; continuing");
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Catches the silent-zero-sample failure mode for the camera source.
        /// If the encoder is HW and we've submitted frames but <see
        /// cref="IVideoEncoderPipeline.SampleCount"/> isn't moving for &gt;3
        /// seconds, fire <see cref="StallReason.HardwareEncoderStalled"/>.
        ///
        /// The SW encoder is deliberately skipped; its failures still trip the
        /// watchdog through the gap detection.
        /// </summary>
        private void CheckEncoderOutputStall()
        {
            var enc = _videoEncoder;
            if (enc == null || !enc.IsHardwareEncoder) return;

            int framesIn = (int)Interlocked.Read(ref _framesSubmitted);
            int samplesOut = enc.SampleCount;
            bool framesMoved = framesIn > _outStallLastFramesIn;
            bool samplesMoved = samplesOut > _outStallLastSamplesOut;
            _outStallLastFramesIn = framesIn;
            _outStallLastSamplesOut = samplesOut;

            if (framesMoved && !samplesMoved)
            {
                if (_outStallSinceMs == 0) _outStallSinceMs = Environment.TickCount64;
                var stalledMs = Environment.TickCount64 - _outStallSinceMs;
                if (stalledMs > OutputStallTimeout.TotalMilliseconds)
                {
                    FireStallOnce(StallReason.HardwareEncoderStalled, null,
                        $"HW encoder output stalled: {framesIn} frames in, {samplesOut} samples out over {stalledMs}ms",
                        framesIn: framesIn, samplesOut: samplesOut, gapMs: stalledMs);
                }
            }
            else
            {
                _outStallSinceMs = 0;
            }
        }

        /// <summary>
        /// Exactly-once fire with observability. Logs the reason + hresult
        /// (a removed device at Warning, everything else at Error) and invokes
        /// the <see cref="Stalled"/> event with a fully-populated
        /// <see cref="StallEventArgs"/>. Called from both the watchdog branches
        /// and <see cref="OnCameraCaptureFailed"/>.
        /// </summary>
        private void FireStallOnce(StallReason reason, int? hresult, string message,
            int? framesIn = null, int? samplesOut = null, long? gapMs = null)
        {
            if (Interlocked.Exchange(ref _stallFired, 1) != 0)
                return;
            if (hresult == unchecked((int)CameraFailureCodes.DeviceLost))
                _logger.LogWarning("Camera device removed during capture: reason={Reason}, hr={Hr:X8}, msg={Msg}", reason, hresult ?? 0, message);
            else
                _logger.LogError("Camera stall detected: reason={Reason}, hr={Hr:X8}, msg={Msg}", reason, hresult ?? 0, message);
            Stalled?.Invoke(this, new StallEventArgs
            {
                Reason = reason,
                Source = StallSource.Camera,
                HResult = hresult,
                Message = message,
                FramesIn = framesIn,
                SamplesOut = samplesOut,
                GapMs = gapMs,
            });
        }

        private void OnCameraCaptureFailed(object? sender, Exception ex)
        {
            // Fire exactly once; guarding at the session is belt-and-suspenders
            // with the source's own guard.
            FireStallOnce(StallReason.MediaCaptureFailed, ex.HResult, ex.Message);
        }

        // Test seam — uses the same fire-once gate the real watchdog path uses.
        internal void InjectTerminalFailureForTest()
        {
            FireStallOnce(StallReason.MediaCaptureFailed, unchecked((int)CameraFailureCodes.Unspecified), "test-injected camera failure");
        }

        // Test-only: make the camera reader stop never settle within a 500 ms
        // budget, so a test can exercise the hung-stop path. Only works when
        // the frame source is a CameraFrameSource.
        internal bool SimulateStopHangForTest()
        {
            if (_frameSource is CameraFrameSource cfs)
            {
                cfs.ReaderStopTimeoutForTest = TimeSpan.FromMilliseconds(500);
                cfs.StopReaderOverrideForTest =
                    () => new TaskCompletionSource().Task;
                return true;
            }
            return false;
        }

        private void StopStallWatchdog()
        {
            if (_stallCts == null) return;
            try { _stallCts.Cancel(); } catch { }
            try { _stallTask?.Wait(TimeSpan.FromSeconds(1)); } catch { }
            _stallCts.Dispose();
            _stallCts = null;
            _stallTask = null;
            _stallSw = null;
        }

        public async Task StopAsync()
        {
            _logger.LogInformation("CameraDirectMftSession stopping...");
            StopStallWatchdog();

            // Stop capture FIRST so nothing can call encoder.WriteFrame on a
            // finalized sink. Unsubscribe from the source event before StopCaptureAsync
            // so any in-flight frame still being delivered is a no-op rather than
            // hitting the retimer.
            if (_frameSource != null)
            {
                _frameSource.FrameCaptured -= OnCameraFrameCaptured;
                _frameSource.CaptureFailed -= OnCameraCaptureFailed;
                await _frameSource.StopCaptureAsync();
            }

            // Finish the retimer BEFORE finalizing the encoder so any held
            // frame reaches the encoder while it can still accept it.
            if (_retimer != null)
            {
                if (_retimer.LastAppendedItemTime.HasValue)
                {
                    try
                    {
                        _retimer.Finish();
                    }
                    catch (FinishedWithoutFramesException)
                    {
                        // No-op: treat it as "capture stopped but no frame
                        // landed yet" and fall through to disposal.
                    }
                }
                _retimer = null;
            }

            // Flush encoder + segmenter, then drain the background writer so durable
            // write of final video segments completes before the playlist is written.
            if (_videoEncoder != null)
                await _videoEncoder.FinalizeAsync();

            _videoSegmenter?.Flush();
            _videoSegmentWriter?.DrainAndStop();
            _videoSegmentWriter?.Dispose();
            _videoSegmentWriter = null;

            WriteVideoPlaylist();

            _logger.LogInformation("CameraDirectMftSession stopped: {VSegs} video segments, rate cap passed {Forwarded} and dropped {Dropped} frames",
                _videoSegments.Count, _rateGate.Forwarded, _rateGate.Dropped);
        }

        private void WriteVideoPlaylist()
        {
            if (OutputDirectory == null || _videoSegments.Count == 0) return;

            var initFileName = VideoSegmentPrefix + "-init.mp4";
            var playlist = HlsPlaylistWriter.Generate(_videoSegments, initFileName, _logger);
            var playlistPath = Path.Combine(OutputDirectory, VideoSegmentPrefix + ".m3u8");
            File.WriteAllText(playlistPath, playlist);
            FileWritten?.Invoke(this, playlistPath);

            _logger.LogInformation("Video playlist: {Count} segments", _videoSegments.Count);
        }

        public void Dispose()
        {
            StopStallWatchdog();
            // Failsafe symmetry with DisposeAsync: ensure capture has stopped before
            // we dispose the encoder/segmenter so the OnCameraFrameCaptured callback
            // can't dereference a freed _videoEncoder. Mirrors DisposeAsync's order
            // (unhook → stop capture → dispose) without awaiting.
            if (_frameSource != null)
            {
                _frameSource.FrameCaptured -= OnCameraFrameCaptured;
                _frameSource.CaptureFailed -= OnCameraCaptureFailed;
                if (_frameSource.IsCapturing)
                {
                    _logger.LogWarning(
                        "CameraDirectMftSession disposed synchronously while frame source still capturing — blocking on stop to release the camera handle. Prefer DisposeAsync to avoid blocking.");
                }
                _frameSource.StopCaptureAsync().GetAwaiter().GetResult();
                _frameSource = null;
            }
            _videoEncoder?.Dispose();
            _videoSegmenter?.Dispose();
            _videoSegmentWriter?.Dispose();
        }

        public async ValueTask DisposeAsync()
        {
            StopStallWatchdog();
            if (_frameSource != null)
            {
                _frameSource.FrameCaptured -= OnCameraFrameCaptured;
                _frameSource.CaptureFailed -= OnCameraCaptureFailed;
                await _frameSource.StopCaptureAsync();
            }
            _videoEncoder?.Dispose();
            _videoSegmenter?.Dispose();
            _videoSegmentWriter?.Dispose();
        }
    }

    /// <summary>
    /// HRESULTs and helpers for classifying camera capture failures.
    /// </summary>
    internal static class CameraFailureCodes
    {
        // 3222093474 = 0xC00D3EA2.
        public const uint DeviceLost = 0xC00D3EA2u;

        // 2147942405 = 0x80070005 = E_ACCESSDENIED.
        public const uint AccessDenied = 0x80070005u;

        public const uint HardwareStartStreamingFailed = 0xC00D3704u;
        public const uint DevicePreempted = 0xC00D3EA3u;
        public const uint NoCaptureDevicesAvailable = 0xC00DABE0u;
        public const uint NoFrames = 2147943860u; // 0x800705B4 = ERROR_TIMEOUT
        public const uint InvalidMediaType = 0xC00D36B4u;

        public const uint Unspecified = 0x80004005u;

        public static uint ForReaderStartStatus(MediaFrameReaderStartStatus status) => status switch
        {
            MediaFrameReaderStartStatus.ExclusiveControlNotAvailable => HardwareStartStreamingFailed,
            MediaFrameReaderStartStatus.DeviceNotAvailable => NoCaptureDevicesAvailable,
            MediaFrameReaderStartStatus.OutputFormatNotSupported => InvalidMediaType,
            _ => Unspecified,
        };

        // OutputFormatNotSupported is the value MediaFrameReader returns when the
        // driver won't honor the format we requested — the only start failure that
        // blames the format rather than the device.
        public static bool ReaderStartFailureBlamesFormat(MediaFrameReaderStartStatus status) =>
            status == MediaFrameReaderStartStatus.OutputFormatNotSupported;

        public static bool IsBusyOrDenied(uint code, string? message) =>
            IsAccessDenied(code, message) || IsInUse(code, message);

        public static bool IsAccessDenied(uint code, string? message) =>
            code == AccessDenied || (message?.Contains("access denied", StringComparison.OrdinalIgnoreCase) ?? false);

        public static bool IsInUse(uint code, string? message) =>
            (code is HardwareStartStreamingFailed or DevicePreempted or NoCaptureDevicesAvailable or InvalidMediaType)
            || (message?.Contains("in use", StringComparison.OrdinalIgnoreCase) ?? false)
            || (message?.Contains("exclusive", StringComparison.OrdinalIgnoreCase) ?? false);
    }
}
