using Microsoft.Extensions.Logging.Abstractions;
using RecordKit.Internal;

namespace RecordKit.Tests.Audio;

public class AudioGapFillerTests
{
    // One frame per millisecond, mono int16.
    private static readonly AudioFormat Format = new(1000, 1, 16);

    private static AudioBuffer Block(int startMs, int lengthMs, short value)
    {
        var pcm = new byte[lengthMs * 2];
        for (int i = 0; i < lengthMs; i++) BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), value);
        return new AudioBuffer(pcm, TimeSpan.FromMilliseconds(startMs), Format);
    }

    private static List<AudioBuffer> Run(params AudioBuffer[] input)
    {
        var filler = new AudioGapFiller(NullLogger.Instance);
        var output = new List<AudioBuffer>();
        foreach (var buffer in input) filler.Process(buffer, output.Add);
        return output;
    }

    private static (double StartMs, double LengthMs, short First) Describe(AudioBuffer b)
        => (b.PresentationTime.TotalMilliseconds, b.Duration.TotalMilliseconds, BitConverter.ToInt16(b.Pcm, 0));

    [Fact]
    public void ContiguousInputPassesThrough()
    {
        var output = Run(Block(0, 10, 1), Block(10, 10, 2));

        Assert.Equal([(0, 10, 1), (10, 10, 2)], output.Select(Describe));
    }

    [Fact]
    public void GapIsFilledWithSilence()
    {
        var output = Run(Block(0, 10, 1), Block(30, 10, 2));

        Assert.Equal([(0, 10, 1), (10, 20, 0), (30, 10, 2)], output.Select(Describe));
        Assert.All(output[1].Pcm, b => Assert.Equal(0, b));
    }

    [Fact]
    public void OverlapIsClippedBack()
    {
        var output = Run(Block(0, 10, 1), Block(0, 10, 2), Block(4, 16, 3));

        // The repeat lies wholly behind the stream and is dropped; the next loses its first 6 ms.
        Assert.Equal([(0, 10, 1), (10, 10, 3)], output.Select(Describe));
    }
}
