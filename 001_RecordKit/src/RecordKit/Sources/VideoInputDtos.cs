using System;

namespace RecordKit.Sources;

/// <summary>
/// Thrown when another process (Zoom, Teams, Camera app, etc.) holds the
/// capture device.
/// </summary>
public sealed class CameraInUseException : Exception
{
    /// <summary>
    /// The message carries the device id, and the inner exception keeps the original failure.
    /// </summary>
    public CameraInUseException(string deviceId, Exception inner)
        : base($"Camera {deviceId} is in use by another process.", inner) { }
}

/// <summary>
/// Same shape as CameraInUseException but for a failed format probe.
/// </summary>
public sealed class CameraProbeFailedException : Exception
{
    public CameraProbeFailedException(string deviceId, Exception inner)
        : base($"Camera {deviceId} format probe failed.", inner) { }
}
