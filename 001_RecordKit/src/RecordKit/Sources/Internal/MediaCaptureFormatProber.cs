using RecordKit.Recorders.Camera;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;

namespace RecordKit.Sources.Internal;

/// <summary>
/// Lists a camera's formats by opening it with MediaCapture and reading its VideoRecord stream properties.
/// </summary>
internal sealed class MediaCaptureFormatProber : IFormatProber
{
    private const string DShowIdPrefix = "dshow:";

    public async Task<IReadOnlyList<VideoFormat>> ProbeAsync(string deviceId, CancellationToken ct)
    {
        var capture = new MediaCapture();
        try
        {
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = deviceId,
                StreamingCaptureMode = StreamingCaptureMode.Video,
            }).AsTask(ct);

            var formats = new List<VideoFormat>();
            foreach (var properties in capture.VideoDeviceController.GetAvailableMediaStreamProperties(MediaStreamType.VideoRecord))
            {
                if (properties is not VideoEncodingProperties video) continue;
                var format = new VideoFormat((int)video.Width, (int)video.Height, video.Subtype,
                    video.FrameRate.Numerator, video.FrameRate.Denominator);
                if (!formats.Contains(format)) formats.Add(format);
            }
            return formats;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A DirectShow-only camera is not a MediaCapture device: its failure says nothing about it being busy.
            if (!deviceId.StartsWith(DShowIdPrefix, StringComparison.Ordinal)
                && CameraFailureCodes.IsBusyOrDenied(unchecked((uint)ex.HResult), ex.Message))
                throw new CameraInUseException(deviceId, ex);
            throw new CameraProbeFailedException(deviceId, ex);
        }
        finally
        {
            capture.Dispose();
        }
    }
}
