using System.Text.Json.Serialization;
using RecordKit.Internal.Input;

namespace RecordKit.Recorders.Input;

/// <summary>
/// One line of keypresses.json.gz.
/// </summary>
internal sealed class RecordedKeyboardEvent
{
    [JsonPropertyName("timestamp")]
    public long Timestamp { get; set; }

    /// <summary>"down", "up" or "modifiersChanged".</summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("keyType"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RKKeyboardKeyType? KeyType { get; set; }

    [JsonPropertyName("characters"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Characters { get; set; }

    [JsonPropertyName("modifiers")]
    public RKInputModifier[] Modifiers { get; set; } = [];

    public static RecordedKeyboardEvent From(RKKeyboardEvent e) => new()
    {
        Timestamp = Milliseconds(e.Time),
        Type = e.KeyboardEventType == RKKeyboardEventType.Down ? "down" : "up",
        KeyType = e.KeyType,
        Characters = e.Characters,
        Modifiers = e.Modifiers,
    };

    public static RecordedKeyboardEvent From(RKInputModifiersChangedEvent e) => new()
    {
        Timestamp = Milliseconds(e.Time),
        Type = "modifiersChanged",
        Modifiers = e.Modifiers,
    };

    public static long Milliseconds(double seconds) => (long)Math.Round(seconds * 1000.0);
}
