// RecordKit's example: records the preferred display, camera (when there is one) and microphone for a few
// seconds, then prints where the recording went. It records through Windows, so it runs only there.
using Melrilia.Core.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.UI.Dispatching;
using RecordKit;
using RecordKit.Recorders;
using RecordKit.Recorders.Camera;
using RecordKit.Sources;

var seconds = args.Length > 0 ? int.Parse(args[0]) : 5;
var outputDirectory = Path.Combine(Path.GetTempPath(), "RecordKitExample", DateTime.Now.ToString("yyyyMMdd-HHmmss"));

// RKSources marshals its observable collections onto a dispatcher, as it does on an app's UI thread.
var dispatcherController = DispatcherQueueController.CreateOnDedicatedThread();
ILoggerFactory loggerFactory = NullLoggerFactory.Instance;
using var sources = RKSources.CreateForApp(dispatcherController.DispatcherQueue, loggerFactory, mainWindowHwnd: 0);
await sources.InitializeAsync();

var settings = new SettingsService();
var preferred = new RKUserPreferred(settings, sources, loggerFactory.CreateLogger<RKUserPreferred>());
var display = sources.Displays.GetPreferred() ?? throw new InvalidOperationException("No display found.");
var camera = sources.Cameras.GetPreferred() is { Availability: RKCameraAvailability.Available } c ? c : null;
var microphone = sources.Microphones.GetPreferred() is { Availability: RKMicrophoneAvailability.Available } m ? m : null;
CameraClockMode? clockOverride = settings.Get("cameraclock") is { } clock ? Enum.Parse<CameraClockMode>(clock, ignoreCase: true) : null;

await using var recorder = new RKBasicRecorder(loggerFactory, sources, new RKBasicRecorder.Config
{
    Screen = new RKBasicRecorder.ScreenConfig
    {
        Source = new CaptureSource.Display(display.Id),
        OutputDirectory = Path.Combine(outputDirectory, "screen"),
    },
    Camera = camera is null ? null : new RKBasicRecorder.CameraConfig
    {
        CameraId = camera.Id,
        ClockOverride = clockOverride,
        OutputDirectory = Path.Combine(outputDirectory, "camera"),
    },
    Microphone = microphone is null ? null : new RKBasicRecorder.MicrophoneConfig
    {
        MicrophoneId = microphone.Id,
        // The camera's output.m3u8 names the microphone's audio.m3u8 beside it.
        OutputDirectory = Path.Combine(outputDirectory, camera is null ? "microphone" : "camera"),
    },
});
recorder.Aborted += (_, e) => Console.WriteLine($"Recording aborted: {e.Reason}");

Console.WriteLine($"Recording display {display.Id}, camera {camera?.Id ?? "(none)"}, microphone {microphone?.Id ?? "(none)"} for {seconds} s...");
await recorder.PrepareAndStartAsync();
await Task.Delay(TimeSpan.FromSeconds(seconds));
var result = await recorder.StopAsync();
preferred.UpdateFromUsedDevices(camera?.Id, microphone?.Id, new DisplayPreference(display.Id, display.SerialNumber));

Console.WriteLine($"Screen:   {result.ScreenDirectory}");
Console.WriteLine($"Camera:   {result.CameraDirectory ?? "(none)"}");
Console.WriteLine($"Duration: {result.BundleDuration}");
await dispatcherController.ShutdownQueueAsync();
