using RecordKit.Internal;

namespace RecordKit.Tests.Audio;

public class Pcm16ResamplerTests
{
    private static byte[] Pcm(params short[] samples) => samples.SelectMany(BitConverter.GetBytes).ToArray();

    private static short[] Samples(byte[] pcm)
        => Enumerable.Range(0, pcm.Length / 2).Select(i => BitConverter.ToInt16(pcm, i * 2)).ToArray();

    [Theory]
    // Stereo doubled: each channel is interpolated on its own, the last frame held.
    [InlineData(2.0, new short[] { 0, 0, 1000, -1000 }, new short[] { 0, 0, 500, -500, 1000, -1000, 1000, -1000 })]
    public void ResamplesEachChannelLinearly(double ratio, short[] input, short[] expected)
    {
        Assert.Equal(expected, Samples(Pcm16Resampler.Resample(Pcm(input), 2, ratio)));
    }
}
