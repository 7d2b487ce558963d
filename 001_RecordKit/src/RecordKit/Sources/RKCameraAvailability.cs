namespace RecordKit.Sources;

/// <summary>Whether a camera can be used right now.</summary>
public enum RKCameraAvailability
{
    Available,
    NotConnected,
    AccessDenied,
    /// <summary>Another app holds the camera exclusively.</summary>
    InUseExclusive,
}
