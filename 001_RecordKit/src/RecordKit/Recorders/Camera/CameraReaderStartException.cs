using Windows.Media.Capture.Frames;

namespace RecordKit.Recorders.Camera;

/// <summary>
/// <c>MediaFrameReader.Start()</c> reported a non-success status.<para/>
/// Construction also sets <see cref="Exception.HResult"/> from <see cref="Status"/> via
/// <see cref="CameraFailureCodes"/>.
/// </summary>
public sealed class CameraReaderStartException : Exception
{
    public CameraReaderStartException(MediaFrameReaderStartStatus status)
        : base($"Camera frame reader did not start: {status}")
    {
        Status = status;
        // Lets a caller that only sees the numeric HResult still tell the start statuses apart.
        HResult = (int)CameraFailureCodes.ForReaderStartStatus(status);
    }

    public MediaFrameReaderStartStatus Status { get; }
}
