/*
 * Holds one mouse sample as it is serialized into the mouse-events JSON. The attributes fix the
 * JSON names, so renaming a property does not change the output.
 */
using System.Text.Json.Serialization;

namespace RecordKit.Recorders.Input;

internal sealed class RecordedMouseEvent
{
	[JsonPropertyName("timestamp")]
	public long Timestamp { get; set; }

	[JsonPropertyName("x")]
	public int X { get; set; }

	[JsonPropertyName("y")]
	public int Y { get; set; }

	[JsonPropertyName("buttonpressed")]
	public string? ButtonPressed { get; set; }

	[JsonPropertyName("islocalevent")]
	public bool IsLocalEvent { get; set; }

	[JsonPropertyName("cursor")]
	public string? Cursor { get; set; }
}
