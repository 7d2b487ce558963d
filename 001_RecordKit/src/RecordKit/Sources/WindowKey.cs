namespace RecordKit.Sources;

/// <summary>Identifies a top-level window by its handle.</summary>
public readonly record struct WindowKey(nint Handle);
