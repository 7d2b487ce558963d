/*
 * Turns a parsed input-event dump into two gzip files in the upload directory. Mouse samples are
 * scaled to video pixels, repeated samples are collapsed, and the result is written as one JSON
 * array. Keyboard events are written as a header line followed by one JSON object per line.
 * Convert reads the dump once and hands the same array to both writers, so each output is filtered
 * only by its own mode. Both files are written even when a mode disables them, leaving an empty
 * array or a header-only file.
 */
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using RecordKit.Internal.Input;

namespace RecordKit.Recorders.Input;

internal static class RecordedMouseEventConverter
{
	public const string MouseEventsFileName = "mouseevents.json.gz";
	public const string KeypressesFileName = "keypresses.json.gz";

	/// <summary>
	/// Header line of the Windows keypresses schema.
	/// </summary>
	public const string KeypressesHeader = "{\"version\":2,\"platform\":\"windows\"}";

	/// <summary>
	/// Returns how many mouse and keyboard records were written, which can be fewer than the input
	/// events because other event kinds and repeated mouse samples are dropped.
	/// </summary>
	public static (int mouseCount, int keyCount) Convert(string inputJsonPath,
		int videoWidth, int videoHeight, string uploadDir,
		bool recordMouse = true,
		KeystrokeMode keystrokes = KeystrokeMode.AllKeys)
	{
		var rkEvents = ReadInputJson(inputJsonPath);
		var mouseCount = WriteMouseEvents(rkEvents, videoWidth, videoHeight, uploadDir, recordMouse);
		var keyCount = WriteKeypresses(rkEvents, uploadDir, keystrokes);
		return (mouseCount, keyCount);
	}

	/// <summary>
	/// Parses an rkinput JSON dump; a dump holding <c>null</c> yields no events.
	/// </summary>
	public static RKInputEvent[] ReadInputJson(string inputJsonPath) =>
		JsonSerializer.Deserialize<RKInputEvent[]>(File.ReadAllBytes(inputJsonPath))
			?? Array.Empty<RKInputEvent>();

	public static int WriteMouseEvents(RKInputEvent[] rkEvents, int videoWidth, int videoHeight,
		string uploadDir, bool recordMouse = true)
	{
		// With mouse recording off, an empty list is still serialized, so the file holds an empty
		// JSON array.
		var mouseEvents = recordMouse
			? ConvertMouseEvents(rkEvents, videoWidth, videoHeight)
			: new List<RecordedMouseEvent>();
		var json = JsonSerializer.SerializeToUtf8Bytes(mouseEvents);
		WriteGzip(Path.Combine(uploadDir, MouseEventsFileName), json);
		return mouseEvents.Count;
	}

	public static int WriteKeypresses(RKInputEvent[] rkEvents, string uploadDir, KeystrokeMode keystrokes)
	{
		// Any mode other than the two listed, including Off, yields no events, yet the header is
		// still written below.
		List<RecordedKeyboardEvent> keyboardEvents = keystrokes switch
		{
			KeystrokeMode.AllKeys => ConvertKeyboardEvents(rkEvents),
			KeystrokeMode.ShortcutsOnly => ConvertShortcutsOnlyKeyboardEvents(rkEvents),
			_ => new List<RecordedKeyboardEvent>(),
		};
		// Each event goes on its own line after the header, so readers can parse the file line by
		// line.
		var sb = new StringBuilder(KeypressesHeader).Append('\n');
		foreach (var ev in keyboardEvents)
			sb.Append(JsonSerializer.Serialize(ev)).Append('\n');
		WriteGzip(Path.Combine(uploadDir, KeypressesFileName), Encoding.UTF8.GetBytes(sb.ToString()));
		return keyboardEvents.Count;
	}

	/// <summary>Writes a keystroke file with the header and no events — "ran, no keys".</summary>
	public static void WriteEmptyKeypresses(string uploadDir) =>
		WriteKeypresses(Array.Empty<RKInputEvent>(), uploadDir, KeystrokeMode.Off);

	private static List<RecordedMouseEvent> ConvertMouseEvents(RKInputEvent[] rkEvents, int videoWidth, int videoHeight)
	{
		var result = new List<RecordedMouseEvent>(rkEvents.Length);
		RecordedMouseEvent? previous = null;

		foreach (var ev in rkEvents)
		{
			// Only mouse events are kept here; keyboard and other events are handled by the
			// keystroke writers.
			if (ev is not RKMouseEvent mouse) continue;
			var converted = FromRKMouseEvent(mouse, videoWidth, videoHeight);
			if (converted is null) continue;

			// Of a stretch of identical samples only the last one is kept.
			if (previous is not null && Differs(previous, converted))
				result.Add(previous);
			// A sample is held back until a different one arrives. For samples at (10,10), at
			// (10,10) later, then at (20,10), the second sample is added when the third differs,
			// and the third is added after the loop. Two records remain, and the first position
			// carries the later timestamp.
			previous = converted;
		}

		// The final held sample has no successor to trigger its addition, so it is added here.
		if (previous is not null) result.Add(previous);
		return result;
	}

