using Microsoft.Extensions.Logging.Abstractions;
using RecordKit.Internal.Interop;

namespace RecordKit.Tests.Audio;

public class WasapiCaptureGapTrackerTests
{
    private const uint Rate = 48_000;
    private const uint PacketFrames = 480;     // 10 ms
    private const long PacketTicks = 100_000;

    // Feeds `count` 10 ms packets starting at `from`, `step` ticks apart; returns where the next would go.
    private static long Feed(WasapiCaptureGapTracker tracker, long from, int count, long step)
    {
        for (int i = 0; i < count; i++) tracker.Record(from + i * step, PacketFrames, 0);
        return from + count * step;
    }

    [Fact]
    public void CountsGapsButNotJitterOrOverlaps()
    {
        var tracker = new WasapiCaptureGapTracker(NullLogger.Instance, Rate);

        tracker.Record(0, PacketFrames, 0);
        tracker.Record(PacketTicks + 5_000, PacketFrames, 0);          // 0.5 ms late: jitter
        tracker.Record(4 * PacketTicks, PacketFrames, 0);              // ~2 packets missing
        tracker.Record(4 * PacketTicks, PacketFrames, 0);              // repeated: overlap

        Assert.Equal(1, tracker.GapCount);
        Assert.Equal(4 * PacketTicks - (2 * PacketTicks + 5_000), tracker.GapTicksTotal);
        Assert.Equal(1, tracker.OverlapCount);
    }

    [Fact]
    public void TwoShortWindowsDegradeAndAFullWindowRecovers()
    {
        var tracker = new WasapiCaptureGapTracker(NullLogger.Instance, Rate, gapsAreLoss: true);

        // Every other packet lost: the first 5 s window alone is not yet a verdict.
        long next = Feed(tracker, 0, 251, 2 * PacketTicks);
        Assert.False(tracker.IsDegraded);
        next = Feed(tracker, next, 250, 2 * PacketTicks);
        Assert.True(tracker.IsDegraded);

        Feed(tracker, next, 500, PacketTicks);
        Assert.False(tracker.IsDegraded);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StallDegradesOnlyWhenGapsAreLoss(bool gapsAreLoss)
    {
        var tracker = new WasapiCaptureGapTracker(NullLogger.Instance, Rate, gapsAreLoss);

        long next = Feed(tracker, 0, 10, PacketTicks);
        Feed(tracker, next + 20_000_000, 1, PacketTicks);   // 2 s of nothing

        Assert.Equal(gapsAreLoss, tracker.IsDegraded);
    }
}
