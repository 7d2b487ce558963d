using RecordKit.Internal;

namespace RecordKit.Tests.Encoding;

public class BitstreamTests
{
    [Fact]
    public void AnnexBBecomesLengthPrefixedAndIdrIsDetected()
    {
        // 4-byte and 3-byte start codes, and a trailing zero before the next start code.
        byte[] idrAccessUnit =
        [
            0, 0, 0, 1, 0x67, 0x42, 0x00, 0x1F,
            0, 0, 1, 0x68, 0xCE, 0x38, 0x80, 0,
            0, 0, 0, 1, 0x65, 0x88, 0x84, 0x00, 0x03, 0x01,
        ];
        byte[] avcc = H264BitstreamUtil.AnnexBToAvcC(idrAccessUnit);

        Assert.Equal(
            [
                0, 0, 0, 4, 0x67, 0x42, 0x00, 0x1F,
                0, 0, 0, 4, 0x68, 0xCE, 0x38, 0x80,
                0, 0, 0, 6, 0x65, 0x88, 0x84, 0x00, 0x03, 0x01,
            ],
            avcc);
        Assert.True(H264BitstreamUtil.AvcCHasIdr(avcc));
        Assert.False(H264BitstreamUtil.AvcCHasIdr(H264BitstreamUtil.AnnexBToAvcC([0, 0, 0, 1, 0x09, 0xF0, 0, 0, 0, 1, 0x41, 0x9A, 0x02])));

        byte[]? sps = null, pps = null;
        H264BitstreamUtil.ScanAnnexBForParamSets(idrAccessUnit, ref sps, ref pps);
        Assert.Equal([0x67, 0x42, 0x00, 0x1F], sps);
        Assert.Equal([0x68, 0xCE, 0x38, 0x80], pps);
    }

    [Fact]
    public void HevcIrapParameterSetsAndEmulationPrevention()
    {
        // NAL header type is bits 1-6 of the first byte: VPS 32, SPS 33, PPS 34, IDR_W_RADL 19, TRAIL_R 1.
        byte[] irap = [0, 0, 0, 1, 0x40, 0x01, 0x0C, 0, 0, 0, 1, 0x42, 0x01, 0x01, 0, 0, 1, 0x44, 0x01, 0xC1, 0, 0, 0, 1, 0x26, 0x01, 0xAF];
        byte[] hvcc = HevcBitstreamUtil.AnnexBToHvcc(irap);

        Assert.True(HevcBitstreamUtil.HevcHasIrap(hvcc));
        Assert.False(HevcBitstreamUtil.HevcHasIrap(HevcBitstreamUtil.AnnexBToHvcc([0, 0, 0, 1, 0x02, 0x01, 0xD0])));

        byte[]? vps = null, sps = null, pps = null;
        HevcBitstreamUtil.ScanAnnexBForParamSets(irap, ref vps, ref sps, ref pps);
        Assert.Equal([0x40, 0x01, 0x0C], vps);
        Assert.Equal([0x42, 0x01, 0x01], sps);
        Assert.Equal([0x44, 0x01, 0xC1], pps);

        Assert.Equal([0x42, 0x01, 0, 0, 0x01, 0, 0, 0x00, 0x03], HevcBitstreamUtil.StripEmulationPrevention([0x42, 0x01, 0, 0, 0x03, 0x01, 0, 0, 0x03, 0x00, 0x03]));
    }
}
