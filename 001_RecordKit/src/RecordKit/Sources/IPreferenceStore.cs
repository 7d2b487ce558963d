namespace RecordKit.Sources;

/// <summary>
/// Where <see cref="RKUserPreferred"/> keeps its most-recently-used lists. A read returns null
/// when nothing was ever stored.
/// </summary>
public interface IPreferenceStore
{
    IReadOnlyList<string>? ReadCameraIds();
    void WriteCameraIds(IReadOnlyList<string> ids);
    IReadOnlyList<string>? ReadMicrophoneIds();
    void WriteMicrophoneIds(IReadOnlyList<string> ids);
    IReadOnlyList<DisplayPreference>? ReadDisplayPreferences();
    void WriteDisplayPreferences(IReadOnlyList<DisplayPreference> prefs);
}
