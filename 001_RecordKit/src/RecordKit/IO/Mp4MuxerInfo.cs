/*
 * Holds a constant encoder name string exposed for MP4 muxer use.
 */
namespace RecordKit.Internal;

internal static class Mp4MuxerInfo
{
    public const string EncoderName = "Melrilia for Windows / DirectMft";
}
