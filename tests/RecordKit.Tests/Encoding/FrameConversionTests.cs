using RecordKit.Internal;

namespace RecordKit.Tests.Encoding;

public class FrameConversionTests
{
    [Theory]
    [InlineData(1920, 1080, 1280, 720, 1280, 720)]
    [InlineData(640, 480, 1280, 720, 640, 480)] // never upscales
    [InlineData(1080, 1920, 1280, 720, 404, 720)] // portrait fits the height; odd width rounds down to even
    public void ScaleToMaxDimensionsFitsTheBox(int w, int h, int maxW, int maxH, int expectedW, int expectedH)
    {
        Assert.Equal((expectedW, expectedH), FrameConverter.ScaleToMaxDimensions(w, h, maxW, maxH));
    }

    [Theory]
    [InlineData(3840, 2160, 1920 * 1080, 1920, 1080)]
    [InlineData(1280, 720, 1920 * 1080, 1280, 720)] // never upscales
    public void ScaleToMaxAreaKeepsWithinTheArea(int w, int h, long maxArea, int expectedW, int expectedH)
    {
        var (width, height) = FrameConverter.ScaleToMaxArea(w, h, maxArea);

        Assert.Equal((expectedW, expectedH), (width, height));
    }

    [Fact]
    public void ScaleNv12HalvesBothPlanes()
    {
        // 4x4 luma numbered 0..15, then 2 rows of interleaved UV pairs for the 2x2 chroma grid.
        byte[] src = [.. Enumerable.Range(0, 16).Select(i => (byte)i), 100, 200, 101, 201, 102, 202, 103, 203];
        var dst = new byte[2 * 2 * 3 / 2];

        FrameConverter.ScaleNv12(src, 4, 4, dst, 2, 2);

        Assert.Equal([0, 2, 8, 10, 100, 200], dst);
    }

    [Fact]
    public void BgraToNv12UsesBt709LimitedRangeAndScales()
    {
        // 8x4 BGRA: left half red, right half white; scaled to 4x2.
        byte[] red = [0, 0, 255, 255], white = [255, 255, 255, 255];
        byte[] bgra = [.. Enumerable.Range(0, 8 * 4).SelectMany(i => i % 8 < 4 ? red : white)];
        var nv12 = new byte[4 * 2 * 3 / 2];

        H264BitstreamUtil.BgraToNv12(bgra, bgra.Length, nv12, 8, 4, 4, 2);

        // Y: red 63, white 235; one chroma row of (U, V) pairs: red (102, 240), white (128, 128).
        Assert.Equal([63, 63, 235, 235, 63, 63, 235, 235, 102, 240, 128, 128], nv12);
    }
}
