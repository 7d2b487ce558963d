using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace RecordKit.Internal;

/// <summary>
/// Writes a VOD HLS media playlist for fragmented MP4 segments: one init segment
/// (<c>#EXT-X-MAP</c>) and the media segments in order, all named relative to the playlist.
/// </summary>
internal static class HlsPlaylistWriter
{
    public static string Generate(IReadOnlyList<(string FileName, double Duration)> segments, string initFileName, ILogger logger)
    {
        double maxDuration = 0;
        foreach (var (_, duration) in segments)
            maxDuration = Math.Max(maxDuration, duration);
        int targetDuration = (int)Math.Ceiling(maxDuration);

        var sb = new StringBuilder();
        sb.Append("#EXTM3U\n");
        sb.Append("#EXT-X-VERSION:7\n");
        sb.Append(CultureInfo.InvariantCulture, $"#EXT-X-TARGETDURATION:{targetDuration}\n");
        sb.Append("#EXT-X-MEDIA-SEQUENCE:0\n");
        sb.Append("#EXT-X-PLAYLIST-TYPE:VOD\n");
        sb.Append(CultureInfo.InvariantCulture, $"#EXT-X-MAP:URI=\"{initFileName}\"\n");
        foreach (var (fileName, duration) in segments)
        {
            sb.Append(CultureInfo.InvariantCulture, $"#EXTINF:{duration:0.000###},\n");
            sb.Append(fileName).Append('\n');
        }
        sb.Append("#EXT-X-ENDLIST\n");

        logger.LogDebug("HLS playlist: {Count} segments, target duration {Target}s", segments.Count, targetDuration);
        return sb.ToString();
    }
}
