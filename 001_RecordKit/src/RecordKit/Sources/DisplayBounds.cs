/*
 * Position and pixel size of one display, from DisplayArea.OuterBounds.
 */
namespace RecordKit.Sources;

public readonly record struct DisplayBounds(int X, int Y, int Width, int Height);
