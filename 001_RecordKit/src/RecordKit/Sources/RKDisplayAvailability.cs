namespace RecordKit.Sources;

/// <summary>Whether a display can be recorded right now.</summary>
public enum RKDisplayAvailability
{
    Available,
    NotConnected,
}
