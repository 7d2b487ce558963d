namespace RecordKit.Internal;

/// <summary>HEVC counterparts of <see cref="H264BitstreamUtil"/>.</summary>
internal static class HevcBitstreamUtil
{
    private const int NalTypeVps = 32;
    private const int NalTypeSps = 33;
    private const int NalTypePps = 34;

    /// <summary>Rewrites an Annex B access unit with a 4-byte big-endian length before each NAL unit.</summary>
    public static byte[] AnnexBToHvcc(byte[] annexB) => H264BitstreamUtil.AnnexBToAvcC(annexB);

    /// <summary>True when the length-prefixed access unit holds an IRAP picture (NAL types 16-23: BLA, IDR, CRA).</summary>
    public static bool HevcHasIrap(byte[] hvcc)
    {
        foreach (var (offset, _) in H264BitstreamUtil.SplitLengthPrefixed(hvcc))
        {
            int type = NalType(hvcc[offset]);
            if (type is >= 16 and <= 23)
                return true;
        }
        return false;
    }

    /// <summary>Takes the first VPS, SPS and PPS NAL units (header included) found in the Annex B data, where not yet known.</summary>
    public static void ScanAnnexBForParamSets(byte[] annexB, ref byte[]? vps, ref byte[]? sps, ref byte[]? pps)
    {
        foreach (var (offset, length) in H264BitstreamUtil.SplitAnnexB(annexB))
        {
            switch (NalType(annexB[offset]))
            {
                case NalTypeVps: vps ??= annexB.AsSpan(offset, length).ToArray(); break;
                case NalTypeSps: sps ??= annexB.AsSpan(offset, length).ToArray(); break;
                case NalTypePps: pps ??= annexB.AsSpan(offset, length).ToArray(); break;
            }
        }
    }

    /// <summary>Drops the emulation-prevention byte (0x03) that follows every 00 00 pair, giving the RBSP.</summary>
    public static byte[] StripEmulationPrevention(byte[] nal)
    {
        var rbsp = new byte[nal.Length];
        int count = 0;
        int zeros = 0;
        foreach (byte b in nal)
        {
            if (zeros >= 2 && b == 0x03)
            {
                zeros = 0;
                continue;
            }
            zeros = b == 0 ? zeros + 1 : 0;
            rbsp[count++] = b;
        }
        Array.Resize(ref rbsp, count);
        return rbsp;
    }

    private static int NalType(byte header) => (header >> 1) & 0x3F;
}
