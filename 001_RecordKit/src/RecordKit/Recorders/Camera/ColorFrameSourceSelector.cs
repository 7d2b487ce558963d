using Windows.Media.Capture;
using Windows.Media.Capture.Frames;

namespace RecordKit.Recorders.Camera;

/// <summary>
/// Picks the MediaFrameSource a recording reads from: a colour source of the preferred stream type, falling back
/// to any colour video source and then to any video source.
/// </summary>
internal static class ColorFrameSourceSelector
{
    /// <summary>Stream types a recording prefers, best first.</summary>
    internal static readonly MediaStreamType[] ForRecording = [MediaStreamType.VideoRecord, MediaStreamType.VideoPreview];

    /// <summary>The source to read from, or null when <paramref name="capture"/> exposes no video source at all.</summary>
    internal static MediaFrameSource? Find(MediaCapture capture, IReadOnlyList<MediaStreamType> streamTypes)
    {
        var sources = capture.FrameSources.Values.ToList();
        foreach (var streamType in streamTypes)
        {
            var match = sources.FirstOrDefault(s =>
                s.Info.SourceKind == MediaFrameSourceKind.Color && s.Info.MediaStreamType == streamType);
            if (match is not null) return match;
        }
        return sources.FirstOrDefault(s => IsColorVideo(s.Info.MediaStreamType, s.Info.SourceKind))
            ?? sources.FirstOrDefault(s => IsVideo(s.Info.MediaStreamType));
    }

    internal static bool IsColorVideo(MediaStreamType streamType, MediaFrameSourceKind kind) =>
        kind == MediaFrameSourceKind.Color && IsVideo(streamType);

    /// <summary>Every source <paramref name="capture"/> exposes, one line each: id, kind, stream type, subtype.</summary>
    internal static string DescribeAll(MediaCapture? capture)
    {
        if (capture is null) return "(no capture)";
        var lines = capture.FrameSources.Values
            .Select(s => $"{s.Info.Id}: {s.Info.SourceKind} {s.Info.MediaStreamType} {s.CurrentFormat?.Subtype}")
            .ToList();
        return lines.Count == 0 ? "(none)" : Environment.NewLine + string.Join(Environment.NewLine, lines);
    }

    private static bool IsVideo(MediaStreamType streamType) =>
        streamType is MediaStreamType.VideoRecord or MediaStreamType.VideoPreview;
}
