using RecordKit.Internal;

namespace RecordKit.Tests.Encoding;

public class RetimerTests
{
    private static TimeSpan S(double seconds) => TimeSpan.FromSeconds(seconds);

    [Fact]
    public void TimelineBoundedRetimerStartsAtZeroDropsThePauseAndReleasesEveryFrame()
    {
        var timeline = new VolatileRecordingTimeline();
        var emitted = new List<(TimelineItemPosition Position, TimeSpan Source, TimeSpan Time)>();
        int created = 0, freed = 0;

        // As the camera session wires it: the encoder takes its own reference per emitted frame.
        var retimer = new RecordingTimelineBoundedRetimer<RefCounted<VideoFrame>>(
            new StableRecordingTimeline(timeline),
            capacity: 3,
            handler: (position, handle, time) =>
            {
                var shared = handle.AddRef();
                emitted.Add((position, shared.Value.SystemRelativeTime, time));
                handle.Release();
            },
            onItemAddRef: h => h.AddRef(),
            onItemDiscarded: h => h.Release());

        void Frames(double from, double until)
        {
            for (double t = from; t < until - 1e-9; t += 0.1)
            {
                created++;
                var frame = new VideoFrame { FrameData = new byte[4], FrameDataLength = 4, SystemRelativeTime = S(Math.Round(t, 2)) };
                retimer.Append(new RefCounted<VideoFrame>(frame, () => freed++), frame.SystemRelativeTime);
            }
        }

        Frames(0.75, 1.0); // before recording starts
        timeline.Resume(S(1.0));
        Frames(1.05, 2.0);
        timeline.Pause(S(2.0));
        Frames(2.05, 3.0); // paused
        timeline.Resume(S(3.0));
        Frames(3.05, 4.0);
        timeline.Stop(S(4.0));
        Frames(4.05, 4.3);
        retimer.Finish();

        Assert.Equal((TimelineItemPosition.First, TimeSpan.Zero), (emitted[0].Position, emitted[0].Time));
        var resumed = Assert.Single(emitted, e => e.Position == TimelineItemPosition.FirstAfterDiscontinuation);
        Assert.Equal(S(1.0), resumed.Time);
        Assert.Equal(S(2.0), emitted[^1].Time);
        Assert.All(emitted.Zip(emitted.Skip(1)), pair => Assert.True(pair.First.Time < pair.Second.Time));

        // Frames shown at their own time lose the start offset, and after the pause the paused second too.
        var own = emitted.Where(e => e.Position == TimelineItemPosition.Subsequent && e.Source.Ticks % S(0.1).Ticks != 0).ToList();
        Assert.Equal(9 + 9, own.Count(e => e.Source - e.Time == S(1.0) || e.Source - e.Time == S(2.0)));
        Assert.All(own.Where(e => e.Source < S(2.0)), e => Assert.Equal(S(1.0), e.Source - e.Time));
        Assert.All(own.Where(e => e.Source > S(3.0)), e => Assert.Equal(S(2.0), e.Source - e.Time));
        Assert.DoesNotContain(emitted, e => e.Source > S(2.0) && e.Source < S(2.9));

        Assert.Equal(created, freed);
    }
}
