using System.Buffers.Binary;

namespace RecordKit.Tests.Encoding;

/// <summary>Just enough ISO BMFF reading for the muxer tests.</summary>
internal static class Mp4Boxes
{
    public static uint U32(byte[] d, int offset) => BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(offset));

    public static ulong U64(byte[] d, int offset) => BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan(offset));

    /// <summary>The boxes laid end to end in d[start..end): type, start offset, size.</summary>
    public static List<(string Type, int Start, int Size)> Children(byte[] d, int start = 0, int end = -1)
    {
        if (end < 0) end = d.Length;
        var boxes = new List<(string, int, int)>();
        for (int pos = start; pos + 8 <= end;)
        {
            int size = (int)U32(d, pos);
            boxes.Add((System.Text.Encoding.ASCII.GetString(d, pos + 4, 4), pos, size));
            pos += size;
        }
        return boxes;
    }

    /// <summary>Start offset of the box reached by following <paramref name="path"/> from the top level.</summary>
    public static int Find(byte[] d, params string[] path) => FindIn(d, 0, d.Length, path);

    /// <summary>As <see cref="Find"/>, starting from the boxes in d[start..end).</summary>
    public static int FindIn(byte[] d, int start, int end, params string[] path)
    {
        int found = -1;
        foreach (var type in path)
        {
            var box = Children(d, start, end).First(b => b.Type == type);
            found = box.Start;
            start = box.Start + 8;
            end = box.Start + box.Size;
        }
        return found;
    }

    /// <summary>Per-sample (duration, size, flags) of a trun that carries all three.</summary>
    public static List<(uint Duration, uint Size, uint Flags)> TrunSamples(byte[] d, int trun)
    {
        uint flags = U32(d, trun + 8) & 0xFFFFFF;
        Assert.Equal(0x701u, flags & 0x701);
        int count = (int)U32(d, trun + 12);
        int pos = trun + 20; // after the data_offset
        var samples = new List<(uint, uint, uint)>();
        for (int i = 0; i < count; i++, pos += 12)
            samples.Add((U32(d, pos), U32(d, pos + 4), U32(d, pos + 8)));
        return samples;
    }
}
