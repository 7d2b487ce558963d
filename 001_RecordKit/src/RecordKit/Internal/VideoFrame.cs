/*
 * Holds one video frame's data: a byte buffer with its used length, an optional IMFSample and a
 * system-relative time.
 */
using RecordKit.Internal.Interop;

namespace RecordKit.Internal;

internal sealed class VideoFrame
{
    public IMFSample? Sample                { get; init; }
    public Byte[]     FrameData             { get; init; } = null!;
    public Int32      FrameDataLength       { get; init; }
    public TimeSpan   SystemRelativeTime    { get; init; }
}
