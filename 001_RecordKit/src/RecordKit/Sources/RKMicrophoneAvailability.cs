namespace RecordKit.Sources;

/// <summary>Whether a microphone can be used right now.</summary>
public enum RKMicrophoneAvailability
{
    Available,
    NotConnected,
    AccessDenied,
    Disabled,
}
