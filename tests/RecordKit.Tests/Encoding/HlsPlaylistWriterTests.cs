using System.Globalization;
using Microsoft.Extensions.Logging.Abstractions;
using RecordKit.Internal;

namespace RecordKit.Tests.Encoding;

public class HlsPlaylistWriterTests
{
    [Fact]
    public void WritesVodPlaylistOverTheInitSegment()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // decimal comma must not leak in
        try
        {
            string playlist = HlsPlaylistWriter.Generate(
                [("audio-0000.m4s", 2.0053333333), ("audio-0001.m4s", 2.0), ("audio-0002.m4s", 0.5)],
                "audio-init.mp4",
                NullLogger.Instance);

            Assert.Equal(
                "#EXTM3U\n" +
                "#EXT-X-VERSION:7\n" +
                "#EXT-X-TARGETDURATION:3\n" +
                "#EXT-X-MEDIA-SEQUENCE:0\n" +
                "#EXT-X-PLAYLIST-TYPE:VOD\n" +
                "#EXT-X-MAP:URI=\"audio-init.mp4\"\n" +
                "#EXTINF:2.005333,\naudio-0000.m4s\n" +
                "#EXTINF:2.000,\naudio-0001.m4s\n" +
                "#EXTINF:0.500,\naudio-0002.m4s\n" +
                "#EXT-X-ENDLIST\n",
                playlist);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
