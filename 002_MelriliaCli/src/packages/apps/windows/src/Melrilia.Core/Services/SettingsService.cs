using System.Text.Json;
using System.Text.Json.Nodes;
using RecordKit.Sources;

namespace Melrilia.Core.Services;

/// <summary>
/// The app's settings: one JSON object in LocalApplicationData/Melrilia/settings.json,
/// read and written by <c>melrilia config</c>. It also keeps RecordKit's recently used sources.
/// </summary>
public sealed class SettingsService : IPreferenceStore
{
    private const string RecentCamerasKey = "recentcameras";
    private const string RecentMicrophonesKey = "recentmicrophones";
    private const string RecentDisplaysKey = "recentdisplays";

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    // camelCase: recentdisplays holds [{"id": ..., "serialNumber": ...}].
    private static readonly JsonSerializerOptions PreferenceOptions = new(JsonSerializerDefaults.Web);

    public SettingsService(string? filePath = null)
    {
        FilePath = filePath ?? DefaultFilePath;
    }

    public static string DefaultFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melrilia", "settings.json");

    public string FilePath { get; }

    public string? Get(string key) => Load()[key] is JsonNode node
        ? node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString()
        : null;

    public void Set(string key, JsonNode? value)
    {
        var settings = Load();
        settings[key] = value;
        Save(settings);
    }

    public void Delete(string key)
    {
        var settings = Load();
        if (settings.Remove(key))
            Save(settings);
    }

    public void Reset()
    {
        // File.Delete throws when the folder itself is missing.
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }

    public IReadOnlyList<string>? ReadCameraIds() => ReadPreference<List<string>>(RecentCamerasKey);

    public void WriteCameraIds(IReadOnlyList<string> ids) => WritePreference(RecentCamerasKey, ids);

    public IReadOnlyList<string>? ReadMicrophoneIds() => ReadPreference<List<string>>(RecentMicrophonesKey);

    public void WriteMicrophoneIds(IReadOnlyList<string> ids) => WritePreference(RecentMicrophonesKey, ids);

    public IReadOnlyList<DisplayPreference>? ReadDisplayPreferences() => ReadPreference<List<DisplayPreference>>(RecentDisplaysKey);

    public void WriteDisplayPreferences(IReadOnlyList<DisplayPreference> prefs) => WritePreference(RecentDisplaysKey, prefs);

    /// <summary>
    /// Runs <c>melrilia config &lt;verb&gt; [key] [value]</c>. <paramref name="commandLine"/> is
    /// <see cref="Environment.GetCommandLineArgs"/>, whose item 0 is the program itself.
    /// Returns what to print, or null for a malformed call (the caller prints the usage).
    /// </summary>
    public static string? HandleConfigCommand(string[] commandLine)
    {
        var args = commandLine.Skip(1).ToArray();
        if (args.Length < 2 || args[0] != "config")
            return null;

        var settings = new SettingsService();
        switch (args[1], args.Length)
        {
            case ("list", 2):
                return string.Join(Environment.NewLine, settings.Load()
                    .OrderBy(p => p.Key, StringComparer.Ordinal)
                    .Select(p => $"{p.Key}={settings.Get(p.Key)}"));
            case ("get", 3):
                return settings.Get(args[2]) ?? "";
            case ("set", 4):
                settings.Set(args[2], args[3]);
                return $"{args[2]}={args[3]}";
            case ("delete", 3):
                settings.Delete(args[2]);
                return args[2];
            case ("reset", 2):
                settings.Reset();
                return settings.FilePath;
            case ("path", 2):
                return settings.FilePath;
            default:
                return null;
        }
    }

    private T? ReadPreference<T>(string key) where T : class =>
        Load()[key]?.Deserialize<T>(PreferenceOptions);

    private void WritePreference<T>(string key, T value) =>
        Set(key, JsonSerializer.SerializeToNode(value, PreferenceOptions));

    private JsonObject Load() => File.Exists(FilePath)
        ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject()
        : new JsonObject();

    private void Save(JsonObject settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, settings.ToJsonString(WriteOptions));
    }
}
