using Windows.Graphics.Imaging;

namespace RecordKit.Recorders.Camera;

/// <summary>
/// One video frame with its timing and dimensions.
/// </summary>
public sealed class CameraFrameData
{
    /// <summary>
    /// Always set, because a frame is never built without its bitmap.
    /// </summary>
    public required SoftwareBitmap SoftwareBitmap { get; init; }
    public TimeSpan SystemRelativeTime { get; init; }
    public TimeSpan Duration { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
}
