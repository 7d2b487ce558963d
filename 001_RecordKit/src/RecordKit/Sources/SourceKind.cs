namespace RecordKit.Sources;

/// <summary>A kind of source with a most-recently-used list in <see cref="RKUserPreferred"/>.</summary>
public enum SourceKind
{
    Camera,
    Microphone,
    Display,
}
