using RecordKit.Internal;

namespace RecordKit.Tests.Audio;

public class RecordingTimelineBoundedAudioStreamTests
{
    // One frame per millisecond, mono int16.
    private static readonly AudioFormat Format = new(1000, 1, 16);

    [Fact]
    public void PauseIsCutOutAndTheEndsArePadded()
    {
        // Recording runs 1-2 s and 3-4 s; audio arrives only from 1.2 s to 3.8 s.
        var clock = new VolatileRecordingTimeline();
        clock.Resume(TimeSpan.FromSeconds(1));
        clock.Pause(TimeSpan.FromSeconds(2));
        clock.Resume(TimeSpan.FromSeconds(3));
        clock.Stop(TimeSpan.FromSeconds(4));

        var output = new List<AudioBuffer>();
        var stream = new RecordingTimelineBoundedAudioStream(new StableRecordingTimeline(clock), 3, (_, b) => output.Add(b));

        // 100 ms blocks whose samples hold the block's start in tenths of a second.
        for (short tenth = 12; tenth < 38; tenth++)
        {
            var pcm = new byte[200];
            for (int i = 0; i < 100; i++) BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), tenth);
            stream.Append(new AudioBuffer(pcm, TimeSpan.FromMilliseconds(tenth * 100), Format));
        }
        stream.Finish();

        // Output starts at zero and runs on without a hole.
        var at = TimeSpan.Zero;
        foreach (var buffer in output)
        {
            Assert.Equal(at, buffer.PresentationTime);
            at = buffer.EndPresentationTime;
        }
        Assert.Equal(TimeSpan.FromSeconds(2), at);

        // 200 ms of silence, the first interval's audio, the second's, 200 ms of silence.
        var samples = output.SelectMany(b => b.Pcm).Chunk(2).Select(p => BitConverter.ToInt16(p)).ToArray();
        short[] expected =
        [
            .. Enumerable.Repeat((short)0, 200),
            .. Enumerable.Range(12, 8).SelectMany(t => Enumerable.Repeat((short)t, 100)),
            .. Enumerable.Range(30, 8).SelectMany(t => Enumerable.Repeat((short)t, 100)),
            .. Enumerable.Repeat((short)0, 200),
        ];
        Assert.Equal(expected, samples);
    }
}