	private static List<RecordedKeyboardEvent> ConvertKeyboardEvents(RKInputEvent[] rkEvents)
	{
		var result = new List<RecordedKeyboardEvent>();
		foreach (var ev in rkEvents)
		{
			// Key events and modifier changes keep their input order; other event kinds are
			// skipped.
			if (ev is RKKeyboardEvent key) result.Add(RecordedKeyboardEvent.From(key));
			else if (ev is RKInputModifiersChangedEvent changed) result.Add(RecordedKeyboardEvent.From(changed));
		}
		return result;
	}

	/// <summary>
	/// <see cref="KeystrokeMode.ShortcutsOnly"/>: key events and modifier changes pass
	/// through a <see cref="TypingModifiersFilter"/>, which drops typed text and the
	/// modifier state typing attached to it.
	/// </summary>
	private static List<RecordedKeyboardEvent> ConvertShortcutsOnlyKeyboardEvents(RKInputEvent[] rkEvents)
	{
		var filter = new TypingModifiersFilter();
		foreach (var ev in rkEvents)
		{
			switch (ev)
			{
				case RKKeyboardEvent key:
					filter.AddKey(RecordedKeyboardEvent.From(key));
					break;
				case RKInputModifiersChangedEvent changed:
					filter.AddModifiersChanged(RecordedKeyboardEvent.From(changed));
					break;
				// Typing reports produce no record of their own; they only mark the currently open
				// modifier press as typed inside the filter.
				case RKTypedWithModifiersEvent:
					filter.TypedWithModifiers();
					break;
			}
		}
		return filter.Finish();
	}

	private static RecordedMouseEvent? FromRKMouseEvent(RKMouseEvent ev, int videoWidth, int videoHeight)
	{
		var ms = RecordedKeyboardEvent.Milliseconds(ev.Time);
		// Negative millisecond values are clamped to zero.
		if (ms < 0) ms = 0;

		// A button is reported only while down or dragged; for other event types ButtonPressed is
		// null and IsLocalEvent is false.
		var isPressed = ev.MouseEventType is RKMouseEventType.Down or RKMouseEventType.Dragged;
		string? button = ev.Button switch
		{
			null => null,
			RKMouseButton.Primary => "left",
			RKMouseButton.Secondary => "right",
			_ => "other",
		};

		return new RecordedMouseEvent
		{
			Timestamp = ms,
			X = (int)(ev.X * videoWidth),
			Y = (int)(ev.Y * videoHeight),
			ButtonPressed = isPressed ? button : null,
			IsLocalEvent = isPressed && ev.TargetsCurrentProcess,
			Cursor = MapCursor(ev.CursorType),
		};
	}

	/// <summary>
	/// Unlisted cursor types fall back to "arrow".
	/// </summary>
	internal static string MapCursor(RKCursorType cursor) => cursor switch
	{
		RKCursorType.Custom => "custom",
		RKCursorType.Arrow => "arrow",
		RKCursorType.IBeam => "iBeam",
		RKCursorType.Crosshair => "crosshair",
		RKCursorType.ClosedHand => "closedHand",
		RKCursorType.OpenHand => "openHand",
		RKCursorType.PointingHand => "pointingHand",
		RKCursorType.ResizeLeft => "resizeLeft",
		RKCursorType.ResizeRight => "resizeRight",
		RKCursorType.ResizeLeftRight => "resizeLeftRight",
		RKCursorType.ResizeUp => "resizeUp",
		RKCursorType.ResizeDown => "resizeDown",
		RKCursorType.ResizeUpDown => "resizeUpDown",
		RKCursorType.DisappearingItem => "disappearingItem",
		RKCursorType.IBeamCursorForVerticalLayout => "iBeamCursorForVerticalLayout",
		RKCursorType.OperationNotAllowed => "operationNotAllowed",
		RKCursorType.DragLink => "dragLink",
		RKCursorType.DragCopy => "dragCopy",
		RKCursorType.ContextualMenu => "contextualMenu",
		RKCursorType.Wait => "wait",
		RKCursorType.AppStarting => "appStarting",
		RKCursorType.Help => "help",
		RKCursorType.SizeAll => "sizeAll",
		RKCursorType.ResizeNorthEastSouthWest => "resizeNorthEastSouthWest",
		RKCursorType.ResizeNorthWestSouthEast => "resizeNorthWestSouthEast",
		_ => "arrow",
	};

	/// <summary>
	/// Because cursor shape is ignored, a run of same-position samples keeps only the last sample's
	/// cursor.
	/// </summary>
	private static bool Differs(RecordedMouseEvent a, RecordedMouseEvent b)
	{
		// The cursor shape is deliberately not a reason to keep a sample.
		var motion = a.X != b.X || a.Y != b.Y || a.ButtonPressed != b.ButtonPressed;
		return motion || a.IsLocalEvent != b.IsLocalEvent;
	}

	private static void WriteGzip(string path, byte[] payload)
	{
		// FileMode.Create replaces any existing file. The gzip stream is disposed first, which
		// writes its trailer before the file stream closes.
		using var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
		using var gz = new GZipStream(fileStream, CompressionLevel.SmallestSize, leaveOpen: false);
		gz.Write(payload, 0, payload.Length);
	}
}
