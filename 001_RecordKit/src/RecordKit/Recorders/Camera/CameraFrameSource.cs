using System.Diagnostics;
using System.Runtime;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using RecordKit.Sources;
using RecordKit.Sources.Internal;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace RecordKit.Recorders.Camera;

/// <summary>
/// Handles camera frame capture via WinRT MediaFrameReader.
/// Produces SoftwareBitmap frames directly.
/// </summary>
internal sealed class CameraFrameSource : IVideoFrameSource, IAsyncDisposable
{
    private const double StallWallClockGapMs = 500;
    private const int StallDetectionWarmupFrames = 10;
    private const int InitialFrameLogCount = 5;
    private const int PeriodicFrameLogModulus = 100;
    private const int FrameSizeChangeLogCount = 5;

    // HRESULT_FROM_WIN32(ERROR_TIMEOUT): reported when no first frame arrived in time.
    private const uint NoFirstFrameHResult = 0x800705B4;

    private readonly ILogger<CameraFrameSource> _logger;

    private MediaCapture? _mediaCapture;
    private MediaFrameReader? _frameReader;
    private MediaFrameSource? _frameSource;
    // True when this source owns (and disposes) the MediaCapture; false for a borrowed
    // shared capture, which its owner disposes.
    private bool _ownsMediaCapture;
    // UI thread that started the capture; the WinRT events are subscribed and removed there.
    private DispatcherQueue? _ownerDispatcher;

    private int _isCapturing;    // Interlocked: 0/1, accessed across the WinRT callback thread and StopCaptureAsync.
    private int _failed;         // Interlocked: 0/1, accessed from the WinRT callback thread.

    // Set when the camera reports it is gone (failure code 0xC00D3EA2). The frame
    // reader is then unusable, so TeardownLocked drops the handles without
    // disposing them. Read by the stop path without the lifecycle semaphore,
    // hence the Interlocked access.
    private int _deviceLost;    // Interlocked
    internal const uint DeviceLostHResult = 0xC00D3EA2;                   // unsigned
    internal const int DeviceLostHResultSigned = unchecked((int)0xC00D3EA2); // signed COMException.HResult

    private MediaCaptureFailedEventHandler? _failedHandler;
    private RecordLimitationExceededEventHandler? _recordLimitHandler;

    // Serializes frame processing with start-failure cleanup and stop teardown.
    private readonly SemaphoreSlim _lifecycleSemaphore = new(1, 1);

    public event EventHandler<CameraFrameData>? FrameCaptured;
    public event EventHandler<Exception>? CaptureFailed;

    // Serializes StopCaptureAsync callers (e.g. the camera's Failed event racing a user stop):
    // only the first caller stops and tears down; later callers observe isCapturing flipped and
    // await the same task.
    private readonly object _stopGate = new();
    // Cleared when a capture starts, so each session gets its own stop.
    private Task? _stopTask;

    // Bounds the wait on MediaFrameReader.StopAsync, which takes no cancellation token
    // and can hang forever once the camera is physically removed.
    private TimeSpan _readerStopTimeout = TimeSpan.FromSeconds(3);

    // Test hooks:
    //  * StopReaderOverrideForTest replaces the stop step with a test-supplied task, so a
    //    test can take the teardown-abandonment branch.
    //  * ReaderStopTimeoutForTest shortens the bound on that wait.
    internal Func<Task>? StopReaderOverrideForTest { get; set; }
    internal TimeSpan ReaderStopTimeoutForTest { get => _readerStopTimeout; set => _readerStopTimeout = value; }

    // Test-only: marks the source as capturing without starting a device.
    internal void ArmCapturingForTest()
    {
        lock (_stopGate) { _stopTask = null; }
        System.Threading.Interlocked.Exchange(ref _isCapturing, 1);
    }

    // Test-only fault injection: simulates a media failure that arrives after capture
    // started, so frames are no longer processed.
    internal void ArmFailedForTest() => System.Threading.Volatile.Write(ref _failed, 1);

    // Test-only: pretends this source owns a capture of the given camera and format,
    // with the format not yet judged.
    internal void ArmOwnedCaptureForTest(string cameraId, string subtype)
    {
        _ownsMediaCapture = true;
        _cameraId = cameraId;
        _cameraName = "test camera";
        _sourceSubtype = subtype;
        _appliedSubtype = subtype;
        System.Threading.Volatile.Write(ref _formatJudged, 0);
    }

    // Test-only: pretend the device delivered frames without images before failing.
    internal void ArmFramesWithoutImageForTest(int count)
        => System.Threading.Volatile.Write(ref _nullSoftwareBitmapCount, count);

