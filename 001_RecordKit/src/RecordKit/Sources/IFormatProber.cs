namespace RecordKit.Sources;

/// <summary>Lists the formats a camera offers; see <see cref="CameraCapabilities"/>.</summary>
internal interface IFormatProber
{
    Task<IReadOnlyList<VideoFormat>> ProbeAsync(string deviceId, CancellationToken ct);
}
