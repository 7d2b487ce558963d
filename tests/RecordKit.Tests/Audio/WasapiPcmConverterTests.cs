using RecordKit.Internal.Interop;

namespace RecordKit.Tests.Audio;

public class WasapiPcmConverterTests
{
    private static short[] Samples(byte[] pcm)
        => Enumerable.Range(0, pcm.Length / 2).Select(i => BitConverter.ToInt16(pcm, i * 2)).ToArray();

    [Fact]
    public void Float32BecomesClampedInt16OfTheFirstChannels()
    {
        // Three channels per frame; the third must be dropped.
        float[] frames = [0.5f, -0.5f, 0.9f, 1.5f, -2.0f, 0.9f, 1.0f, -1.0f, 0.9f];
        var bytes = frames.SelectMany(BitConverter.GetBytes).ToArray();

        var result = WasapiPcmConverter.ExtractChannelsFloat32ToInt16(bytes, 3, 3, 2);

        Assert.Equal([16383, -16383, 32767, -32767, 32767, -32767], Samples(result));
    }

    [Fact]
    public void Int16KeepsTheFirstChannels()
    {
        short[] frames = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12];
        var bytes = frames.SelectMany(BitConverter.GetBytes).ToArray();

        // Two frames of 6 channels (5.1) down to the left channel.
        var result = WasapiPcmConverter.ExtractChannelsInt16(bytes, 2, 6, 1);

        Assert.Equal([1, 7], Samples(result));
    }
}
