namespace RecordKit.Recorders.Camera;

/// <summary>
/// The capture source is bound but is not delivering any video.
/// </summary>
public sealed class CameraNotStreamingException : Exception
{
    /// <summary>
    /// Build retries only on this exception type. Every other exception ends the build immediately.
    /// </summary>
    public CameraNotStreamingException(string message) : base(message) { }
}
