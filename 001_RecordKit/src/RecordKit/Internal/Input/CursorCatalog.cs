using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using RecordKit.Internal.Interop;

namespace RecordKit.Internal.Input;

internal sealed class CursorCatalog
{
    /// <summary>
    /// Per-cursor metadata persisted to cursors.json.
    /// </summary>
    public sealed class CursorMetadata
    {
        [JsonPropertyName("hotspotX")] public int HotspotX { get; set; }
        [JsonPropertyName("hotspotY")] public int HotspotY { get; set; }
        [JsonPropertyName("width")] public int Width { get; set; }
        [JsonPropertyName("height")] public int Height { get; set; }

        [JsonPropertyName("module"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Module { get; set; }

        [JsonPropertyName("resourceId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? ResourceId { get; set; }
    }

    private sealed class CatalogDocument
    {
        [JsonPropertyName("version")] public int Version { get; set; }

        [JsonPropertyName("cursors")]
        public Dictionary<string, CursorMetadata> Cursors { get; set; } = new();
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
    };

    /// <summary>
    /// Win32 BITMAPINFOHEADER is 40 bytes.
    /// </summary>
    private const int BitmapInfoHeaderSize = 40;

    /// <summary>SizeOf(RGBQUAD) = 4. wingdi.h declares RGBQUAD as 4 single-byte fields.</summary>
    private const int RgbquadSize = 4;

    private const uint DIB_RGB_COLORS = 0;

    private readonly object _lock = new();
    private readonly Dictionary<nint, string> _handleToSha = new();
    private readonly Dictionary<string, CursorMetadata> _catalog = new();
    private readonly ILogger _logger;
    private readonly string _outputDirectory;
    private readonly Action<string>? _onFileWritten;
    private readonly string _catalogPath;
    private readonly string _catalogTmpPath;
    private bool _published;

    public CursorCatalog(ILogger logger, string outputDirectory, Action<string>? onFileWritten)
    {
        _logger = logger;
        _outputDirectory = outputDirectory;
        _onFileWritten = onFileWritten;
        _catalogPath = Path.Combine(outputDirectory, "cursors.json");
        _catalogTmpPath = _catalogPath + ".tmp";
    }

    public int Count { get { lock (_lock) return _catalog.Count; } }

    public void EnsureIngested(IntPtr hCursor)
    {
        if (hCursor == IntPtr.Zero) return;
        lock (_lock)
        {
            if (_handleToSha.ContainsKey(hCursor)) return;
            try { IngestLocked(hCursor); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "CursorCatalog: failed to ingest hCursor=0x{H:X}", hCursor.ToInt64());
                _handleToSha[hCursor] = string.Empty;
            }
        }
    }

    public void Publish()
    {
        lock (_lock)
        {
            if (_published) return;
            _published = true;
            if (_catalog.Count > 0 && File.Exists(_catalogPath))
            {
                try { _onFileWritten?.Invoke(_catalogPath); }
                catch (Exception ex) { _logger.LogWarning(ex, "OnFileWritten threw for cursors.json"); }
            }
        }
    }

    private void IngestLocked(IntPtr hCursor)
    {
        // 1. Ask the cursor for its bitmap handles + hotspot.
        var iconInfo = new ICONINFOEXW { cbSize = Marshal.SizeOf<ICONINFOEXW>() };
        if (!InputHookInterop.GetIconInfoExW(hCursor, ref iconInfo))
            throw new InvalidOperationException($"GetIconInfoExW failed for hCursor=0x{hCursor.ToInt64():X}");

        try
        {
            // 2. Inspect the mask bitmap to learn geometry.
            var maskBmp = new BITMAP();
            if (InputHookInterop.GetObject(iconInfo.hbmMask, Marshal.SizeOf<BITMAP>(), ref maskBmp) == 0)
                throw new InvalidOperationException("GetObject(hbmMask) returned 0");

            var colorIsNone = iconInfo.hbmColor == IntPtr.Zero;
            var colorBmp = new BITMAP();
            if (!colorIsNone)
                if (InputHookInterop.GetObject(iconInfo.hbmColor, Marshal.SizeOf<BITMAP>(), ref colorBmp) == 0)
                    throw new InvalidOperationException("GetObject(hbmColor) returned 0");

            _logger.LogDebug(
                "CursorCatalog.Ingest: hbmMask {MW}x{MH} bpp={MBPP} stride={MS}; hbmColor={CC} {CW}x{CH} bpp={CBPP}",
                maskBmp.bmWidth, maskBmp.bmHeight, maskBmp.bmBitsPixel, maskBmp.bmWidthBytes,
                colorIsNone ? "(none)" : "set", colorBmp.bmWidth, colorBmp.bmHeight, colorBmp.bmBitsPixel);

            int cursorW, cursorH;
            if (colorIsNone)
            {
                // Monochrome AND/XOR cursor: mask is 2x as tall; top half = AND, bottom half = XOR.
                if ((maskBmp.bmHeight % 2) != 0)
                    throw new InvalidOperationException($"Monochrome cursor mask height {maskBmp.bmHeight} not divisible by 2");
                cursorW = maskBmp.bmWidth;
                cursorH = maskBmp.bmHeight / 2;
            }
            else
            {
                cursorW = colorBmp.bmWidth;
                cursorH = colorBmp.bmHeight;
                if (maskBmp.bmWidth != cursorW || maskBmp.bmHeight != cursorH)
                {
                    _logger.LogWarning(
                        "Cursor mask {MW}x{MH} differs from color {CW}x{CH}; alpha may be garbage",
                        maskBmp.bmWidth, maskBmp.bmHeight, cursorW, cursorH);
                }
            }

            // 3. Pull pixel data into managed buffers.
            byte[] composited;
            byte[] hashInput;
            if (colorIsNone)
            {
                // Read 2*H rows of 1bpp mask: AND band then XOR band. Do NOT collapse here;
                // CompositeMonochrome needs both bands and manages the final buffer itself.
                var maskBits = ReadOneBpp(iconInfo.hbmMask, cursorW, cursorH * 2);
                composited = CompositeMonochrome(maskBits, cursorW, cursorH);
                hashInput = maskBits;
            }
            else
            {
                var maskBits = ReadOneBpp(iconInfo.hbmMask, cursorW, cursorH);
                var colorBgra = ReadThirtyTwoBpp(iconInfo.hbmColor, cursorW, cursorH);
                composited = CompositeColor(maskBits, colorBgra, cursorW, cursorH);
                hashInput = new byte[maskBits.Length + colorBgra.Length];
                Buffer.BlockCopy(maskBits, 0, hashInput, 0, maskBits.Length);
                Buffer.BlockCopy(colorBgra, 0, hashInput, maskBits.Length, colorBgra.Length);
            }

            // 4. Hash pre-encode input and hotspot so cursors identical in both collapse to one PNG.
            var sha = ComputeSha1([.. hashInput, .. BitConverter.GetBytes(iconInfo.xHotspot), .. BitConverter.GetBytes(iconInfo.yHotspot)]);
            _handleToSha[hCursor] = sha;

            if (_catalog.ContainsKey(sha))
            {
                _logger.LogDebug(
                    "CursorCatalog: hCursor 0x{H:X} aliases existing sha {Sha}",
                    hCursor.ToInt64(), sha);
                return;
            }

            // 5. Encode + write PNG.
            var pngPath = Path.Combine(_outputDirectory, $"cursor-{sha}.png");
            PngWriter.WriteRgba(pngPath, composited, cursorW, cursorH);

            var meta = new CursorMetadata
            {
                HotspotX = iconInfo.xHotspot,
                HotspotY = iconInfo.yHotspot,
                Width = cursorW,
                Height = cursorH,
                Module = string.IsNullOrEmpty(iconInfo.szModName) ? null : iconInfo.szModName,
                ResourceId = iconInfo.wResID != 0 ? iconInfo.wResID : null,
            };
            _catalog[sha] = meta;
            FlushCatalogLocked();

            try { _onFileWritten?.Invoke(pngPath); }
            catch (Exception ex) { _logger.LogWarning(ex, "OnFileWritten threw for {Path}", pngPath); }

            _logger.LogInformation(
                "CursorCatalog: ingested sha={Sha} {W}x{H} hot=({HX},{HY}) module={Mod} resId={Res}",
                sha, cursorW, cursorH, iconInfo.xHotspot, iconInfo.yHotspot, meta.Module, meta.ResourceId);
        }
        finally
        {
            if (iconInfo.hbmMask != IntPtr.Zero) InputHookInterop.DeleteObject(iconInfo.hbmMask);
            if (iconInfo.hbmColor != IntPtr.Zero) InputHookInterop.DeleteObject(iconInfo.hbmColor);
        }
    }

    private static byte[] BuildBitmapInfo(int width, int height, ushort bitCount, int paletteEntries)
    {
        var info = new byte[BitmapInfoHeaderSize + paletteEntries * RgbquadSize];
        var span = info.AsSpan();
        BitConverter.GetBytes((uint)BitmapInfoHeaderSize).CopyTo(span[0..4]);
        BitConverter.GetBytes(width).CopyTo(span[4..8]);
        BitConverter.GetBytes(-height).CopyTo(span[8..12]);
        BitConverter.GetBytes((ushort)1).CopyTo(span[12..14]);
        BitConverter.GetBytes(bitCount).CopyTo(span[14..16]);
        BitConverter.GetBytes(0u).CopyTo(span[16..20]);
        return info;
    }

    private static byte[] ReadOneBpp(IntPtr hbm, int width, int height)
    {
        var stride = ((width + 31) / 32) * 4;
        var bits = new byte[stride * height];
        var bmi = BuildBitmapInfo(width, height, 1, paletteEntries: 2);

        var dc = InputHookInterop.GetDC(IntPtr.Zero);
        try
        {
            if (InputHookInterop.GetDIBits(dc, hbm, 0, (uint)height, bits, bmi, DIB_RGB_COLORS) == 0)
                throw new InvalidOperationException("GetDIBits(1bpp) returned 0");
        }
        finally { InputHookInterop.ReleaseDC(IntPtr.Zero, dc); }

        return bits;
    }

    private static byte[] ReadThirtyTwoBpp(IntPtr hbm, int width, int height)
    {
        var bytes = new byte[width * height * 4];
        var bmi = BuildBitmapInfo(width, height, 32, paletteEntries: 0);

        var dc = InputHookInterop.GetDC(IntPtr.Zero);
        try
        {
            if (InputHookInterop.GetDIBits(dc, hbm, 0, (uint)height, bytes, bmi, DIB_RGB_COLORS) == 0)
                throw new InvalidOperationException("GetDIBits(32bpp) returned 0");
        }
        finally { InputHookInterop.ReleaseDC(IntPtr.Zero, dc); }

        return bytes;
    }

    internal static byte[] CompositeColor(byte[] maskBits, byte[] colorBgra, int width, int height)
    {
        var stride = ((width + 31) / 32) * 4;
        var output = new byte[width * height * 4];
        // A color bitmap with any nonzero alpha carries its own alpha; otherwise the mask gives it.
        var hasAlpha = false;
        for (var i = 3; i < colorBgra.Length; i += 4) hasAlpha |= colorBgra[i] != 0;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var maskByte = maskBits[y * stride + (x >> 3)];
                var andBit = (maskByte >> (7 - (x & 7))) & 1;
                var pixelOffset = (y * width + x) * 4;
                output[pixelOffset + 0] = colorBgra[pixelOffset + 2]; // R
                output[pixelOffset + 1] = colorBgra[pixelOffset + 1]; // G
                output[pixelOffset + 2] = colorBgra[pixelOffset + 0]; // B
                output[pixelOffset + 3] = hasAlpha ? colorBgra[pixelOffset + 3] : (byte)(andBit == 0 ? 0xFF : 0x00);
            }
        }
        return output;
    }

