using RecordKit.Internal.Interop;
using Windows.Graphics.Imaging;
using WinRT;

namespace RecordKit.Internal;

/// <summary>
/// Frame-buffer helpers shared by the camera and screen recorders: the one frame pool,
/// encode-size fitting, NV12 scaling and SoftwareBitmap copies into pooled arrays.
/// </summary>
internal static class FrameConverter
{
    /// <summary>The pool every recorder rents frame arrays from and returns them to.</summary>
    public static FrameBufferPool FramePool { get; } = new();

    public static void ReturnPooledArray(byte[] buffer) => FramePool.Return(buffer);

    /// <summary>Fits <paramref name="width"/>×<paramref name="height"/> into the box, keeping the aspect ratio; never upscales; even sizes.</summary>
    public static (int Width, int Height) ScaleToMaxDimensions(int width, int height, int maxWidth, int maxHeight)
    {
        double scale = Math.Min(1.0, Math.Min((double)maxWidth / width, (double)maxHeight / height));
        return (Even(width * scale), Even(height * scale));
    }

    /// <summary>Shrinks <paramref name="width"/>×<paramref name="height"/> to at most <paramref name="maxArea"/> pixels, keeping the aspect ratio; never upscales; even sizes.</summary>
    public static (int Width, int Height) ScaleToMaxArea(int width, int height, long maxArea)
    {
        double scale = Math.Min(1.0, Math.Sqrt((double)maxArea / ((long)width * height)));
        return (Even(width * scale), Even(height * scale));
    }

    private static int Even(double size) => Math.Max(2, (int)size & ~1);

    /// <summary>Nearest-neighbour scale of an NV12 frame: the Y plane, then the interleaved UV plane.</summary>
    public static void ScaleNv12(byte[] src, int srcWidth, int srcHeight, byte[] dst, int dstWidth, int dstHeight)
    {
        for (int y = 0; y < dstHeight; y++)
        {
            int srcRow = (int)((long)y * srcHeight / dstHeight) * srcWidth;
            int dstRow = y * dstWidth;
            for (int x = 0; x < dstWidth; x++)
                dst[dstRow + x] = src[srcRow + (int)((long)x * srcWidth / dstWidth)];
        }

        int srcUv = srcWidth * srcHeight;
        int dstUv = dstWidth * dstHeight;
        int srcPairs = srcWidth / 2, dstPairs = dstWidth / 2;
        int srcUvRows = srcHeight / 2, dstUvRows = dstHeight / 2;
        for (int y = 0; y < dstUvRows; y++)
        {
            int srcRow = srcUv + (int)((long)y * srcUvRows / dstUvRows) * srcWidth;
            int dstRow = dstUv + y * dstWidth;
            for (int x = 0; x < dstPairs; x++)
            {
                int s = srcRow + (int)((long)x * srcPairs / dstPairs) * 2;
                dst[dstRow + x * 2] = src[s];
                dst[dstRow + x * 2 + 1] = src[s + 1];
            }
        }
    }

    /// <summary>Copies an NV12 bitmap into a pooled array, tightly packed (width·height·3/2 bytes); null on failure.</summary>
    public static byte[]? CopySoftwareBitmapRawBytes(SoftwareBitmap bitmap)
    {
        int width = bitmap.PixelWidth, height = bitmap.PixelHeight;
        byte[] dst = FramePool.Rent(width * height * 3 / 2);
        try
        {
            using BitmapBuffer buffer = bitmap.LockBuffer(BitmapBufferAccessMode.Read);
            CopyPlanes(buffer, dst, [(0, width, height), (1, width, height / 2)]);
            return dst;
        }
        catch (Exception)
        {
            FramePool.Return(dst);
            return null;
        }
    }

    /// <summary>Copies a bitmap as BGRA8 (converting it first if needed) into a pooled array, tightly packed (width·height·4 bytes); null on failure.</summary>
    public static byte[]? ConvertSoftwareBitmapToBytes(SoftwareBitmap bitmap)
    {
        int width = bitmap.PixelWidth, height = bitmap.PixelHeight;
        byte[] dst = FramePool.Rent(width * height * 4);
        SoftwareBitmap? converted = null;
        try
        {
            SoftwareBitmap bgra = bitmap;
            if (bitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8)
                bgra = converted = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8);

            using BitmapBuffer buffer = bgra.LockBuffer(BitmapBufferAccessMode.Read);
            CopyPlanes(buffer, dst, [(0, width * 4, height)]);
            return dst;
        }
        catch (Exception)
        {
            FramePool.Return(dst);
            return null;
        }
        finally
        {
            converted?.Dispose();
        }
    }

    /// <summary>Copies each plane's rows (rowBytes each) one after another into <paramref name="dst"/>, dropping the stride padding.</summary>
    private static unsafe void CopyPlanes(BitmapBuffer buffer, byte[] dst, (int Plane, int RowBytes, int Rows)[] planes)
    {
        using var reference = buffer.CreateReference();
        reference.As<IMemoryBufferByteAccess>().GetBuffer(out byte* data, out uint capacity);

        int pos = 0;
        foreach (var (plane, rowBytes, rows) in planes)
        {
            BitmapPlaneDescription desc = buffer.GetPlaneDescription(plane);
            for (int row = 0; row < rows; row++)
            {
                long srcOffset = desc.StartIndex + (long)row * desc.Stride;
                if (srcOffset + rowBytes > capacity)
                    throw new InvalidOperationException("Bitmap plane exceeds its buffer");
                new ReadOnlySpan<byte>(data + srcOffset, rowBytes).CopyTo(dst.AsSpan(pos, rowBytes));
                pos += rowBytes;
            }
        }
    }
}