    // Test-only: puts the source in the failed, device-lost state.
    internal void ArmDeviceLostForTest()
    {
        System.Threading.Volatile.Write(ref _failed, 1);
        System.Threading.Volatile.Write(ref _deviceLost, 1);
    }

    // Camera identity, kept so a late-arriving failure or reader-start diagnostic
    // can still be attributed to the right device for the format blocklist.
    // Volatile so the callback threads see consistent values.
    private volatile string? _cameraId;
    private volatile string? _cameraName;
    // The format the frame source reports, and the format applied for this
    // session. Both are seeded at StartCaptureAsync; failure paths read them
    // instead of touching the COM objects.
    private volatile string? _sourceSubtype;
    private volatile string? _appliedSubtype;

    // One format verdict per session (0 = not yet judged, 1 = judged).
    private int _formatJudged;

    // Frames delivered during the current session. Re-zeroed at each StartCaptureAsync.
    private int _frameCount;

    // Frame-size tracking, for logging only.
    private int _lastFrameWidth;
    private int _lastFrameHeight;
    private int _frameSizeChangeCount;

    // Stall detection: compares the wall-clock gap between consecutive frames
    // with the device's own timestamp delta.
    private long _prevWallClockTicks;
    private long _prevTimestampTicks;

    // Frames the device delivered without an image (SoftwareBitmap null).
    private int _nullSoftwareBitmapCount;

