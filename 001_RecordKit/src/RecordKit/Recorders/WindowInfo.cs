namespace RecordKit.Recorders;

/// <summary>
/// The window a <see cref="CaptureSource.Window"/> records.
/// </summary>
public sealed record WindowInfo(nint Handle, string Title, string ProcessName);
