using RecordKit.Sources;
using Windows.Media.Capture;

namespace RecordKit.Recorders.Camera;

/// <summary>
/// A camera capture that raises frames: <see cref="CameraFrameSource"/> over MediaFrameReader, or
/// <see cref="DirectShowFrameSource"/> over a DirectShow graph.
/// </summary>
internal interface IVideoFrameSource
{
    (int Width, int Height) Resolution { get; }
    bool IsCapturing { get; }

    event EventHandler<CameraFrameData>? FrameCaptured;
    event EventHandler<Exception>? CaptureFailed;

    Task StartCaptureAsync(RKCamera camera, QualityLevel quality, MediaCapture? sharedMediaCapture = null);
    Task StopCaptureAsync();
}
