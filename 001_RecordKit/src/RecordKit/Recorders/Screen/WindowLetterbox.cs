namespace RecordKit.Recorders.Screen;

/// <summary>
/// Places a window frame inside the fixed output size: aspect-fit and centred. Frame placement
/// and mouse-coordinate mapping both use it, so they agree.
/// </summary>
internal static class WindowLetterbox
{
    public static (int Width, int Height, int X, int Y) Fit(int srcWidth, int srcHeight, int dstWidth, int dstHeight)
    {
        // dstW/srcW <= dstH/srcH: the width binds, bars above and below.
        if ((long)dstWidth * srcHeight <= (long)dstHeight * srcWidth)
        {
            int height = (int)Math.Round((double)dstWidth * srcHeight / srcWidth);
            return (dstWidth, height, 0, (dstHeight - height) / 2);
        }

        int width = (int)Math.Round((double)dstHeight * srcWidth / srcHeight);
        return (width, dstHeight, (dstWidth - width) / 2, 0);
    }
}