    /// <summary>
    /// Constructs a camera frame source.
    /// </summary>
    public CameraFrameSource(ILogger<CameraFrameSource> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Gets a value indicating whether capture is currently in progress.
    /// </summary>
    public bool IsCapturing => System.Threading.Volatile.Read(ref _isCapturing) != 0;

    /// <inheritdoc />
    public (int Width, int Height) Resolution { get; private set; }

    /// <summary>
    /// The acquisition frame source this pipeline pulls frames from.
    /// </summary>
    public MediaFrameSource? FrameSource => _frameSource;

    /// <summary>
    /// Snapshot of the device's current exposure-control state, for exposure
    /// diagnostics. Returns null when there is no live capture or exposure control is
    /// unsupported.
    /// </summary>
    internal (bool Auto, double ValueMs, double MinMs, double MaxMs)? ReadExposureState()
    {
        try
        {
            var exposure = _mediaCapture?.VideoDeviceController?.ExposureControl;
            if (exposure == null || !exposure.Supported)
            {
                return null;
            }
            return (exposure.Auto, exposure.Value.TotalMilliseconds,
                    exposure.Min.TotalMilliseconds, exposure.Max.TotalMilliseconds);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Starts camera capture.
    /// </summary>
    /// <param name="camera">The camera to capture from.</param>
    /// <param name="quality">Requested quality level (determines target resolution).</param>
    /// <param name="sharedMediaCapture">
    /// An already-initialized MediaCapture to borrow instead of creating one. The caller keeps
    /// ownership — this source's StopCaptureAsync still removes its own handlers and disposes the
    /// frame reader, but leaves the MediaCapture (and the video stream properties configured at
    /// its initialization) intact for its owner.
    /// </param>
    public async Task StartCaptureAsync(RKCamera camera, QualityLevel quality, MediaCapture? sharedMediaCapture = null)
    {
        // The atomic 0→1 flip is the only guard against a second concurrent start. A losing caller
        // throws before touching any state, so the running session is left untouched.
        if (Interlocked.CompareExchange(ref _isCapturing, 1, 0) != 0)
            throw new InvalidOperationException("CameraFrameSource is already capturing");

        // The previous session's stop task has already completed. Without this reset,
        // StopCaptureAsync would hand back that old task and never stop this session.
        lock (_stopGate) { _stopTask = null; }

        _frameCount = 0;
        _lastFrameWidth = 0;
        _lastFrameHeight = 0;
        _frameSizeChangeCount = 0;
        // Zero means "no previous frame", so the first frame of a session reports a wall-clock gap
        // of 0 instead of a gap measured against the last session.
        _prevWallClockTicks = 0;
        _prevTimestampTicks = 0;
        _nullSoftwareBitmapCount = 0;
        // Both flags are cleared so a failure or device loss from the previous session does not
        // block frames or skip the reader stop in this one.
        Volatile.Write(ref _failed, 0);
        Volatile.Write(ref _deviceLost, 0);
        // Ownership decides teardown: only an owned capture is disposed, and only an owned session
        // may record a format verdict.
        _ownsMediaCapture = sharedMediaCapture == null;
        _cameraId = camera.Id;
        _cameraName = camera.Name;

        // Re-armed per session; the format name appears once the selected source
        // reports its format.
        _appliedSubtype = null;
        _sourceSubtype = null;
        Volatile.Write(ref _formatJudged, 0);

        // Owner UI thread — the WinRT event subscriptions are added and removed on this thread.
        _ownerDispatcher = DispatcherQueue.GetForCurrentThread();

        _logger.LogInformation("Starting camera capture: {Camera} id={Id}, quality: {Quality}, shared: {Shared}", camera.Name, camera.Id, quality.GetCameraCompactLabel(), sharedMediaCapture != null);

        try
        {
            var subscribeError = (Exception?)null;

            if (sharedMediaCapture != null)
            {
                // Borrow the caller's already-initialized capture; its owner configured
                // the stream properties, so they are left as they are.
                _mediaCapture = sharedMediaCapture;
            }
            else
            {
                _mediaCapture = new MediaCapture();

                // Initialize minimal MediaCapture - VideoOnly gives us SoftwareBitmap frames
                var settings = new MediaCaptureInitializationSettings
                {
                    VideoDeviceId = camera.Id,
                    SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu
                };

                // Reached only for an owned capture. If this throws, the catch below disposes the
                // partly initialized MediaCapture.
                await _mediaCapture.InitializeAsync(settings);
            }

            // Select the format only after MediaCapture exists; the formats are
            // enumerated from its video device controller.
            if (sharedMediaCapture == null)
            {
                // Sets Resolution as a side effect. It is either the picked format's size or the
                // target when nothing is picked.
                await SetVideoPropertiesAsync(quality.GetCameraResolution(), camera);
            }
            else
            {
                // Size follows the device's current record stream properties, falling
                // back to the quality's target resolution.
                VideoEncodingProperties? current = null;
                try
                {
                    current = _mediaCapture.VideoDeviceController.GetMediaStreamProperties(MediaStreamType.VideoRecord) as VideoEncodingProperties;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "GetMediaStreamProperties on shared MediaCapture failed (0x{HResult:X8}) — falling back to target resolution", ex.HResult);
                }
                // A missing, unreadable or zero-sized format falls back to the target. A reported
                // 1280x0, for example, yields the quality's resolution.
                Resolution = current is { Width: > 0, Height: > 0 }
                    ? ((int)current.Width, (int)current.Height)
                    : quality.GetCameraResolution();
                _logger.LogInformation("Using shared MediaCapture at {W}x{H} (owner-configured)", Resolution.Width, Resolution.Height);
            }

            // --- WinRT frame source setup ---
            _frameSource = ColorFrameSourceSelector.Find(_mediaCapture!, ColorFrameSourceSelector.ForRecording);
            if (_frameSource is null)
            {
                _logger.LogWarning("No usable video frame source on {Camera}. Sources exposed: {Sources}", camera.Name, ColorFrameSourceSelector.DescribeAll(_mediaCapture));
                // Throwing here lands in the catch below, which tears down and clears the
                // capturing flag.
                throw new InvalidOperationException($"No usable video frame source available for '{camera.Name}'");
            }
            LogSelectedSource(_mediaCapture, _frameSource, camera.Name);
            // Seed the session's format diagnostic with what the device reports now.
            // Failure events arrive on WinRT threads and may race a session that is
            // already shutting down, so they read these instead of touching the
            // frame source or controller.
            _sourceSubtype = ReadDeviceSubtype(_frameSource);
            // When this source owns the capture, the applied format is the one the
            // device now reports.
            if (_ownsMediaCapture) _appliedSubtype = _sourceSubtype;

            _frameReader = await _mediaCapture.CreateFrameReaderAsync(_frameSource);
            // Realtime mode lets the reader drop frames the handler falls behind on.
            // TryAcquireLatestFrame then returns only the newest one.
            _frameReader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;

            // FrameArrived, capture Failed and RecordLimitationExceeded are subscribed on the
            // owner thread, where the MediaCapture was created.
            subscribeError = null;
            RecordKit.Sources.Internal.DispatcherExtensions.RunOnOwnerThreadAndWait(_ownerDispatcher, _logger, "Camera WinRT event subscribe", () =>
            {
                try
                {
                    _frameReader.FrameArrived += OnFrameArrived;
                    _failedHandler = OnCaptureFailed;
                    _mediaCapture.Failed += _failedHandler;

                    // A record limitation is reported as a capture failure.
                    _recordLimitHandler = OnRecordLimitationExceeded;
                    _mediaCapture.RecordLimitationExceeded += _recordLimitHandler;
                }
                catch (Exception ex)
                {
                    subscribeError = ex;
                }
            });
            // Rethrown with its original stack so the catch below cleans up as for any other start
            // failure.
            if (subscribeError != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(subscribeError).Throw();

            // A non-success start status is reported, not thrown.
            var startStatus = await _frameReader.StartAsync();
            if (startStatus != MediaFrameReaderStartStatus.Success)
            {
                // A non-success status returns normally. The session stays marked capturing, so
                // the caller still has to stop it.
                OnReaderDidNotStart(startStatus);
            }
            else
            {
                _logger.LogInformation("Camera capture started: {Width}x{Height}", Resolution.Width, Resolution.Height);
            }
        }
        catch (Exception)
        {
            // Back out the flip and release what was acquired, under the lifecycle lock so
            // the cleanup cannot overlap a frame callback or a stop teardown.
            await _lifecycleSemaphore.WaitAsync();
            try
            {
                try
                {
                    TeardownLocked();
                }
                finally
                {
                    // The flag is cleared in a finally so a throwing teardown cannot leave the
                    // source stuck as capturing, which would make every later start throw.
                    Interlocked.Exchange(ref _isCapturing, 0);
                }
            }
            finally
            {
                _lifecycleSemaphore.Release();
            }

            // Rethrows the start failure after cleanup; the caller sees the original exception.
            throw;
        }
    }

    /// <summary>
    /// Logs the selected frame source and its device format, warning when it is not a
    /// colour source or when its size differs from the pipeline's.
    /// </summary>
    private void LogSelectedSource(MediaCapture capture, MediaFrameSource source, string cameraName)
    {
        try
        {
            var info = source.Info;
            _logger.LogInformation("Camera frame source: {StreamType}/{SourceKind}, device format {Subtype}", info.MediaStreamType, info.SourceKind, source.CurrentFormat?.Subtype);
            if (!ColorFrameSourceSelector.IsColorVideo(info.MediaStreamType, info.SourceKind))
            {
                _logger.LogWarning("No colour source on {Camera} — capturing from {SourceKind} instead. Sources exposed: {Sources}", cameraName, info.SourceKind, ColorFrameSourceSelector.DescribeAll(capture));
            }
            var format = source.CurrentFormat?.VideoFormat;
            if (format is not null && format.Width > 0 && format.Height > 0 && ((int)format.Width != Resolution.Width || (int)format.Height != Resolution.Height))
            {
                _logger.LogWarning("Frame source reports {SW}x{SH} but the pipeline is sized {RW}x{RH}. If no frames reach the encoder, this mismatch is why.", format.Width, format.Height, Resolution.Width, Resolution.Height);
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ObjectDisposedException or InvalidCastException)
        {
            _logger.LogDebug(ex, "Could not describe the selected camera frame source");
        }
    }

    /// <summary>
    /// Stops camera capture. Safe to call multiple times AND concurrently: only the
    /// first caller performs the stop and the rest await the same task (the camera's
    /// Failed event can call this while a user StopCapture is already in flight).
    /// </summary>
    public Task StopCaptureAsync()
    {
        lock (_stopGate)
        {
            // Lazily creates one stop task per session under the gate. Concurrent and repeated
            // callers all get that same task until the next start clears it.
            return _stopTask ?? (_stopTask = StopCaptureCoreAsync());
        }
    }

    private async Task StopCaptureCoreAsync()
    {
        // Clearing the flag before waiting on the semaphore makes frame callbacks bail out early.
        // If the source was not capturing, the stop is a no-op.
        if (Interlocked.Exchange(ref _isCapturing, 0) == 0) return;

        _logger.LogInformation("Stopping camera capture");

        await _lifecycleSemaphore.WaitAsync();
        try
        {
            bool deviceAbandoned = false;
            try
            {
                // CompareExchange with equal values acts as an atomic read; the flag may have been
                // set on a WinRT callback thread.
                if (Interlocked.CompareExchange(ref _deviceLost, 0, 0) != 0)
                {
                    // Device already reported gone — skip the stop call on the reader.
                    deviceAbandoned = true;
                    _logger.LogWarning("Camera reported device-removed — skipping the COM stop and dropping the handle");
                }
                else
                {
                    // Race the stop against a timeout: MediaFrameReader.StopAsync takes no
                    // CancellationToken, and once the camera is physically gone it may never
                    // complete. On a timeout the in-flight stop is observed in the background
                    // and the handle is dropped without disposing it.
                    var stopTask = StopFrameReaderAsync();
                    // With the default 3 s timeout, a reader that has not stopped after 3 s is
                    // treated as abandoned.
                    var finished = await Task.WhenAny(stopTask, Task.Delay(_readerStopTimeout));
                    if (ReferenceEquals(finished, stopTask))
                    {
                        await stopTask;
                    }
                    else
                    {
                        deviceAbandoned = true;
                        _logger.LogError("MediaFrameReader.StopAsync did not complete within {Timeout:F0}s (camera likely physically removed) — abandoning the stop and dropping the handle", _readerStopTimeout.TotalSeconds);
                        // The abandoned stop may still fault later. Observing it keeps that fault
                        // from surfacing as an unobserved task exception.
                        ObserveInBackground(stopTask);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "MediaFrameReader.StopAsync threw; continuing teardown");
            }
            finally
            {
                // Teardown runs whether or not the stop completed.
                TeardownLocked(deviceAbandoned);
            }
        }
        finally
        {
            _lifecycleSemaphore.Release();
        }

        _logger.LogInformation("Camera capture stopped");
    }

    /// <summary>
    /// The stopping step — a hook so a test can swap in its own task, driving the
    /// teardown-abandonment branch.
    /// </summary>
    private Task StopFrameReaderAsync()
    {
        var stop = StopReaderOverrideForTest;
        if (stop != null) return stop();
        var reader = _frameReader;
        // With no reader created yet, for example after an early start failure, the stop completes
        // at once.
        return reader is null ? Task.CompletedTask : reader.StopAsync().AsTask();
    }

    /// <summary>
    /// Observes a fault of an abandoned task so it does not go unobserved.
    /// </summary>
    private static void ObserveInBackground(Task task)
    {
        // Reading Exception marks the fault as observed. OnlyOnFaulted skips the continuation for
        // a stop that completes or is cancelled.
        task.ContinueWith(
            t => _ = t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private void MarkFailed(string reason, Exception? cause = null, uint? hresult = null)
    {
        // A null hresult compares unequal, so failures without a code never count as device loss.
        bool deviceLost = hresult == DeviceLostHResult;
        // Device-lost implies the feed died — even when the thread that wins the
        // one-shot race below is a different failure path, so teardown still skips
        // the dead reader.
        if (deviceLost) Volatile.Write(ref _deviceLost, 1);

        // One-shot: whichever failure signal lands first wins, so a device-lost event and
        // a record-exceeded limit firing together cannot race the UI into a double
        // cleanup / double disconnect.
        if (Interlocked.Exchange(ref _failed, 1) != 0) return;

        if (deviceLost)
        {
            _logger.LogWarning(cause, "Camera device removed during capture: {Reason}", reason);
        }
        else if (hresult != null)
        {
            _logger.LogError(cause, "Camera capture failed: {Reason} (0x{Code:X8}, format {Subtype}, frames {Frames})", reason, hresult.Value, _sourceSubtype, Volatile.Read(ref _frameCount));
        }
        else
        {
            _logger.LogError(cause, "Camera capture failed: {Reason}", reason);
        }
        // Only failures carrying a code are judged against the format. A consumer exception or
        // record limit never blocklists it.
        if (hresult is { } code) JudgeFormatAfterFailure(code, reason);

        var toRaise = cause == null
            ? new InvalidOperationException(reason)
            : new InvalidOperationException(reason, cause);
        if (hresult is { } h && h != 0)
        {
            // A zero code leaves the exception's default HResult in place, so consumers never see
            // a success code on a failure.
            toRaise.HResult = (int)h;
        }
        CaptureFailed?.Invoke(this, toRaise);

        // Queued rather than awaited, because this can run inside the frame callback while it
        // holds the lifecycle semaphore. The stop's teardown then waits until the callback
        // releases it.
        _ = Task.Run(StopCaptureAsync);
    }

    /// <summary>
    /// Records a failure against the camera's format in the blocklist — once per
    /// session, and only for sessions whose MediaCapture this source owns.
    /// </summary>
    private FormatFailureOutcome JudgeFormatAfterFailure(uint hresult, string message)
    {
        // Sessions on a borrowed capture are never judged, since this source did not choose their
        // format.
        if (!_ownsMediaCapture) return FormatFailureOutcome.None;
        var cameraId = _cameraId;
        if (cameraId == null) return FormatFailureOutcome.None;
        // Whichever failure path arrives first records the verdict. Later paths return None for
        // the rest of the session.
        if (Interlocked.Exchange(ref _formatJudged, 1) != 0) return FormatFailureOutcome.None;
        return CameraFormatBlocklist.JudgeAndApply(_logger, cameraId, _cameraName, _appliedSubtype, Volatile.Read(ref _frameCount), hresult, message, "recording capture");
    }

    /// <summary>
    /// Reports a frame reader that did not start. The format is judged only when
    /// the start status blames it; otherwise the session's verdict is closed.
    /// </summary>
    internal void OnReaderDidNotStart(MediaFrameReaderStartStatus status)
    {
        uint code = CameraFailureCodes.ForReaderStartStatus(status);
        _logger.LogWarning("Camera frame reader did not start: {Status} (0x{Code:X8}, format {Subtype})", status, code, _sourceSubtype);
        if (CameraFailureCodes.ReaderStartFailureBlamesFormat(status))
        {
            JudgeFormatAfterFailure(code, $"Camera frame reader did not start: {status}");
        }
        else
        {
            // Closing the verdict here stops a later failure from blaming the format for a start
            // status that did not.
            Volatile.Write(ref _formatJudged, 1);
        }
    }

    /// <summary>
    /// Judges the format when no frame arrived within the given wait. A verdict that a
    /// late first frame contradicts is reverted.
    /// </summary>
    internal void JudgeFormatAfterNoFirstFrame(TimeSpan waited)
    {
        // A session that already delivered a frame is not judged for "no first frame".
        if (Volatile.Read(ref _frameCount) != 0) return;
        int withoutImage = Volatile.Read(ref _nullSoftwareBitmapCount);
        var outcome = JudgeFormatAfterFailure(NoFirstFrameHResult, withoutImage > 0
            ? $"no displayable frame within {waited.TotalSeconds:0.#}s ({withoutImage} without an image)"
            : $"no frame within {waited.TotalSeconds:0.#}s");
        // A first frame can land between the check above and the judgement. When it does, the
        // verdict just recorded is reverted.
        if (Volatile.Read(ref _frameCount) != 0)
        {
            CameraFormatBlocklist.RevertSilentVerdict(_logger, _cameraId, _cameraName, outcome, "recording capture");
        }
    }

    private string? ReadDeviceSubtype(MediaFrameSource source)
    {
        try
        {
            return source.CurrentFormat?.Subtype;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ObjectDisposedException or InvalidCastException)
        {
            _logger.LogDebug(ex, "Could not read the camera frame source's subtype");
            return null;
        }
    }

    /// <summary>
    /// Releases the reader, handlers and (when owned) the MediaCapture on the owner
    /// thread. When the device was abandoned, the handles are only dropped.
    /// Callers hold the lifecycle semaphore.
    /// </summary>
    private void TeardownLocked(bool deviceAbandoned = false)
    {
        // Neither the reader nor the capture is stopped, unsubscribed or disposed here. The
        // references are only cleared.
        if (deviceAbandoned)
        {
            _frameReader = null;
            _frameSource = null;
            _failedHandler = null;
            _recordLimitHandler = null;
            _mediaCapture = null;
            return;
        }

        // Handlers are removed on the thread that added them.
        RecordKit.Sources.Internal.DispatcherExtensions.RunOnOwnerThreadAndWait(_ownerDispatcher, _logger, "Camera WinRT teardown", () =>
        {
            if (_frameReader != null)
            {
                // Unsubscribing before Dispose keeps a frame from reaching the handler during
                // disposal. Each step is best-effort so one failure does not skip the rest.
                try { _frameReader.FrameArrived -= OnFrameArrived; } catch { /* best-effort */ }
                try { _frameReader.Dispose(); } catch { /* best-effort */ }
                _frameReader = null;
            }

            if (_mediaCapture != null)
            {
                if (_failedHandler != null)
                {
                    try { _mediaCapture.Failed -= _failedHandler; } catch { /* best-effort */ }
                }
                if (_recordLimitHandler != null)
                {
                    try { _mediaCapture.RecordLimitationExceeded -= _recordLimitHandler; } catch { /* best-effort */ }
                }
            }
            _failedHandler = null;
            _recordLimitHandler = null;
            _frameSource = null;

            // A borrowed capture is left for its owner, but the reference is cleared either way so
            // this source never reuses it.
            if (_ownsMediaCapture)
            {
                try { _mediaCapture?.Dispose(); } catch { /* best-effort */ }
            }
            _mediaCapture = null;
        });
    }

    /// <summary>
    /// Picks the best record format for the target resolution and applies it; falls
    /// back to the target resolution when no format is picked.
    /// </summary>
    private async Task SetVideoPropertiesAsync((int Width, int Height) targetResolution, RKCamera camera)
    {
        // With no capture there is nothing to configure, and Resolution keeps its previous value.
        if (_mediaCapture == null) return;

        var controller = _mediaCapture.VideoDeviceController;
        // OfType drops any stream properties that are not video.
        var formats = controller.GetAvailableMediaStreamProperties(MediaStreamType.VideoRecord)
            .OfType<VideoEncodingProperties>()
            .ToList();
        _logger.LogInformation("Camera formats ({Count}): {Summary}", formats.Count, VideoFormatPicker.Summarize(formats));
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("Camera formats: {Formats}", string.Join(", ", formats
                .Select(p => $"{p.Subtype} {p.Width}x{p.Height}@{VideoFormatPicker.Fps(p):0.##}")
                .Distinct()));
        }

        var best = VideoFormatPicker.PickBestForCamera(formats, targetResolution.Width, targetResolution.Height, camera.Id, out var note);
        if (note != null)
        {
            _logger.LogInformation("Camera format: {Note}", note);
        }

        if (best != null)
        {
            await controller.SetMediaStreamPropertiesAsync(MediaStreamType.VideoRecord, best);
            Resolution = ((int)best.Width, (int)best.Height);
            _logger.LogInformation("Camera format set: {W}x{H} {Subtype} {Fps}fps ({Why})", best.Width, best.Height, best.Subtype, VideoFormatPicker.Fps(best).ToString("0.##"), VideoFormatPicker.ExplainSubtype(best, formats));
        }
        else
        {
            // The device keeps whatever format it already has, so the pipeline size may differ
            // from it. LogSelectedSource warns in that case.
            Resolution = targetResolution;
        }
    }

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Taken before acquiring so acquireMs measures only TryAcquireLatestFrame.
        long wallClockNow = Stopwatch.GetTimestamp();
        MediaFrameReference? frameRef;
        try
        {
            frameRef = sender.TryAcquireLatestFrame();
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ObjectDisposedException or InvalidCastException)
        {
            // COMException.HResult is a signed int, so the signed constant is compared here.
            if (ex.HResult == DeviceLostHResultSigned)
            {
                _logger.LogWarning(ex, "Camera device removed while acquiring frame");
            }
            else
            {
                _logger.LogError(ex, "WinRT failure acquiring camera frame");
            }
            // An acquisition error drops only this frame; the capture is not marked failed.
            return;
        }
        long acquireEnd = Stopwatch.GetTimestamp();

        if (frameRef == null) return;

        // The frame reference is disposed on every path, including the early returns below.
        using (frameRef)
        {
            // This cheap check skips the semaphore for frames arriving after a stop or failure.
            if (Volatile.Read(ref _isCapturing) == 0 || Volatile.Read(ref _failed) != 0) return;

            // A blocking wait on the WinRT callback thread keeps frame processing serial with
            // start-failure cleanup and stop teardown.
            _lifecycleSemaphore.Wait();
            try
            {
                // A second check is needed because a stop may have cleared the flag and torn down
                // while this thread waited.
                if (Volatile.Read(ref _isCapturing) == 0 || Volatile.Read(ref _failed) != 0) return;
                ProcessFrameLocked(frameRef, wallClockNow, acquireEnd);
            }
            finally
            {
                _lifecycleSemaphore.Release();
            }
        }
    }

    private void ProcessFrameLocked(MediaFrameReference frameRef, long wallClockNow, long acquireEnd)
    {
        try
        {
            var bitmap = frameRef.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap == null)
            {
                // Interlocked because JudgeFormatAfterNoFirstFrame reads the count from another
                // thread. Such frames never advance _frameCount.
                int nullCount = Interlocked.Increment(ref _nullSoftwareBitmapCount);
                // Logs the 1st imageless frame and then every 100th, e.g. the 1st, 100th and
                // 200th.
                if (nullCount == 1 || nullCount % PeriodicFrameLogModulus == 0)
                {
                    _logger.LogWarning("Camera frame without an image (displayable frames {Count}, without an image {NullCount}): {Frame}", _frameCount, nullCount, CameraFrameDiagnostics.DescribeUndisplayable(frameRef));
                }
                return;
            }

            int count = ++_frameCount;
            // Only the first displayable frame of a session reports delivery to the blocklist.
            if (count == 1) CameraFormatBlocklist.RecordFramesDelivered(_cameraId);

            int width = bitmap.PixelWidth;
            int height = bitmap.PixelHeight;
            if (width != _lastFrameWidth || height != _lastFrameHeight)
            {
                int changes = ++_frameSizeChangeCount;
                // Logs the first 5 size changes, then every 100th.
                if (changes <= FrameSizeChangeLogCount || changes % PeriodicFrameLogModulus == 0)
                {
                    _logger.LogInformation("Camera frame {Count} size: {W}x{H} {PixelFormat} (change {Changes})", count, width, height, bitmap.BitmapPixelFormat, changes);
                }
                _lastFrameWidth = width;
                _lastFrameHeight = height;
            }

            // A frame without a system-relative time counts as time zero for gaps and for the
            // consumer.
            long timestampTicks = (frameRef.SystemRelativeTime ?? TimeSpan.Zero).Ticks;
            double wallGapMs = 0;
            if (_prevWallClockTicks > 0)
            {
                // Stopwatch ticks to milliseconds: 5,000,000 ticks at a frequency of 10,000,000
                // gives 500 ms.
                wallGapMs = (wallClockNow - _prevWallClockTicks) * 1000d / Stopwatch.Frequency;
            }

            // Only gaps over 500 ms after the first 10 frames count as stalls. A 600 ms gap before
            // frame 4, for example, falls through to the ordinary log.
            if (wallGapMs > StallWallClockGapMs && count > StallDetectionWarmupFrames)
            {
                double tsGapMs = count > 1 ? (timestampTicks - _prevTimestampTicks) / (double)TimeSpan.TicksPerMillisecond : 0;
                double acquireMs = (acquireEnd - wallClockNow) * 1000d / Stopwatch.Frequency;
                ThreadPool.GetAvailableThreads(out int workers, out int io);
                ThreadPool.GetMaxThreads(out int maxWorkers, out int maxIo);
                _logger.LogWarning("CAMERA STALL DETECTED! frame {Count}: wallGap={WallGapMs:F1}ms, tsGap={TsGapMs:F1}ms, acquireMs={AcquireMs:F1}, threadPool: workers={Workers}/{MaxWorkers}, IO={IO}/{MaxIO}, thread={ThreadId}", count, wallGapMs, tsGapMs, acquireMs, workers, maxWorkers, io, maxIo, Environment.CurrentManagedThreadId);
            }
            else if (count <= InitialFrameLogCount || count % PeriodicFrameLogModulus == 0)
            {
                double tsGapMs = count > 1 ? (timestampTicks - _prevTimestampTicks) / (double)TimeSpan.TicksPerMillisecond : 0;
                double acquireMs = (acquireEnd - wallClockNow) * 1000d / Stopwatch.Frequency;
                _logger.LogInformation("Camera frame {Count}: ts={TimestampMs:F1}ms, wallGap={WallGapMs:F1}ms, tsGap={TsGapMs:F1}ms, acquireMs={AcquireMs:F1}", count, timestampTicks / (double)TimeSpan.TicksPerMillisecond, wallGapMs, tsGapMs, acquireMs);
            }

            // Updated before the subscriber check so gaps stay correct even while no one listens.
            _prevWallClockTicks = wallClockNow;
            _prevTimestampTicks = timestampTicks;

            var handler = FrameCaptured;
            // With no subscriber the frame is counted and then dropped.
            if (handler == null) return;

            try
            {
                handler(this, new CameraFrameData
                {
                    SoftwareBitmap = bitmap,
                    SystemRelativeTime = frameRef.SystemRelativeTime ?? TimeSpan.Zero,
                    Duration = frameRef.Duration,
                    Width = width,
                    Height = height
                });
            }
            catch (Exception ex)
            {
                // A throwing consumer fails the whole session. Since no code is passed, the format
                // is not judged.
                MarkFailed("FrameCaptured consumer threw", ex);
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ObjectDisposedException or InvalidCastException)
        {
            // A WinRT error while reading a frame drops only that frame; the capture keeps
            // running.
            if (ex.HResult == DeviceLostHResultSigned)
            {
                _logger.LogWarning(ex, "Camera device removed while reading frame");
            }
            else
            {
                _logger.LogError(ex, "WinRT failure reading camera frame");
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal stops capture and nothing more, and it shares the stop task with any stop
        // already running.
        await StopCaptureAsync();
    }

    private void OnCaptureFailed(MediaCapture sender, MediaCaptureFailedEventArgs e)
        => MarkFailed(e.Message, null, e.Code);

    /// <summary>
    /// Carries no code, so the raised exception keeps its default HResult and the format is not
    /// judged.
    /// </summary>
    private void OnRecordLimitationExceeded(MediaCapture sender)
        => MarkFailed("Record limitation exceeded");
}
