/*
 * Coordinates one recording bundle of optional screen, camera, microphone, system-audio and
 * input-event sessions that share a single recording timeline. Callers go through PrepareAsync,
 * StartAsync, then StopAsync or DisposeAsync. PrepareAsync builds and starts the configured media
 * sessions in parallel and waits for first frames. StartAsync opens the timeline and starts the
 * disk-space monitor. Every state change goes through _stateLock and the InternalState machine.
 * Session callbacks for stalls, write failures and source loss funnel into AbortAsync, which
 * finalizes only once and raises Aborted. Stop and abort both use FinalizeSessionsAsync, which
 * freezes the timeline, stops sessions with the screen last, writes HLS master playlists and
 * reports the bundle duration.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text;
using Microsoft.Extensions.Logging;
using RecordKit.Internal;
using RecordKit.Recorders;
using RecordKit.Recorders.Camera;
using static RecordKit.Recorders.CaptureSource;
using RecordKit.Recorders.Input;
using RecordKit.Recorders.Microphone;
using RecordKit.Recorders.Screen;
using RecordKit.Recorders.SystemAudio;
using RecordKit.Sources;
using CaptureDisplay = RecordKit.Recorders.CaptureSource.Display;

namespace RecordKit;

public sealed class RKBasicRecorder : IAsyncDisposable
{
    /// <summary>
    /// Describes which sources to record. The constructor requires Camera or Screen, while
    /// Microphone, SystemAudio and Input are optional add-ons. Disk thresholds are in bytes.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// 104,857,600 bytes, checked by the DiskSpaceMonitor that StartAsync creates once
        /// recording runs.
        /// </summary>
        public const long DefaultMinimumFreeDiskSpace = 100 * 1024 * 1024; // 100 MB during recording
        /// <summary>
        /// 157,286,400 bytes, checked once in PrepareAsync against the primary output directory
        /// before any session is created. Because it exceeds the running threshold, a recording
        /// that just passes it starts with about 50 MB above the abort level.
        /// </summary>
        public const long DefaultMinimumFreeDiskSpaceToPrepareRecording = 150 * 1024 * 1024; // 150 MB to start

        public CameraConfig? Camera { get; init; }
        public ScreenConfig? Screen { get; init; }
        public MicrophoneConfig? Microphone { get; init; }
        public SystemAudioConfig? SystemAudio { get; init; }
        public InputConfig? Input { get; init; }

        /// <summary>
        /// Minimum free space on the output volume below which an active recording aborts
        /// cleanly. <c>null</c> disables the disk-space monitor. Defaults to 100 MB.
        /// </summary>
        public long? MinimumFreeDiskSpace { get; init; } = DefaultMinimumFreeDiskSpace;

        /// <summary>
        /// Minimum free space required before recording may start (<see cref="PrepareAsync"/>).
        /// <c>null</c> disables the pre-start check. Defaults to 150 MB.
        /// </summary>
        public long? MinimumFreeDiskSpaceToPrepareRecording { get; init; } = DefaultMinimumFreeDiskSpaceToPrepareRecording;
    }

    /// <summary>
    /// CameraId must match a camera known to RKSources, or PrepareAsync throws. OutputDirectory is
    /// created in PrepareAsync.
    /// </summary>
    public class CameraConfig
    {
        public required string CameraId { get; init; }
        public QualityLevel Quality { get; init; } = QualityLevel.Medium;
        public VideoEncoderChoice VideoEncoder { get; init; } = VideoEncoderChoice.Software;
        /// <summary>
        /// When the master playlist is written, the video media playlist is referenced as this
        /// prefix plus "video.m3u8", e.g. camera-video.m3u8.
        /// </summary>
        public string FilePrefix { get; init; } = "camera-";
        public CameraClockMode? ClockOverride { get; init; }

        public int? TargetFps { get; init; }

        public required string OutputDirectory { get; init; }
        /// <summary>
        /// Called for files the camera session reports and also for the output.m3u8 master playlist
        /// written at stop.
        /// </summary>
        public Action<string>? OnFileWritten { get; init; }
        public global::Windows.Media.Capture.MediaCapture? SharedMediaCapture { get; init; }
    }

    /// <summary>
    /// Source must be a display or a window capture source; any other CaptureSource makes
    /// PrepareAsync throw. MouseEvents and KeyboardEvents only take effect when Config.Input is
    /// also set.
    /// </summary>
    public class ScreenConfig
    {
        public required CaptureSource Source { get; init; }
        public CaptureRegion? Crop { get; init; }
        public bool CaptureSystemAudio { get; init; }
        public bool ShowCursor { get; init; } = true;
        public bool MouseEvents { get; init; }
        public KeystrokeMode KeyboardEvents { get; init; } = KeystrokeMode.Off;
        public VideoEncoderChoice VideoEncoder { get; init; } = VideoEncoderChoice.Software;
        public QualityLevel Quality { get; init; } = QualityLevel.Medium;
        /// <summary>
        /// The trailing dash is trimmed when naming the prefix-output.m3u8 and prefix-video.m3u8
        /// files of the system-audio master playlist.
        /// </summary>
        public string FilePrefix { get; init; } = "screen-";

        public int? TargetFps { get; init; }

        public required string OutputDirectory { get; init; }
        public Action<string>? OnFileWritten { get; init; }
    }

    /// <summary>
    /// MicrophoneId must be known to RKSources. The microphone is recorded left channel only, and
    /// its playlist becomes the audio rendition of the camera master playlist.
    /// </summary>
    public class MicrophoneConfig
    {
        public required string MicrophoneId { get; init; }
        /// <summary>
        /// With the default, the camera master playlist references audio.m3u8.
        /// </summary>
        public string FilePrefix { get; init; } = "audio";

        public required string OutputDirectory { get; init; }
        public Action<string>? OnFileWritten { get; init; }
        public bool FillCaptureGaps { get; init; } = true;
        public TimeSpan AudioDelay { get; init; } = TimeSpan.Zero;
    }

    /// <summary>
    /// Its playlist becomes the audio rendition of the screen master playlist, but only when at
    /// least one segment was written.
    /// </summary>
    public class SystemAudioConfig
    {
        public string FilePrefix { get; init; } = "system-audio";

        public required string OutputDirectory { get; init; }
        public Action<string>? OnFileWritten { get; init; }
        public bool FillCaptureGaps { get; init; } = true;
    }

    /// <summary>
    /// Used only when the screen config asks for mouse or keyboard events and a screen session
    /// exists.
    /// </summary>
    public class InputConfig
    {
        public required string OutputDirectory { get; init; }
        public Action<string>? OnFileWritten { get; init; }
        public bool KeepInputJson { get; init; }
    }

    /// <summary>
    /// Guards _state, the pre-start end fields, the disk monitor handoff, the abort outcome and
    /// _stopWriteErrors. Session event handlers take it as well as the public methods.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Shared by the sessions through StableRecordingTimeline wrappers. It is opened in StartAsync,
    /// paused and resumed by the public methods, and stopped in FinalizeSessionsAsync.
    /// </summary>
    private readonly RecordKit.Internal.VolatileRecordingTimeline _timeline = new();
    private InternalState _state = InternalState.Initial;
    /// <summary>
    /// First message from a screen source that ended or failed before recording began.
    /// ThrowIfScreenAlreadyEnded turns it into the start failure.
    /// </summary>
    private string? _screenEndedBeforeStart;
    private RecordKit.Internal.RecordingEndReason? _screenEndReasonBeforeStart;
    private RecordKit.Internal.DiskSpaceMonitor? _diskMonitor;
    /// <summary>
    /// Task of the single in-flight abort. Later calls to AbortAsync and StopAsync wait on this
    /// same task.
    /// </summary>
    private Task? _abortTask;
    private Result? _abortResult;
    /// <summary>
    /// Replaced as a whole when an abort finishes, so StopAsync after an abort reports only that
    /// abort's errors.
    /// </summary>
    private List<Exception> _abortErrors = [];
    /// <summary>
    /// Segment write failures reported while Stopping; StopAsync merges them into its own error
    /// list.
    /// </summary>
    private readonly List<Exception> _stopWriteErrors = [];
    /// <summary>
    /// Ticks of the newest screen frame SRT, updated only when a camera is configured. Zero means
    /// no frame has been seen.
    /// </summary>
    private long _latestScreenSrtTicks;
    /// <summary>
    /// Ticks of the first screen frame SRT, set once by compare-exchange from zero.
    /// </summary>
    private long _firstScreenSrtTicks;
    /// <summary>
    /// Stream dimensions captured at the end of PrepareAsync.
    /// </summary>
    private Info? _preparedInfo;

    /// <summary>
    /// Treat <c>null</c> and non-positive thresholds as disabled.
    /// </summary>
    private static long? Normalize(long? bytes) => bytes is > 0 ? bytes : null;

    /// <summary>
    /// The constructor check is what lets the camera fallback be dereferenced. The screen directory
    /// wins when both video sources exist. This is the directory probed for free space before and
    /// during recording.
    /// </summary>
    private string? PrimaryOutputDirectory =>
        _config.Screen?.OutputDirectory ?? _config.Camera!.OutputDirectory; // one of them is always non-null

    /// <summary>
    /// Zero until the first screen frame arrives. StartAsync passes it to the input session.
    /// </summary>
    internal TimeSpan FirstScreenFrameSrt => new(Interlocked.Read(ref _firstScreenSrtTicks));
    /// <summary>
    /// Several internal states collapse onto one public RecorderState, see State.
    /// </summary>
    private enum InternalState { Initial, Preparing, Prepared, StartFailed, Recording, Stopping, Stopped, StopFailed, AbortingRecording, Aborted }

    public record StreamInfo(int Width, int Height);

    public record Info(StreamInfo? Camera, StreamInfo? Screen);

    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly Config _config;
    private readonly RecordKit.Sources.RKSources _rkSources;

    public TimeSpan RecordFrom { get; private set; }
    internal InputCaptureSession? InputSession { get; private set; }
    internal CameraDirectMftSession? CameraSession { get; private set; }
    internal ScreenRecordingSession? ScreenSession { get; private set; }
    internal MicrophoneSession? MicSession { get; private set; }
    internal SystemAudioSession? SystemAudioSession { get; private set; }

    /// <summary>
    /// Only stores dependencies and validates the config. No session or file is touched until
    /// PrepareAsync. PrimaryOutputDirectory relies on the check that Camera or Screen is set.
    /// </summary>
    public RKBasicRecorder(ILoggerFactory loggerFactory, RecordKit.Sources.RKSources rkSources, Config config)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<RKBasicRecorder>();
        _config = config;
        _rkSources = rkSources;

        if (config.Camera == null && config.Screen == null)
            throw new ArgumentException("At least one of Camera or Screen must be configured.");
    }

    /// <summary>
    /// Whether the active video capture is hardware-encoded rather than software.
    /// <c>null</c> before <see cref="PrepareAsync"/> has created a video session. Screen takes
    /// precedence over camera.
    /// </summary>
    public bool? IsHardwareEncoder => ScreenSession?.IsHardwareEncoder ?? CameraSession?.IsHardwareEncoder;
    public RecorderState State
    {
        // StartFailed, Stopped and StopFailed all report Idle, yet PrepareAsync accepts only
        // Initial, so Idle alone does not mean a new PrepareAsync will succeed. AbortingRecording
        // already reports Aborted while finalization is still running.
        get { lock (_stateLock) { return _state switch
        {
            InternalState.Initial or InternalState.StartFailed or InternalState.Stopped or InternalState.StopFailed => RecorderState.Idle,
            InternalState.Preparing or InternalState.Prepared => RecorderState.Starting,
            InternalState.Recording => RecorderState.Recording,
            InternalState.Stopping => RecorderState.Stopping,
            InternalState.AbortingRecording or InternalState.Aborted => RecorderState.Aborted,
            _ => RecorderState.Idle
        }; } }
    }

    /// <summary>
    /// Session events are re-raised here with the recorder as sender. Aborted fires once, after
    /// finalization, from AbortCoreAsync.
    /// </summary>
    public event EventHandler<RecordingAbortedEventArgs>? Aborted;
    /// <summary>
    /// Raised for hardware-encoder demotions at any time, and for other stalls only outside
    /// Recording. Stalls while recording become an abort instead.
    /// </summary>
    public event EventHandler<StallEventArgs>? Stalled;
    public event EventHandler<StallEventArgs>? CameraDegraded;
    public event EventHandler<StallEventArgs>? CameraStoppedDelivering;
    public event EventHandler? CameraResumedDelivering;
    public event EventHandler? CameraRecovered;
    public event EventHandler<double>? AudioLevelChanged;
    public event EventHandler? MicDegraded;
    public event EventHandler? MicRecovered;
    public event EventHandler<string>? PerformanceWarning;

    /// <summary>
    /// Prepares and starts recording in one call.
    /// </summary>
    public async Task<Info> PrepareAndStartAsync()
    {
        // If StartAsync fails it tears the sessions down and leaves StartFailed, and the prepared
        // Info is lost with the exception.
        var info = await PrepareAsync();
        await StartAsync();
        return info;
    }

    /// <summary>
    /// Throws if the screen source ended while the recorder was preparing.
    /// A source that died in the prepare→start window must be caught here — otherwise
    /// no Aborted event is raised (AbortAsync no-ops outside Recording) and Start
    /// silently produces an empty recording.
    /// </summary>
    private void ThrowIfScreenAlreadyEnded()
    {
        // Read under the lock because the screen session callbacks write these fields.
        string? reason;
        RecordKit.Internal.RecordingEndReason? endReason;
        lock (_stateLock) { reason = _screenEndedBeforeStart; endReason = _screenEndReasonBeforeStart; }

        if (reason is null) return;
        // Display sources get a generic error. Window sources get WindowNotCapturableException,
        // with the closed message only for SourceDisconnected. A failure recorded through
        // RecordingFailed leaves the reason null, so it yields the second message.
        if (_config.Screen?.Source is not Window) throw new InvalidOperationException("Cannot record: the screen source ended — " + reason);
        throw new Recorders.Screen.WindowNotCapturableException(endReason == RecordKit.Internal.RecordingEndReason.SourceDisconnected
            ? "The window was closed."
            : "The window could not be recorded.");
    }

    /// <summary>
    /// An id missing from RKSources throws. Inside PrepareAsync that lands in the catch and ends in
    /// StartFailed.
    /// </summary>
    private RecordKit.Sources.RKDisplay ResolveDisplay(ulong displayId) =>
        _rkSources.Displays.GetUnavailable(displayId) ?? throw new InvalidOperationException($"DisplayId {displayId} not known to RKSources");



    /// <summary>
    /// Moves Initial to Preparing, checks directories and disk space, then builds and starts the
    /// configured sessions and waits for their first frames, leaving Prepared on success. Directory
    /// and disk-space failures restore Initial so the call can be retried. Later failures tear the
    /// sessions down and leave StartFailed.
    /// </summary>
    public async Task<Info> PrepareAsync()
    {
        lock (_stateLock)
        {
            // Claiming Preparing under the lock makes a concurrent second PrepareAsync fail
            // instead of building duplicate sessions.
            if (_state != InternalState.Initial)
                throw new InvalidOperationException($"Cannot prepare: recorder is in {_state} state.");
            _state = InternalState.Preparing;
        }

        // Ensure output dirs exist before starting.
        try
        {
            if (_config.Camera != null)
                Directory.CreateDirectory(_config.Camera.OutputDirectory);
            if (_config.Screen != null)
                Directory.CreateDirectory(_config.Screen.OutputDirectory);
            if (_config.Microphone != null)
                Directory.CreateDirectory(_config.Microphone.OutputDirectory);
        }
        catch
        {
            // No session exists yet, so reverting to Initial lets the caller retry after fixing
            // the path.
            lock (_stateLock)
                _state = InternalState.Initial;
            throw;
        }

        // Example: with a 150 MB threshold and 120 MB free this throws
        // InsufficientDiskSpaceException. If free space cannot be read, the check is skipped and
        // preparation continues.
        if (Normalize(_config.MinimumFreeDiskSpaceToPrepareRecording) is { } minimumFreeDiskSpaceToPrepareRecording)
        {
            if (DiskSpace.TryReadAvailableBytes(PrimaryOutputDirectory, _logger) is { } availableBytes &&
                availableBytes < minimumFreeDiskSpaceToPrepareRecording)
            {
                lock (_stateLock)
                    _state = InternalState.Initial;
                throw new InsufficientDiskSpaceException(availableBytes, minimumFreeDiskSpaceToPrepareRecording);
            }
        }

        try
        {
            // One wrapper is shared by the four media sessions so they all read the same timeline.
            var recordingTimeline = new RecordKit.Internal.StableRecordingTimeline(_timeline);
            var prepareTasks = new List<Task>();

            if (_config.Screen != null)
            {
                var scr = _config.Screen;
                ScreenSession = new ScreenRecordingSession(_loggerFactory, recordingTimeline)
                {
                    TargetFps = scr.TargetFps,
                    FilePrefix = scr.FilePrefix,
                    VideoEncoder = scr.VideoEncoder,
                };
                ScreenSession.Stalled += OnSessionStalled;
                ScreenSession.WriteFailed += OnSessionWriteFailed;
                if (scr.OnFileWritten != null) ScreenSession.FileWritten += (_, path) => scr.OnFileWritten!(path);
                // Interlocked keeps these per-frame updates outside the state lock.
                // ComputeRecordFromSrt and FirstScreenFrameSrt read the same fields with
                // Interlocked.Read.
                ScreenSession.FrameTimestampObserved += (_, srt) =>
                {
                    // Remember the first screen SRT once; later frames only update the
                    // latest SRT, which anchors the camera recording window.
                    var wasFirst = Interlocked.CompareExchange(ref _firstScreenSrtTicks, srt.Ticks, 0) == 0;
                    if (wasFirst)
                        _logger.LogInformation("RKBasicRecorder: first screen frame SRT={Srt} ticks={Ticks}", srt, srt.Ticks);
                    // The latest SRT only anchors a camera, so without one it stays zero and
                    // ComputeRecordFromSrt falls back to the current time.
                    if (_config.Camera != null)
                        Interlocked.Exchange(ref _latestScreenSrtTicks, srt.Ticks);
                };
                ScreenSession.RecordingEnded += (_, e) =>
                {
                    // Maps the session's end reason onto a public AbortReason; any other reason
                    // becomes Failed.
                    var reason = e.Reason switch
                    {
                        RecordKit.Internal.RecordingEndReason.SourceDisconnected => AbortReason.SourceDisconnected,
                        RecordKit.Internal.RecordingEndReason.SourceSizeChanged => AbortReason.SourceSizeChanged,
                        RecordKit.Internal.RecordingEndReason.ProcessingFailed => AbortReason.ProcessingFailed,
                        _ => AbortReason.Failed
                    };
                    var message = e.Detail ?? e.Reason.ToString();
                    lock (_stateLock)
                    {
                        if (_state is InternalState.Preparing or InternalState.Prepared)
                        {
                            // Only the first end is kept, so a later, different reason cannot
                            // overwrite the one that will be reported.
                            if (_screenEndedBeforeStart is null)
                            {
                                _screenEndedBeforeStart = message;
                                _screenEndReasonBeforeStart = e.Reason;
                            }
                            _logger.LogWarning("Screen source ended while {State} — the start will fail: {Detail}", _state, message);
                            return; // nothing captured yet; Start must fail, not record an abort of stubs
                        }
                    }
                    // In Recording this aborts the running recording. In Initial or StartFailed,
                    // or once a stop or abort is under way, AbortAsync leaves the state unchanged.
                    _ = AbortAsync(reason, null, message);
                };

                // Window is checked before display, and each picks its own session start method.
                // The unsupported-source throw lands in the catch below and ends in StartFailed.
                var display = scr.Source as CaptureDisplay;
                var window = scr.Source as Window;
                Task task = window is not null
                    ? ScreenSession.StartWindowAsync(scr.OutputDirectory, window.Info, scr.ShowCursor, scr.Quality, scr.Crop)
                    : display is not null
                        ? ScreenSession.StartAsync(scr.OutputDirectory, ResolveDisplay(display.DisplayId), scr.Crop, scr.ShowCursor, scr.Quality)
                        : throw new InvalidOperationException($"Unsupported screen capture source: {scr.Source?.GetType().Name ?? "null"}");
                prepareTasks.Add(task);
            }

            if (_config.Camera != null)
            {
                var cam = _config.Camera;
                // An unknown id throws after the screen session may already be starting; the catch
                // then tears that session down.
                var camInfo = _rkSources.Cameras.GetUnavailable(cam.CameraId)
                    ?? throw new InvalidOperationException($"CameraId '{cam.CameraId}' not known to RKSources");
                CameraSession = new CameraDirectMftSession(_loggerFactory, recordingTimeline)
                {
                    FilePrefix = cam.FilePrefix,
                    TargetFps = cam.TargetFps,
                    VideoEncoder = cam.VideoEncoder,
                    ClockOverride = cam.ClockOverride,
                };
                CameraSession.Stalled += OnSessionStalled;
                CameraSession.Degraded += OnCameraDegraded;
                CameraSession.StoppedDelivering += OnCameraStoppedDelivering;
                CameraSession.ResumedDelivering += OnCameraResumedDelivering;
                CameraSession.Recovered += OnCameraRecovered;
                CameraSession.WriteFailed += OnSessionWriteFailed;
                if (cam.OnFileWritten != null) CameraSession.FileWritten += (_, path) => cam.OnFileWritten!(path);
                prepareTasks.Add(CameraSession.StartAsync(cam.OutputDirectory, camInfo, cam.Quality, cam.SharedMediaCapture));
            }

            if (_config.Microphone != null)
            {
                var mic = _config.Microphone;
                var micInfo = _rkSources.Microphones.GetUnavailable(mic.MicrophoneId)
                    ?? throw new InvalidOperationException($"MicrophoneId '{mic.MicrophoneId}' not known to RKSources");
                MicSession = new MicrophoneSession(_loggerFactory, recordingTimeline)
                {
                    FilePrefix = mic.FilePrefix,
                    MovePlaylistViaFileWritten = _config.Camera != null,
                    LeftChannelOnly = true,
                    FillCaptureGaps = mic.FillCaptureGaps,
                    AudioDelay = mic.AudioDelay,
                };
                if (mic.OnFileWritten != null) MicSession.FileWritten += (_, path) => mic.OnFileWritten!(path);
                MicSession.CaptureFailed += OnAudioSessionFailed;
                MicSession.WriteFailed += OnSessionWriteFailed;
                MicSession.AudioLevelChanged += OnMicAudioLevelChanged;
                MicSession.Degraded += OnMicDegraded;
                MicSession.Recovered += OnMicRecovered;
                prepareTasks.Add(MicSession.StartAsync(mic.OutputDirectory, micInfo));
            }

            if (_config.SystemAudio != null)
            {
                var sysAudio = _config.SystemAudio;
                // Unlike the microphone, system audio always sets MovePlaylistViaFileWritten.
                SystemAudioSession = new SystemAudioSession(_loggerFactory, recordingTimeline)
                {
                    FilePrefix = sysAudio.FilePrefix,
                    MovePlaylistViaFileWritten = true,
                    FillCaptureGaps = sysAudio.FillCaptureGaps,
                };
                if (sysAudio.OnFileWritten != null) SystemAudioSession.FileWritten += (_, path) => sysAudio.OnFileWritten!(path);
                SystemAudioSession.CaptureFailed += OnAudioSessionFailed;
                SystemAudioSession.WriteFailed += OnSessionWriteFailed;
                prepareTasks.Add(SystemAudioSession.StartAsync(sysAudio.OutputDirectory));
            }

            // Wait for all sessions to create their writers / start their graphs in parallel.
            var sw = Stopwatch.StartNew();
            // await Task.WhenAll returns only after every start has finished. If any of them
            // failed it rethrows, and the catch disposes every session created so far.
            await Task.WhenAll(prepareTasks);
            _logger.LogInformation("RKBasicRecorder: sessions started in {Ms:F0}ms", sw.ElapsedMilliseconds);

            // Wait for first frame/sample from every stream before returning,
            // so the stream info is populated when we return.
            var firstFrameTasks = new List<Task>();
            // Each wait is capped at 15 seconds. System audio and input are not waited on.
            if (CameraSession != null) firstFrameTasks.Add(CameraSession.WaitForFirstFrameAsync(TimeSpan.FromSeconds(15)));
            if (ScreenSession != null) firstFrameTasks.Add(ScreenSession.WaitForFirstFrameAsync(TimeSpan.FromSeconds(15)));
            if (MicSession != null) firstFrameTasks.Add(MicSession.WaitForFirstSampleAsync(TimeSpan.FromSeconds(15)));
            await Task.WhenAll(firstFrameTasks);
            _logger.LogInformation("RKBasicRecorder: first frames confirmed in {Ms:F0}ms", sw.ElapsedMilliseconds);

            ThrowIfScreenAlreadyEnded(); // a source that died during the prepare await must fail the start

            // From here on, StartAsync and the RecordingFailed handler treat the recorder as
            // ready.
            lock (_stateLock)
                _state = InternalState.Prepared;

            // Screen failures after preparation abort the recording once it is running, and fail the start before that.
            if (ScreenSession is not null)
            {
                // In Prepared the failure is recorded for StartAsync and AbortAsync ignores the
                // call. In Recording the same call aborts. Unlike RecordingEnded, this stores no
                // end reason.
                ScreenSession.RecordingFailed += (_, e) =>
                {
                    lock (_stateLock) { if (_state == InternalState.Prepared) _screenEndedBeforeStart ??= e.Message; }
                    _ = AbortAsync(AbortReason.Failed, e.Exception, e.Message);
                };
            }

            // Snapshot StreamInfo at preparation time.
            _preparedInfo = new Info(
                CameraSession is { } cs ? new StreamInfo(cs.VideoWidth, cs.VideoHeight) : null,
                ScreenSession is { } ss ? new StreamInfo(ss.VideoWidth, ss.VideoHeight) : null);

            // Input capture needs mouse or keyboard events requested, an Input config and a screen
            // session. Otherwise InputSession stays null and no input files are written.
            var anyInput = (_config.Screen?.MouseEvents ?? false) || (_config.Screen?.KeyboardEvents ?? KeystrokeMode.Off) != KeystrokeMode.Off;
            if (anyInput && _config.Input != null && ScreenSession != null)
            {
                var src = _config.Screen!.Source;
                // Created but not started. StartAsync starts it with the first screen frame SRT.
                // It gets the raw timeline rather than the stable wrapper.
                InputSession = new InputCaptureSession(_loggerFactory, new InputCaptureSession.Config
                {
                    OutputDirectory = _config.Input.OutputDirectory,
                    Display = src is CaptureDisplay cd ? ResolveDisplay(cd.DisplayId) : null,
                    Crop = _config.Screen.Crop,
                    WindowHandle = src is Window w ? w.Info.Handle : null,
                    ScreenSession = ScreenSession,
                    RecordMouse = _config.Screen!.MouseEvents,
                    Keystrokes = _config.Screen.KeyboardEvents,
                    OnFileWritten = _config.Input.OnFileWritten,
                    KeepInputJson = _config.Input.KeepInputJson,
                    RecordingTimeline = _timeline,
                });
            }

            _logger.LogInformation(
                "RKBasicRecorder: prepared (camera={HasCamera}, screen={HasScreen}, mic={HasMicrophone})",
                _config.Camera != null, _config.Screen != null, _config.Microphone != null);

            return _preparedInfo;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RKBasicRecorder: PrepareAsync failed");
            // Disposes whatever sessions exist so far before the state moves to StartFailed.
            await TearDownSessionsAsync();
            lock (_stateLock)
                _state = InternalState.StartFailed;
            throw;
        }
    }

    /// <summary>
    /// Requires Prepared. Opens the shared timeline, starts input capture and the disk monitor, and
    /// enters Recording. Any failure tears every session down and leaves StartFailed. Neither
    /// StartAsync nor PrepareAsync accepts that state, so this instance cannot record afterwards.
    /// </summary>
    public async Task StartAsync()
    {
        lock (_stateLock)
        {
            // This is only a check, not a transition. The state stays Prepared until the lock
            // below, so screen callbacks can still record a pre-start end.
            if (_state != InternalState.Prepared)
                throw new InvalidOperationException($"Cannot start: recorder is in {_state} state (expected Prepared).");
        }

        try
        {
            // Catches an end recorded before StartAsync was called, before the timeline is opened.
            ThrowIfScreenAlreadyEnded();

            // Open the recording timeline. A camera recording alongside display capture begins at the
            // latest screen frame SRT; otherwise the timeline opens now.
            var recordFromSrt = ComputeRecordFromSrt();
            RecordFrom = recordFromSrt;
            // Example: with display capture, a camera and a last screen frame at 12.5 s of
            // Stopwatch time, the timeline opens at 12.5 s rather than at the time of this call.
            _timeline.Resume(recordFromSrt);
            _logger.LogInformation("RKBasicRecorder: recordFrom={Srt} (timeline opened)", recordFromSrt);

            if (InputSession != null)
            {
                // Input failure is the only step here that does not fail the whole start. The
                // session is dropped so finalization skips it.
                try { InputSession.Start(FirstScreenFrameSrt); }
                catch (Exception inputEx)
                {
                    _logger.LogError(inputEx, "InputSession.Start failed; continuing without input recording");
                    InputSession = null;
                }
            }

            var diskDir = PrimaryOutputDirectory!;
            // Built outside the lock and only begins watching in diskMonitor.Start below. A null
            // threshold from Normalize disables it. On low space the callback aborts on a
            // thread-pool task and reports whole megabytes, e.g. 52,428,800 bytes free reads as 50
            // MB.
            var diskMonitor = new RecordKit.Internal.DiskSpaceMonitor(
                Normalize(_config.MinimumFreeDiskSpace),
                new RecordKit.Internal.StableRecordingTimeline(_timeline),
                _logger,
                available => _ = Task.Run(() => AbortAsync(AbortReason.InsufficientDiskSpace, null,
                    $"Disk almost full ({available / (1024 * 1024)} MB free).")),
                () => DiskSpace.TryReadAvailableBytes(diskDir, _logger));
            // The re-check runs in the same lock that sets Recording. A screen end handled before
            // this block is recorded and throws here. One handled after it sees Recording and
            // aborts.
            lock (_stateLock)
            {
                ThrowIfScreenAlreadyEnded();
                _state = InternalState.Recording;
                // Stored under the lock because FinalizeSessionsAsync and TearDownSessionsAsync
                // swap it out under the same lock and stop whichever monitor they take.
                _diskMonitor = diskMonitor;
                diskMonitor.Start();
            }

            _logger.LogInformation(
                "RKBasicRecorder: recording started (camera={Cam}, screen={Scr}, mic={Mic}, sysAudio={Sys}, input={Inp})",
                CameraSession != null, ScreenSession != null, MicSession != null, SystemAudioSession != null, InputSession != null);

            var scr = ScreenSession;
            // Example: a 3840×2160 screen (8,294,400 pixels) with a camera on a likely integrated
            // GPU triggers the advisory. 2560×1440 gives exactly 3,686,400 pixels and does not.
            if (CameraSession != null && scr is not null
                && (long)scr.VideoWidth * scr.VideoHeight > 3840 * 960 // more pixels than 2560×1440
                && scr.IsLikelyIntegratedGpu)
            {
                var advisory = $"Recording the screen at {scr.VideoWidth}×{scr.VideoHeight} together with the camera " +
                               "may drop camera frames on this graphics hardware. For a smoother camera, lower the screen recording resolution.";
                _logger.LogWarning("Performance advisory: {Advisory}", advisory);
                // The advisory is informational only; recording continues.
                PerformanceWarning?.Invoke(this, advisory);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RKBasicRecorder: StartAsync failed");
            await TearDownSessionsAsync();
            lock (_stateLock)
                _state = InternalState.StartFailed;
            throw;
        }
    }

    /// <summary>
    /// Pauses the shared recording timeline. Call after the entire bundle has started.
    /// </summary>
    public void Pause()
    {
        // This is the raw Stopwatch timestamp as a TimeSpan, the same clock used for recordFrom
        // and the stop moment. No state check is made, so the call reaches the timeline in any
        // state.
        var moment = Stopwatch.GetElapsedTime(0);
        _timeline.Pause(moment);
        _logger.LogInformation("RKBasicRecorder: timeline paused at {Moment}", moment);
    }

    /// <summary>
    /// Resumes the shared recording timeline. Call after the entire bundle is started/resumed.
    /// </summary>
    public void Resume()
    {
        var moment = Stopwatch.GetElapsedTime(0);
        _timeline.Resume(moment);
        _logger.LogInformation("RKBasicRecorder: timeline resumed at {Moment}", moment);
    }

    /// <summary>
    /// Graceful stop from Recording. If an abort already ran or is running, it returns that abort's
    /// result, or throws PartialStopException with the abort's errors. Any other state throws
    /// InvalidOperationException.
    /// </summary>
    public async Task<Result> StopAsync()
    {
        Task? abortInFlight = null;
        lock (_stateLock)
        {
            if (_state == InternalState.Recording)
                _state = InternalState.Stopping;
            else if (_state == InternalState.Aborted)
                return AbortedResultOrThrowLocked();
            else if (_state == InternalState.AbortingRecording)
                abortInFlight = _abortTask;
            else
                throw new InvalidOperationException($"Cannot stop: recorder is in {_state} state.");
        }

        // AbortCoreAsync catches finalization failures and stores the outcome before its task
        // completes, so after waiting the recorded state is complete.
        if (abortInFlight is not null)
        {
            try { await abortInFlight; } catch { /* outcome read from recorded state */ }
            lock (_stateLock) return AbortedResultOrThrowLocked();
        }

        var stopSw = Stopwatch.StartNew();
        _logger.LogInformation("RKBasicRecorder: stopping...");
        // Session stop failures come back as a list rather than an exception, so every session is
        // stopped before the outcome is decided.
        var (result, errors) = await FinalizeSessionsAsync();
        // Adds the segment write failures that OnSessionWriteFailed collected while the sessions
        // drained.
        lock (_stateLock) errors.AddRange(_stopWriteErrors);
        if (errors.Count > 0)
        {
            // The exception still carries the Result, so the caller can use whatever was written.
            lock (_stateLock) _state = InternalState.StopFailed;
            throw new PartialStopException(result, errors);
        }

        lock (_stateLock)
            _state = InternalState.Stopped;

        _logger.LogInformation("RKBasicRecorder: stopped in {Ms:F0}ms", stopSw.ElapsedMilliseconds);
        return result;
    }

    /// <summary>
    /// Must be called with _stateLock held. When no abort result was stored, falls back to a
    /// zero-duration Result pointing at the configured directories.
    /// </summary>
    private Result AbortedResultOrThrowLocked()
    {
        var result = _abortResult ?? new Result(_config.Camera?.OutputDirectory, _config.Screen?.OutputDirectory, TimeSpan.Zero);
        if (_abortErrors.Count > 0) throw new PartialStopException(result, _abortErrors);
        return result;
    }

    /// <summary>
    /// Common entry for every failure path. Only the first call in Recording starts AbortCoreAsync,
    /// which runs synchronously up to its first incomplete await while the lock is held. The task
    /// is stored before the lock is released, so a StopAsync that sees AbortingRecording always
    /// finds it.
    /// </summary>
    private Task AbortAsync(AbortReason reason, Exception? cause, string? message = null, int? hresult = null)
    {
        lock (_stateLock)
        {
            switch (_state)
            {
                case InternalState.Recording:
                    _state = InternalState.AbortingRecording;
                    _abortTask = AbortCoreAsync(reason, cause, message, hresult);
                    break;
                // A stop or earlier abort is already finalizing the sessions, so these states are
                // left unchanged.
                case InternalState.Stopping or InternalState.Stopped or InternalState.StopFailed or InternalState.AbortingRecording or InternalState.Aborted:
                    break;
                default:
                    // Before Recording, the startup code reports failures itself through
                    // ThrowIfScreenAlreadyEnded or its own exceptions.
                    _logger.LogWarning("AbortAsync ignored in pre-Recording state {State} (reason={Reason}); startup path handles it", _state, reason);
                    break;
            }
            return _abortTask ?? Task.CompletedTask;
        }
    }

    /// <summary>
    /// Finalizes the sessions, then records the outcome and the Aborted state under the lock.
    /// Aborted is raised after the lock is released, so a handler calling back into the recorder
    /// does not run inside the lock.
    /// </summary>
    private async Task AbortCoreAsync(AbortReason reason, Exception? cause, string? message, int? hresult)
    {
        // A lost camera device under CameraFailed is logged as a warning; every other abort is
        // logged as an error.
        if (reason == AbortReason.CameraFailed && hresult == CameraFrameSource.DeviceLostHResultSigned)
            _logger.LogWarning(cause, "RKBasicRecorder: aborting — {Reason} ({Msg})", reason, message);
        else
            _logger.LogError(cause, "RKBasicRecorder: aborting — {Reason} ({Msg})", reason, message);

        Result result; List<Exception> errors;
        // A throw from finalization becomes a zero-duration result with that exception as its only
        // error, so the state still reaches Aborted.
        try { (result, errors) = await FinalizeSessionsAsync(); }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RKBasicRecorder: finalize during abort threw");
            result = new Result(_config.Camera?.OutputDirectory, _config.Screen?.OutputDirectory, TimeSpan.Zero);
            errors = [ex];
        }
        lock (_stateLock) { _abortResult = result; _abortErrors = errors; _state = InternalState.Aborted; }
        // The message falls back from the given text to the cause's message and then to the reason
        // name. Handler exceptions are logged and swallowed.
        try { Aborted?.Invoke(this, new RecordingAbortedEventArgs(reason, cause, message ?? cause?.Message ?? reason.ToString(), hresult)); }
        catch (Exception ex) { _logger.LogError(ex, "RKBasicRecorder: Aborted handler threw"); }
    }

    /// <summary>
    /// Shared by stop and abort. It stops the disk monitor, freezes the timeline, stops each
    /// session, writes the master playlists, detaches handlers, disposes the sessions and builds
    /// the Result. Per-session failures are collected rather than thrown, so one failing session
    /// does not keep the others running.
    /// </summary>
    private async Task<(Result result, List<Exception>)> FinalizeSessionsAsync()
    {
        RecordKit.Internal.DiskSpaceMonitor? diskMonitor;
        // Swapping the field to null under the lock means only one of finalize or teardown stops a
        // given monitor.
        lock (_stateLock) { diskMonitor = _diskMonitor; _diskMonitor = null; }
        diskMonitor?.Stop();
        // Freeze the timeline at the stop moment BEFORE sessions stop. Samples captured
        // during session drain have SRT > stopMoment and would otherwise extend the derived
        // duration past the real recording. An already-stopped timeline is logged and skipped.
        var stopMoment = Stopwatch.GetElapsedTime(0);
        try { _timeline.Stop(stopMoment); }
        catch (InvalidOperationException ex) { _logger.LogDebug(ex, "RKBasicRecorder: timeline.Stop skipped"); }

        var errors = new List<Exception>();
        // Begin the screen stop first; window-capture teardown can take a while.
        ScreenSession?.BeginStop();
        if (InputSession != null)
        {
            try { await InputSession.StopAsync(); } catch (Exception ex) { _logger.LogError(ex, "RKBasicRecorder: input stop failed"); errors.Add(ex); }
        }
        if (CameraSession != null)
        {
            try { await CameraSession.StopAsync(); } catch (Exception ex) { _logger.LogError(ex, "RKBasicRecorder: camera stop failed"); errors.Add(ex); }
        }
        if (MicSession != null)
        {
            try { await MicSession.StopAsync(); } catch (Exception ex) { _logger.LogError(ex, "RKBasicRecorder: mic stop failed"); errors.Add(ex); }
        }
        if (SystemAudioSession != null)
        {
            try { await SystemAudioSession.StopAsync(); } catch (Exception ex) { _logger.LogError(ex, "RKBasicRecorder: system audio stop failed"); errors.Add(ex); }
        }
        // The screen session finishes stopping last.
        if (ScreenSession != null)
        {
            try { await ScreenSession.StopAsync(); } catch (Exception ex) { _logger.LogError(ex, "RKBasicRecorder: screen stop failed"); errors.Add(ex); }
        }
        // Playlists are written after every session has stopped, so segment counts are final. They
        // must come before the sessions are disposed and nulled, because both writers read them.
        try
        {
            WriteMasterPlaylistForCamera();
            WriteMasterPlaylistForScreen();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Master-playlist write failed (diskFull={DiskFull}).", RecordKit.Internal.DiskSpace.IsDiskFull(ex));
            errors.Add(ex);
        }

        // From here on, late session events no longer reach AbortAsync or the public events.
        if (CameraSession != null)
        {
            CameraSession.Stalled -= OnSessionStalled;
            CameraSession.Degraded -= OnCameraDegraded;
            CameraSession.StoppedDelivering -= OnCameraStoppedDelivering;
            CameraSession.ResumedDelivering -= OnCameraResumedDelivering;
            CameraSession.Recovered -= OnCameraRecovered;
            CameraSession.WriteFailed -= OnSessionWriteFailed;
        }
        if (ScreenSession != null) { ScreenSession.Stalled -= OnSessionStalled; ScreenSession.WriteFailed -= OnSessionWriteFailed; }
        if (MicSession != null)
        {
            MicSession.CaptureFailed -= OnAudioSessionFailed;
            MicSession.WriteFailed -= OnSessionWriteFailed;
            MicSession.AudioLevelChanged -= OnMicAudioLevelChanged;
            MicSession.Degraded -= OnMicDegraded;
            MicSession.Recovered -= OnMicRecovered;
        }
        if (SystemAudioSession != null)
        {
            SystemAudioSession.CaptureFailed -= OnAudioSessionFailed;
            SystemAudioSession.WriteFailed -= OnSessionWriteFailed;
        }

        // Dispose failures are ignored. Nulling each property turns later TearDownSessionsAsync
        // calls into no-ops.
        try { InputSession?.Dispose(); } catch { /* best-effort */ }
        InputSession = null;
        try { ScreenSession?.Dispose(); } catch { /* best-effort */ }
        ScreenSession = null;
        try { MicSession?.Dispose(); } catch { /* best-effort */ }
        MicSession = null;
        try { SystemAudioSession?.Dispose(); } catch { /* best-effort */ }
        SystemAudioSession = null;
        try { CameraSession?.Dispose(); } catch { /* best-effort */ }
        CameraSession = null;

        var stable = new RecordKit.Internal.StableRecordingTimeline(_timeline);
        // A timeline that is not stopped yields a zero duration.
        var bundleDuration = stable.IsStopped ? stable.Duration : TimeSpan.Zero;
        var result = new Result(
            _config.Camera?.OutputDirectory,
            _config.Screen?.OutputDirectory,
            bundleDuration);

        return (result, errors);
    }

    /// <summary>
    /// Returns at once in Initial, StartFailed, Stopped, Aborted, or while a stop or abort is in
    /// flight. From Preparing, Prepared, Recording or StopFailed it tears sessions down without
    /// finalizing, so no master playlist or Result is produced. It then resets to Initial, which
    /// PrepareAsync accepts again.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Dispose is a fast abort, not a graceful stop.
        lock (_stateLock)
        {
            switch (_state)
            {
                case InternalState.Initial:
                case InternalState.StartFailed:
                case InternalState.Stopped:
                case InternalState.Aborted:
                // A stop or abort in flight finalizes and disposes every session itself.
                case InternalState.Stopping:
                case InternalState.AbortingRecording:
                    return;
            }
        }
        _logger.LogInformation("RKBasicRecorder: disposing (fast abort)");
        await TearDownSessionsAsync();
        lock (_stateLock)
            _state = InternalState.Initial;
    }

    /// <summary>
    /// Used for prepare and start failures and for disposal. It stops the monitor, detaches
    /// handlers and disposes sessions without stopping them or touching the timeline. The camera is
    /// disposed asynchronously when it implements IAsyncDisposable.
    /// </summary>
    private async Task TearDownSessionsAsync()
    {
        // Defensive stop in case the normal StopAsync path wasn't reached.
        RecordKit.Internal.DiskSpaceMonitor? diskMonitor;
        lock (_stateLock) { diskMonitor = _diskMonitor; _diskMonitor = null; }
        diskMonitor?.Stop();

        if (CameraSession != null)
        {
            CameraSession.Stalled -= OnSessionStalled;
            CameraSession.Degraded -= OnCameraDegraded;
            CameraSession.StoppedDelivering -= OnCameraStoppedDelivering;
            CameraSession.ResumedDelivering -= OnCameraResumedDelivering;
            CameraSession.Recovered -= OnCameraRecovered;
            CameraSession.WriteFailed -= OnSessionWriteFailed;
        }
        if (ScreenSession != null) { ScreenSession.Stalled -= OnSessionStalled; ScreenSession.WriteFailed -= OnSessionWriteFailed; }
        if (MicSession != null)
        {
            MicSession.CaptureFailed -= OnAudioSessionFailed;
            MicSession.WriteFailed -= OnSessionWriteFailed;
            MicSession.AudioLevelChanged -= OnMicAudioLevelChanged;
            MicSession.Degraded -= OnMicDegraded;
            MicSession.Recovered -= OnMicRecovered;
        }
        if (SystemAudioSession != null)
        {
            SystemAudioSession.CaptureFailed -= OnAudioSessionFailed;
            SystemAudioSession.WriteFailed -= OnSessionWriteFailed;
        }
        try { InputSession?.Dispose(); } catch { /* best-effort */ }
        InputSession = null;
        try { ScreenSession?.Dispose(); } catch { /* best-effort */ }
        ScreenSession = null;
        try { MicSession?.Dispose(); } catch { /* best-effort */ }
        MicSession = null;
        try { SystemAudioSession?.Dispose(); } catch { /* best-effort */ }
        SystemAudioSession = null;
        try
        {
            if (CameraSession is IAsyncDisposable asyncSession)
                await asyncSession.DisposeAsync();
            else
                CameraSession?.Dispose();
        }
        catch { /* best-effort */ }
        CameraSession = null;
    }

    /// <summary>
    /// Shared by the camera and screen sessions. A hardware-encoder stall is always forwarded. Any
    /// other stall aborts while Recording, with AbortReason.CameraFailed and the stall's HResult,
    /// whichever session raised it.
    /// </summary>
    private void OnSessionStalled(object? sender, StallEventArgs e)
    {
        if (e.Reason == StallReason.HardwareEncoderStalled)
        {
            // Recording is fine — the HW sink was just demoted to software. Never abort.
            Stalled?.Invoke(this, e);
        }
        else if (State == RecorderState.Recording)
        {
            _ = AbortAsync(AbortReason.CameraFailed, null, e.Message, e.HResult);
        }
        else
        {
            // Pre-start stall: surface it so the app can fall back to a safer config and retry.
            Stalled?.Invoke(this, e);
        }
    }

    /// <summary>
    /// Camera and microphone health events are passed through unchanged, with the recorder as
    /// sender.
    /// </summary>
    private void OnCameraDegraded(object? sender, StallEventArgs e) => CameraDegraded?.Invoke(this, e);

    private void OnCameraStoppedDelivering(object? sender, StallEventArgs e) => CameraStoppedDelivering?.Invoke(this, e);
    private void OnCameraResumedDelivering(object? sender, EventArgs e) => CameraResumedDelivering?.Invoke(this, e);
    private void OnCameraRecovered(object? sender, EventArgs e) => CameraRecovered?.Invoke(this, e);
    private void OnMicAudioLevelChanged(object? sender, double level) => AudioLevelChanged?.Invoke(this, level);
    private void OnMicDegraded(object? sender, EventArgs e) => MicDegraded?.Invoke(this, e);
    private void OnMicRecovered(object? sender, EventArgs e) => MicRecovered?.Invoke(this, e);

    /// <summary>
    /// Capture failures from either audio session abort with AudioFailed; the returned task is
    /// discarded.
    /// </summary>
    private void OnAudioSessionFailed(object? sender, Exception ex) => AbortAsync(AbortReason.AudioFailed, ex);

    private void OnSessionWriteFailed(object? sender, WriteFailedEventArgs e)
    {
        // Disk-full failures map to DiskFull and every other write failure to Failed.
        var reason = e.IsDiskFull ? AbortReason.DiskFull : AbortReason.Failed;
        // A segment lost while the sessions drain for a stop fails that stop; an abort would be ignored then.
        lock (_stateLock) if (_state == InternalState.Stopping) { _stopWriteErrors.Add(e.Exception); return; }
        // Outside Stopping the abort runs on a thread-pool task, so the session callback does not
        // run AbortAsync itself.
        _ = Task.Run(() => AbortAsync(reason, e.Exception,
            e.IsDiskFull ? "Recording stopped because the disk is full." : "Recording stopped because a segment could not be written to disk."));
    }

    /// <summary>
    /// Returns the SRT at which the recording window should begin.
    ///
    /// When both screen (display capture) and camera are present and a screen frame has been
    /// seen, anchor on the latest screen frame's SRT. Otherwise use the current time.
    /// </summary>
    private TimeSpan ComputeRecordFromSrt()
        => ComputeRecordFromSrt(
            ScreenSession != null, CameraSession != null,
            _config.Screen?.Source is Window,
            Interlocked.Read(ref _latestScreenSrtTicks),
            Stopwatch.GetElapsedTime(0));

    /// <summary>
    /// Example: screen and camera with display capture and latest ticks 125,000,000 returns 12.5 s.
    /// A window source, no camera, or 0 ticks with no frame yet all return now.
    /// </summary>
    internal static TimeSpan ComputeRecordFromSrt(bool hasScreen, bool hasCamera, bool screenIsWindow, long latestScreenSrtTicks, TimeSpan now)
    {
        if (hasScreen && hasCamera && !screenIsWindow && latestScreenSrtTicks > 0)
            return new TimeSpan(latestScreenSrtTicks);
        // Window capture delivers no frames while the window is hidden:
        // screen-anchored recordFrom could be stale — anchor on now instead.
        return now;
    }

    /// <summary>
    /// Writes output.m3u8 in the camera session's directory. The mic playlist is the default audio
    /// group and the camera video playlist is the single variant. With prefixes camera- and audio
    /// it references audio.m3u8 and camera-video.m3u8, and it is skipped when neither side produced
    /// segments.
    /// </summary>
    private void WriteMasterPlaylistForCamera()
    {
        if (CameraSession == null) return;
        var dir = CameraSession.OutputDirectory;
        if (dir == null) return;
        var videoBase = $"{CameraSession.FilePrefix}video";
        var hasVideo = CameraSession.VideoSegmentCount > 0;
        var hasAudio = MicSession != null && MicSession.Segments.Count > 0;

        // With mic segments but no video segments, the file holds only the audio media line and no
        // variant.
        if (!hasVideo && !hasAudio) return;

        var sb = new StringBuilder();
        sb.AppendLine("#EXTM3U");
        if (hasAudio)
        {
            sb.AppendLine($"#EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID=\"audio\",NAME=\"Microphone\",DEFAULT=YES,URI=\"{MicSession!.FilePrefix}.m3u8\"");
        }
        if (hasVideo)
        {
            var audioAttr = hasAudio ? ",AUDIO=\"audio\"" : "";
            // BANDWIDTH is a fixed 5,000,000, not measured. RESOLUTION uses the camera session's
            // dimensions.
            sb.AppendLine($"#EXT-X-STREAM-INF:BANDWIDTH=5000000,RESOLUTION={CameraSession.VideoWidth}x{CameraSession.VideoHeight}{audioAttr}");
            sb.AppendLine($"{videoBase}.m3u8");
        }

        var path = Path.Combine(dir, "output.m3u8");
        File.WriteAllText(path, sb.ToString());
        // Reported through the camera config callback, alongside the session's own files.
        _config.Camera?.OnFileWritten?.Invoke(path);
    }

    /// <summary>
    /// Runs only with system audio segments. The screen's prefix-output.m3u8 is renamed to
    /// prefix-video.m3u8, and a master with the system-audio group is written under the old name.
    /// Example: prefix screen- gives screen-output.m3u8 and screen-video.m3u8.
    /// </summary>
    private void WriteMasterPlaylistForScreen()
    {
        if (ScreenSession == null || SystemAudioSession == null) return;
        var dir = ScreenSession.OutputDirectory;
        if (dir == null) return;
        var hasAudio = SystemAudioSession.Segments.Count > 0;
        if (!hasAudio) return;

        var prefix = ScreenSession.FilePrefix.TrimEnd('-');
        var outputFile = $"{prefix}-output.m3u8";
        var videoFile = $"{prefix}-video.m3u8";

        // Rename screen's m3u8 from output.m3u8 to video.m3u8
        var outputPath = Path.Combine(dir, outputFile);
        var videoPath = Path.Combine(dir, videoFile);
        // The move has to happen before the write below, which would otherwise overwrite the
        // screen's media playlist with the master. overwrite replaces any existing file at the
        // video name.
        if (File.Exists(outputPath))
        {
            // Rename screen's media playlist and register it.
            File.Move(outputPath, videoPath, overwrite: true);
            _config.Screen?.OnFileWritten?.Invoke(videoPath);
        }

        // Write new master referencing both audio and video
        var sb = new StringBuilder();
        sb.AppendLine("#EXTM3U");
        sb.AppendLine($"#EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID=\"audio\",NAME=\"System Audio\",DEFAULT=YES,URI=\"{SystemAudioSession.FilePrefix}.m3u8\"");
        sb.AppendLine($"#EXT-X-STREAM-INF:BANDWIDTH=5000000,RESOLUTION={ScreenSession.VideoWidth}x{ScreenSession.VideoHeight},AUDIO=\"audio\"");
        sb.AppendLine(videoFile);

        File.WriteAllText(outputPath, sb.ToString());
        _config.Screen?.OnFileWritten?.Invoke(outputPath);
    }

    /// <summary>
    /// Directories come from the config, not from the sessions. BundleDuration is the stopped
    /// timeline's duration, or zero.
    /// </summary>
    public record Result(string? CameraDirectory, string? ScreenDirectory, TimeSpan BundleDuration);
}
