using System.Buffers.Binary;
using System.IO.Compression;
using RecordKit.Internal.Input;

namespace RecordKit.Tests.Input;

public class PngWriterTests
{
    [Fact]
    public void CursorPngDecodesToTheGivenPixels()
    {
        const int width = 3, height = 2;
        byte[] rgba =
        [
            255, 0, 0, 255,   0, 255, 0, 128,   0, 0, 255, 0,
            0, 0, 0, 255,     255, 255, 255, 255, 12, 34, 56, 78,
        ];
        var dir = Directory.CreateTempSubdirectory("rk-png-").FullName;
        try
        {
            // The name CursorCatalog gives a cursor image.
            var path = Path.Combine(dir, $"cursor-{new string('a', 40)}.png");
            PngWriter.WriteRgba(path, rgba, width, height);

            var png = File.ReadAllBytes(path);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);

            var chunks = new List<(string Type, byte[] Data)>();
            for (var pos = 8; pos < png.Length;)
            {
                var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(pos));
                var typeAndData = png.AsSpan(pos + 4, 4 + length);
                Assert.Equal(BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(pos + 8 + length)), Crc32(typeAndData));
                chunks.Add((System.Text.Encoding.ASCII.GetString(typeAndData[..4]), typeAndData[4..].ToArray()));
                pos += 12 + length;
            }

            Assert.Equal("IHDR", chunks[0].Type);
            Assert.Equal("IEND", chunks[^1].Type);
            var ihdr = chunks[0].Data;
            Assert.Equal((width, height), (BinaryPrimitives.ReadInt32BigEndian(ihdr), BinaryPrimitives.ReadInt32BigEndian(ihdr.AsSpan(4))));
            Assert.Equal(new byte[] { 8, 6, 0, 0, 0 }, ihdr[8..]);

            using var compressed = new MemoryStream(chunks.Where(c => c.Type == "IDAT").SelectMany(c => c.Data).ToArray());
            using var z = new ZLibStream(compressed, CompressionMode.Decompress);
            using var raw = new MemoryStream();
            z.CopyTo(raw);
            var scanlines = raw.ToArray();

            Assert.Equal(height * (1 + width * 4), scanlines.Length);
            var pixels = new List<byte>();
            for (var y = 0; y < height; y++)
            {
                var row = scanlines.AsSpan(y * (1 + width * 4), 1 + width * 4);
                Assert.Equal(0, row[0]); // filter type None
                pixels.AddRange(row[1..].ToArray());
            }
            Assert.Equal(rgba, pixels);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void MonochromeCursorTakesBlackWhiteAndTransparentFromItsMasks()
    {
        // One row of three pixels, AND band then XOR band (4-byte stride):
        // AND=0 XOR=0 is black, AND=0 XOR=1 white, AND=1 XOR=0 transparent.
        byte[] maskBits = [0x20, 0, 0, 0, 0x40, 0, 0, 0];

        Assert.Equal(
            new byte[] { 0, 0, 0, 255, 255, 255, 255, 255, 0, 0, 0, 0 },
            CursorCatalog.CompositeMonochrome(maskBits, 3, 1));
    }

    [Fact]
    public void ColorCursorKeepsItsAlphaAndFallsBackToTheMask()
    {
        byte[] opaqueMask = [0, 0, 0, 0];
        byte[] shadowed = [10, 20, 30, 255, 0, 0, 0, 64];   // BGRA, a soft shadow pixel
        Assert.Equal(new byte[] { 30, 20, 10, 255, 0, 0, 0, 64 }, CursorCatalog.CompositeColor(opaqueMask, shadowed, 2, 1));

        byte[] secondMasked = [0x40, 0, 0, 0];
        byte[] noAlpha = [10, 20, 30, 0, 0, 0, 0, 0];
        Assert.Equal(new byte[] { 30, 20, 10, 255, 0, 0, 0, 0 }, CursorCatalog.CompositeColor(secondMasked, noAlpha, 2, 1));
    }

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