    internal static byte[] CompositeMonochrome(byte[] maskBits, int width, int height)
    {
        var stride = ((width + 31) / 32) * 4;
        var output = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var andB = maskBits[y * stride + (x >> 3)];
                var xorB = maskBits[(y + height) * stride + (x >> 3)];
                var andBit = (andB >> (7 - (x & 7))) & 1;
                var xorBit = (xorB >> (7 - (x & 7))) & 1;
                var pixelOffset = (y * width + x) * 4;
                if (andBit == 0)
                {
                    // Opaque color (white if xorBit==1, black if xorBit==0)
                    var c = (byte)(xorBit == 1 ? 0xFF : 0x00);
                    output[pixelOffset + 0] = c;
                    output[pixelOffset + 1] = c;
                    output[pixelOffset + 2] = c;
                    output[pixelOffset + 3] = 0xFF;
                }
                else
                {
                    output[pixelOffset + 3] = 0x00; // Fully transparent
                }
            }
        }
        return output;
    }

    private static string ComputeSha1(byte[] data)
    {
        Span<byte> hash = stackalloc byte[20];
        SHA1.HashData(data, hash);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private void FlushCatalogLocked()
    {
        Directory.CreateDirectory(_outputDirectory);
        var doc = new CatalogDocument { Version = 1, Cursors = _catalog };
        var json = JsonSerializer.SerializeToUtf8Bytes(doc, JsonOptions);
        File.WriteAllBytes(_catalogTmpPath, json);
        File.Move(_catalogTmpPath, _catalogPath, overwrite: true);
    }
}
