using RecordKit.Recorders.Camera;

namespace RecordKit.Tests.Camera;

public class CameraClockValidatorTests
{
    private const long FrameTicks = 333_333; // 30 fps
    private const long DeviceEpoch = 7_000_000_000;

    public enum Clock { Steady, Fast, Repeating, Unstamped, Wandering }

    // The device stamp of frame i for each kind of clock.
    private static long? Pts(Clock clock, int i, long arrival) => clock switch
    {
        Clock.Steady => DeviceEpoch + i * FrameTicks + (i % 2) * 20_000,    // ±2 ms jitter on a steady offset
        Clock.Fast => DeviceEpoch + i * FrameTicks * 12 / 10,               // runs 20 % fast
        Clock.Repeating => DeviceEpoch + i / 2 * FrameTicks,                // every stamp twice
        Clock.Unstamped => null,
        // Runs ahead by 30 ms a frame for 10 frames, then back by 15 ms a frame: rate 1 over 30 frames, 300 ms spread.
        Clock.Wandering => DeviceEpoch + (i <= 10 ? i * 633_333L : 10 * 633_333L + (i - 10) * 183_333L),
        _ => throw new ArgumentOutOfRangeException(nameof(clock)),
    };

    [Theory]
    [InlineData(Clock.Steady, true, nameof(ClockRejection.None))]
    [InlineData(Clock.Fast, false, nameof(ClockRejection.RateMismatch))]
    [InlineData(Clock.Repeating, false, nameof(ClockRejection.NotAdvancing))]
    [InlineData(Clock.Unstamped, false, nameof(ClockRejection.Unstamped))]
    [InlineData(Clock.Wandering, false, nameof(ClockRejection.ErraticOffset))]
    public void Verdict_follows_the_device_clock(Clock clock, bool trusted, string rejection)
    {
        var validator = new CameraClockValidator();
        var verdict = default(ClockVerdict);
        for (var i = 0; i < 200 && !verdict.Decided; i++)
        {
            var arrival = 50_000_000 + i * FrameTicks;
            verdict = validator.Observe(arrival, Pts(clock, i, arrival));
        }

        Assert.True(verdict.Decided);
        Assert.Equal(trusted, verdict.Trusted);
        Assert.Equal(Enum.Parse<ClockRejection>(rejection), verdict.Rejection);
    }
}
