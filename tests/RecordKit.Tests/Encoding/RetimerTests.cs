using RecordKit.Internal;

namespace RecordKit.Tests.Encoding;

public class RetimerTests
{
    private static TimeSpan S(double seconds) => TimeSpan.FromMilliseconds(Math.Round(seconds * 1000));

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
                var frame = new VideoFrame { FrameData = new byte[4], FrameDataLength = 4, SystemRelativeTime = S(t) };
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

        // Times run from zero (the latest frame at the start shows at 0), and the paused second is cut out:
        // the frame current at the resume shows at 1.0, later frames 2.0 s before their capture time, and
        // the last frame is held until the stop.
        var expected = new List<(TimelineItemPosition, TimeSpan, TimeSpan)> { (TimelineItemPosition.First, S(0.95), S(0)) };
        for (int i = 0; i < 10; i++)
            expected.Add((TimelineItemPosition.Subsequent, S(1.05 + i / 10.0), S(0.05 + i / 10.0)));
        expected.Add((TimelineItemPosition.FirstAfterDiscontinuation, S(2.95), S(1.0)));
        for (int i = 0; i < 10; i++)
            expected.Add((TimelineItemPosition.Subsequent, S(3.05 + i / 10.0), S(1.05 + i / 10.0)));
        expected.Add((TimelineItemPosition.Subsequent, S(3.95), S(2.0)));
        Assert.Equal(expected, emitted);

        Assert.Equal(created, freed);
    }
}
