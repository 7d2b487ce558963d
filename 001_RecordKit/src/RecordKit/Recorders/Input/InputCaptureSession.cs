using System.Text.Json;
using Microsoft.Extensions.Logging;
using RecordKit.Internal;
using RecordKit.Internal.Input;
using RecordKit.Recorders.Screen;
using RecordKit.Sources;

namespace RecordKit.Recorders.Input;

/// <summary>
/// Records mouse and keyboard input for a screen recording: the low-level hooks,
/// the cursor sampled at every screen frame, and at stop the input files
/// (mouseevents.json.gz, keypresses.json.gz, cursors.json and the cursor PNGs).
/// </summary>
internal sealed class InputCaptureSession : IDisposable
{
    public sealed class Config
    {
        public required string OutputDirectory { get; init; }
        public RKDisplay? Display { get; init; }
        public CaptureRegion? Crop { get; init; }
        public nint? WindowHandle { get; init; }
        public required ScreenRecordingSession ScreenSession { get; init; }
        public bool RecordMouse { get; init; }
        public KeystrokeMode Keystrokes { get; init; }
        public Action<string>? OnFileWritten { get; init; }
        public bool KeepInputJson { get; init; }
        public required VolatileRecordingTimeline RecordingTimeline { get; init; }
    }

    private const string InputJsonFileName = "input.rkinput.json";
    private static readonly TimeSpan InsetRefreshPeriod = TimeSpan.FromSeconds(1);

    private readonly ILogger _logger;
    private readonly Config _config;
    private readonly IInputCoordinateMapper _mapper;
    private readonly WindowCoordinateMapper? _windowMapper;
    private readonly CursorTimeline _cursorTimeline = new();
    private readonly SharedRecorderState _sharedState = new();
    private readonly CursorCatalog _catalog;
    private readonly Win32KeyboardProbe _keyboard = new();
    private readonly CursorSampler _sampler;
    private readonly RecordingTimelineBoundedEventRetimer<RKInputEvent> _retimer;

    // Filled on the hook thread while recording, then by StopAsync once the hooks are gone.
    private readonly List<RKInputEvent> _events = new();
    private InputCapture? _capture;
    private Timer? _insetTimer;
    private TimeSpan _firstFrameSrt;
    private bool _stopped;

    public InputCaptureSession(ILoggerFactory loggerFactory, Config config)
    {
        _logger = loggerFactory.CreateLogger<InputCaptureSession>().WithRole("input");
        _config = config;
        Directory.CreateDirectory(config.OutputDirectory);

        var screen = config.ScreenSession;
        if (config.WindowHandle is { } hwnd)
        {
            _windowMapper = new WindowCoordinateMapper(hwnd, screen.VideoWidth, screen.VideoHeight, new Win32WindowGeometryProbe(), _logger);
            _mapper = _windowMapper;
        }
        else
        {
            var bounds = config.Display!.Bounds;
            _mapper = config.Crop is { } crop
                ? new DisplayCoordinateMapper(bounds.X + crop.X, bounds.Y + crop.Y, crop.Width, crop.Height)
                : new DisplayCoordinateMapper(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        }

        _retimer = new RecordingTimelineBoundedEventRetimer<RKInputEvent>(new StableRecordingTimeline(config.RecordingTimeline), _logger);
        _catalog = new CursorCatalog(_logger, config.OutputDirectory, config.OnFileWritten);
        _sampler = new CursorSampler(
            loggerFactory.CreateLogger<CursorSampler>().WithRole("input"),
            _cursorTimeline,
            _mapper,
            _sharedState,
            screen,
            () => InputCapture.ReadModifiers(_keyboard),
            _catalog);
    }

    public void Start(TimeSpan firstFrameSrt)
    {
        _firstFrameSrt = firstFrameSrt;

        // Window geometry is measured here and on a timer, off the hook thread.
        _windowMapper?.RefreshInsets();

        _capture = new InputCapture(_logger, _mapper, _keyboard, _sharedState,
            _config.RecordMouse, _config.Keystrokes != KeystrokeMode.Off, Record);
        _capture.Start();

        _sampler.Start(firstFrameSrt);
        if (_windowMapper is { } windowMapper)
        {
            _insetTimer = new Timer(_ =>
            {
                windowMapper.RefreshInsets();
                windowMapper.FlushLog();
            }, null, InsetRefreshPeriod, InsetRefreshPeriod);
        }
    }

    public Task StopAsync() => Task.Run(Stop);

    private void Stop()
    {
        if (_stopped) return;
        _stopped = true;

        _capture?.Stop();
        _sampler.Stop();
        _insetTimer?.Dispose();
        _windowMapper?.LogFinalGeometry();

        // Cursor observations count from the first frame; bring them to system-relative
        // time and through the same retimer. What lies outside the recording is dropped.
        foreach (var obs in _cursorTimeline.ObservationsBetween(double.NegativeInfinity, double.PositiveInfinity))
        {
            if (_mapper.DropsOutsideObservations && !obs.Inside) continue;
            Record(new RKMouseEvent
            {
                MouseEventType = RKMouseEventType.CursorChanged,
                X = obs.NormX,
                Y = obs.NormY,
                CursorType = obs.CursorType,
            }, _firstFrameSrt + TimeSpan.FromSeconds(obs.TimeSeconds));
        }

        var events = _events.OrderBy(e => e.Time).ToArray();
        var dir = _config.OutputDirectory;
        var inputJsonPath = Path.Combine(dir, InputJsonFileName);
        File.WriteAllBytes(inputJsonPath, JsonSerializer.SerializeToUtf8Bytes(events));

        var (mouseCount, keyCount) = RecordedMouseEventConverter.Convert(inputJsonPath,
            _config.ScreenSession.VideoWidth, _config.ScreenSession.VideoHeight, dir,
            _config.RecordMouse, _config.Keystrokes);
        Announce(Path.Combine(dir, RecordedMouseEventConverter.MouseEventsFileName));
        Announce(Path.Combine(dir, RecordedMouseEventConverter.KeypressesFileName));
        _catalog.Publish();

        if (!_config.KeepInputJson) File.Delete(inputJsonPath);

        _logger.LogInformation(
            "Input recording written: {Events} events, {Mouse} mouse events, {Keys} keyboard events, {Cursors} custom cursors",
            events.Length, mouseCount, keyCount, _catalog.Count);
    }

    public void Dispose()
    {
        _capture?.Dispose();
        _sampler.Dispose();
        _insetTimer?.Dispose();
    }

    /// <summary>
    /// Retimes an event seen at <paramref name="moment"/> (system-relative time) onto the
    /// recording timeline; events outside the recorded intervals are dropped.
    /// </summary>
    private void Record(RKInputEvent ev, TimeSpan moment)
    {
        foreach (var retimed in _retimer.Retime(ev, moment))
        {
            if (!retimed.IsDiscontinuation)
                _events.Add(retimed.Item with { Time = retimed.Time.TotalSeconds });
        }
    }

    private void Announce(string path)
    {
        try { _config.OnFileWritten?.Invoke(path); }
        catch (Exception ex) { _logger.LogWarning(ex, "OnFileWritten threw for {Path}", path); }
    }
}
