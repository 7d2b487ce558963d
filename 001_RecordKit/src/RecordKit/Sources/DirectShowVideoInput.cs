namespace RecordKit.Sources;

/// <summary>
/// One video capture device enumerated via DirectShow.
/// </summary>
public sealed record DirectShowVideoInput(
    string Name,
    string MonikerName,
    string DevicePath);
