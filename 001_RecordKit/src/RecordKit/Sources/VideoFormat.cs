namespace RecordKit.Sources;

/// <summary>One format and frame-rate combination a camera offers.</summary>
public sealed record VideoFormat(int Width, int Height, string Subtype, uint FrameRateNumerator, uint FrameRateDenominator);
