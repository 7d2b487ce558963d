namespace RecordKit.Recorders;

/// <summary>
/// Crop rectangle relative to the display, in the units of RKDisplay.Bounds.
/// </summary>
public sealed record CaptureRegion(int X, int Y, int Width, int Height);
