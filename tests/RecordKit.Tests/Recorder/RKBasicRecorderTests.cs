using Microsoft.Extensions.Logging.Abstractions;
using RecordKit.Recorders;
using RecordKit.Sources;

namespace RecordKit.Tests.Recorder;

public class RKBasicRecorderTests : IDisposable
{
    private readonly string _output = Directory.CreateTempSubdirectory("rkbasicrecorder-test-").FullName;

    // These paths are decided before the recorder asks its sources for any device.
    private static readonly RKSources Sources = new(null!, NullLoggerFactory.Instance, null!, null!, null!, null!, null!, 0);

    private RKBasicRecorder.ScreenConfig Screen => new() { Source = new CaptureSource.Display(1), OutputDirectory = Path.Combine(_output, "screen") };

    [Fact]
    public void ConfigWithNeitherCameraNorScreenIsRefused()
    {
        var config = new RKBasicRecorder.Config
        {
            Microphone = new RKBasicRecorder.MicrophoneConfig { MicrophoneId = "mic", OutputDirectory = _output },
        };

        Assert.Throws<ArgumentException>(() => new RKBasicRecorder(NullLoggerFactory.Instance, Sources, config));
    }

    [Fact]
    public async Task StartBeforePrepareIsRefused()
    {
        await using var recorder = new RKBasicRecorder(NullLoggerFactory.Instance, Sources, new RKBasicRecorder.Config { Screen = Screen });

        await Assert.ThrowsAsync<InvalidOperationException>(recorder.StartAsync);
        Assert.Equal(RecorderState.Idle, recorder.State);
    }

    [Fact]
    public async Task PrepareWithoutEnoughFreeSpaceThrowsAndCanPrepareAgain()
    {
        await using var recorder = new RKBasicRecorder(NullLoggerFactory.Instance, Sources, new RKBasicRecorder.Config
        {
            Screen = Screen,
            MinimumFreeDiskSpaceToPrepareRecording = long.MaxValue,
        });

        var first = await Assert.ThrowsAsync<InsufficientDiskSpaceException>(recorder.PrepareAsync);
        Assert.Equal(long.MaxValue, first.RequiredBytes);
        Assert.Equal(RecorderState.Idle, recorder.State);

        // Still Initial: a second prepare runs the same check instead of refusing the state.
        await Assert.ThrowsAsync<InsufficientDiskSpaceException>(recorder.PrepareAsync);
    }

    public void Dispose() => Directory.Delete(_output, recursive: true);
}
