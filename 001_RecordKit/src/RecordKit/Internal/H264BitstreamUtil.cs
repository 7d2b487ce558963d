using System.Buffers.Binary;

namespace RecordKit.Internal;

/// <summary>
/// H.264 helpers for the encoders: Annex B to MP4 length-prefixed samples, IDR detection,
/// parameter-set extraction, and the BGRA to NV12 conversion that feeds the software path.
/// </summary>
internal static class H264BitstreamUtil
{
    private const int NalTypeIdr = 5;
    private const int NalTypeSps = 7;
    private const int NalTypePps = 8;

    // BT.709 limited range (Y 16..235, Cb/Cr 16..240), 16.16 fixed point. The chroma rows sum
    // to zero so that greys map to exactly 128.
    private const int YR = 11966, YG = 40254, YB = 4064;
    private const int UR = -6596, UG = -22188, UB = 28784;
    private const int VR = 28784, VG = -26145, VB = -2639;

    /// <summary>Rewrites an Annex B access unit with a 4-byte big-endian length before each NAL unit.</summary>
    public static byte[] AnnexBToAvcC(byte[] annexB)
    {
        var nals = SplitAnnexB(annexB);
        int total = 0;
        foreach (var (_, length) in nals)
            total += 4 + length;

        var avcc = new byte[total];
        int pos = 0;
        foreach (var (offset, length) in nals)
        {
            BinaryPrimitives.WriteUInt32BigEndian(avcc.AsSpan(pos), (uint)length);
            Buffer.BlockCopy(annexB, offset, avcc, pos + 4, length);
            pos += 4 + length;
        }
        return avcc;
    }

    /// <summary>True when the length-prefixed access unit holds an IDR slice.</summary>
    public static bool AvcCHasIdr(byte[] avcc)
    {
        foreach (var (offset, _) in SplitLengthPrefixed(avcc))
        {
            if ((avcc[offset] & 0x1F) == NalTypeIdr)
                return true;
        }
        return false;
    }

    /// <summary>Takes the first SPS and PPS NAL units (header byte included) found in the Annex B data, where not yet known.</summary>
    public static void ScanAnnexBForParamSets(byte[] annexB, ref byte[]? sps, ref byte[]? pps)
    {
        foreach (var (offset, length) in SplitAnnexB(annexB))
        {
            int type = annexB[offset] & 0x1F;
            if (type == NalTypeSps)
                sps ??= annexB.AsSpan(offset, length).ToArray();
            else if (type == NalTypePps)
                pps ??= annexB.AsSpan(offset, length).ToArray();
        }
    }

    /// <summary>
    /// Converts tightly packed BGRA (<paramref name="bgraLength"/> bytes over <paramref name="srcH"/> rows)
    /// to NV12 of <paramref name="dstW"/>×<paramref name="dstH"/>, BT.709 limited range, scaling with
    /// nearest-neighbour sampling when the sizes differ. Each chroma sample averages its 2×2 luma block.
    /// </summary>
    public static void BgraToNv12(byte[] bgra, int bgraLength, byte[] nv12, int srcW, int srcH, int dstW, int dstH)
    {
        int stride = bgraLength / srcH;
        var srcX = new int[dstW];
        for (int x = 0; x < dstW; x++)
            srcX[x] = (int)((long)x * srcW / dstW) * 4;

        int uvBase = dstW * dstH;
        for (int y = 0; y < dstH; y += 2)
        {
            int row0 = (int)((long)y * srcH / dstH) * stride;
            int row1 = (int)((long)Math.Min(y + 1, dstH - 1) * srcH / dstH) * stride;
            int yOut0 = y * dstW;
            int yOut1 = Math.Min(y + 1, dstH - 1) * dstW;
            int uvOut = uvBase + (y / 2) * dstW;

            for (int x = 0; x < dstW; x += 2)
            {
                int x1 = x + 1 < dstW ? x + 1 : x;
                int p00 = row0 + srcX[x], p01 = row0 + srcX[x1];
                int p10 = row1 + srcX[x], p11 = row1 + srcX[x1];

                nv12[yOut0 + x] = Luma(bgra, p00);
                nv12[yOut0 + x1] = Luma(bgra, p01);
                nv12[yOut1 + x] = Luma(bgra, p10);
                nv12[yOut1 + x1] = Luma(bgra, p11);

                int b = (bgra[p00] + bgra[p01] + bgra[p10] + bgra[p11] + 2) >> 2;
                int g = (bgra[p00 + 1] + bgra[p01 + 1] + bgra[p10 + 1] + bgra[p11 + 1] + 2) >> 2;
                int r = (bgra[p00 + 2] + bgra[p01 + 2] + bgra[p10 + 2] + bgra[p11 + 2] + 2) >> 2;
                nv12[uvOut + x] = (byte)(((UR * r + UG * g + UB * b + 32768) >> 16) + 128);
                if (x + 1 < dstW)
                    nv12[uvOut + x + 1] = (byte)(((VR * r + VG * g + VB * b + 32768) >> 16) + 128);
            }
        }
    }

    private static byte Luma(byte[] bgra, int p) =>
        (byte)(((YR * bgra[p + 2] + YG * bgra[p + 1] + YB * bgra[p] + 32768) >> 16) + 16);

    /// <summary>
    /// (offset, length) of every NAL unit in Annex B data. A NAL unit runs from after its
    /// 00 00 01 start code to the next start code, less trailing zero bytes (the leading zero of a
    /// 4-byte start code).
    /// </summary>
    internal static List<(int Offset, int Length)> SplitAnnexB(byte[] data)
    {
        var nals = new List<(int, int)>();
        int start = -1;
        int i = 0;
        while (i + 2 < data.Length)
        {
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
            {
                if (start >= 0)
                    AddNal(nals, data, start, i);
                i += 3;
                start = i;
            }
            else
            {
                i++;
            }
        }
        if (start >= 0)
            AddNal(nals, data, start, data.Length);
        return nals;
    }

    private static void AddNal(List<(int, int)> nals, byte[] data, int start, int end)
    {
        while (end > start && data[end - 1] == 0)
            end--;
        if (end > start)
            nals.Add((start, end - start));
    }

    /// <summary>(offset, length) of every NAL unit in 4-byte length-prefixed data.</summary>
    internal static List<(int Offset, int Length)> SplitLengthPrefixed(byte[] data)
    {
        var nals = new List<(int, int)>();
        int pos = 0;
        while (pos + 4 <= data.Length)
        {
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos));
            pos += 4;
            if (length <= 0 || length > data.Length - pos)
                break;
            nals.Add((pos, length));
            pos += length;
        }
        return nals;
    }
}
