using RecordKit.Recorders.Camera;

namespace RecordKit.Tests.Camera;

public class CameraFrameClockTests
{
    private const long FrameTicks = 333_333;
    private const long Start = 10_000_000;
    private const long DeviceEpoch = 90_000_000;

    [Theory]
    [InlineData(CameraClockMode.DeviceSystemRelative, true, true, Start + FrameTicks)]
    [InlineData(CameraClockMode.DeviceSystemRelative, false, false, Start + 2 * FrameTicks)]
    [InlineData(CameraClockMode.ArrivalTick, true, false, Start + 2 * FrameTicks)]
    public void Pinned_override_decides_on_the_first_frame_without_validation(
        CameraClockMode pinned, bool stamped, bool trustsDevice, long secondStamp)
    {
        var clock = new CameraFrameClock(pinned);

        // The second frame arrives a whole frame late; only the device clock keeps its spacing.
        Assert.Equal(Start, clock.Next(Start, stamped ? DeviceEpoch : null));
        var decision = clock.TakeDecision();
        Assert.Equal(secondStamp, clock.Next(Start + 2 * FrameTicks, stamped ? DeviceEpoch + FrameTicks : null));

        Assert.NotNull(decision);
        Assert.True(decision.Value.Overridden);
        Assert.Equal(pinned, decision.Value.Pinned);
        Assert.Equal(trustsDevice, decision.Value.TrustsDevice);
        Assert.Null(clock.TakeDecision());
    }

    [Fact]
    public void Validated_device_clock_keeps_device_spacing_and_relinks_after_a_jump()
    {
        var clock = new CameraFrameClock();
        long Arrival(int i) => Start + i * FrameTicks + (i % 2) * 40_000;   // 4 ms delivery jitter

        var i = 0;
        for (; !clock.HasDecided; i++)
            Assert.Equal(Arrival(i), clock.Next(Arrival(i), DeviceEpoch + i * FrameTicks));   // arrival until decided
        Assert.True(clock.TrustsDeviceClock);
        Assert.True(clock.TakeDecision()!.Value.Verdict.Trusted);

        // The deciding frame anchored the device timeline to its arrival; the jitter is gone from then on.
        var anchor = Arrival(i - 1);
        Assert.Equal(anchor + FrameTicks, clock.Next(Arrival(i), DeviceEpoch + i * FrameTicks));
        Assert.Equal(anchor + 2 * FrameTicks, clock.Next(Arrival(i + 1), DeviceEpoch + (i + 1) * FrameTicks));
        Assert.Equal(anchor + 3 * FrameTicks, clock.Next(Arrival(i + 2), DeviceEpoch + (i + 2) * FrameTicks));

        // The device timeline jumps 10 s ahead: the stamp is re-linked to arrival, then follows the device again.
        var jump = TimeSpan.FromSeconds(10).Ticks;
        Assert.Equal(Arrival(i + 3), clock.Next(Arrival(i + 3), DeviceEpoch + jump + (i + 3) * FrameTicks));
        Assert.Equal(Arrival(i + 3) + FrameTicks, clock.Next(Arrival(i + 4), DeviceEpoch + jump + (i + 4) * FrameTicks));
    }

    [Fact]
    public void Rejected_device_clock_falls_back_to_strictly_monotonic_arrival_ticks()
    {
        var clock = new CameraFrameClock();
        var i = 0;
        for (; !clock.HasDecided; i++)
            clock.Next(Start + i * FrameTicks, DeviceEpoch + i * FrameTicks * 12 / 10);   // 20 % fast
        Assert.False(clock.TrustsDeviceClock);
        Assert.Equal(ClockRejection.RateMismatch, clock.TakeDecision()!.Value.Verdict.Rejection);

        var arrival = Start + i * FrameTicks;
        Assert.Equal(arrival, clock.Next(arrival, DeviceEpoch));
        Assert.Equal(arrival + 1, clock.Next(arrival, DeviceEpoch + FrameTicks));   // same arrival tick
    }
}
