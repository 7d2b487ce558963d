using RecordKit.Internal;

namespace RecordKit.Tests.Screen;

public class FrameRateGateTests
{
    private static TimeSpan Frame60(long i) => TimeSpan.FromTicks(i * TimeSpan.TicksPerSecond / 60);

    [Fact]
    public void HalvesSixtyFramesPerSecondToThirty()
    {
        var gate = new FrameRateGate();

        var forwarded = Enumerable.Range(0, 120).Where(i => gate.ShouldForward(30, Frame60(i))).ToList();

        Assert.Equal(Enumerable.Range(0, 60).Select(i => 2 * i), forwarded);
        Assert.Equal((60, 60), (gate.Forwarded, gate.Dropped));
    }

    [Theory]
    [InlineData(5.0)]   // the source paused
    [InlineData(-5.0)]  // the clock went back
    public void ReanchorsAfterAJump(double jumpSeconds)
    {
        var gate = new FrameRateGate();
        var start = TimeSpan.FromSeconds(10);
        for (int i = 0; i < 10; i++) gate.ShouldForward(30, start + Frame60(i));

        var jumped = start + Frame60(9) + TimeSpan.FromSeconds(jumpSeconds);
        Assert.True(gate.ShouldForward(30, jumped));
        Assert.False(gate.ShouldForward(30, jumped + Frame60(1)));
        Assert.True(gate.ShouldForward(30, jumped + Frame60(2)));
    }
}
