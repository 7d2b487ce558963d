namespace RecordKit.Sources;

/// <summary>The capture stack a camera is recorded through.</summary>
public enum CameraBackend
{
    MediaFoundation,
    DirectShow,
}
