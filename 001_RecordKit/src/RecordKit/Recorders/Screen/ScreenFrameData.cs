/*
 * Holds one captured screen frame as init-only values: a byte buffer and its length, an optional
 * Media Foundation sample with a release callback, content size, timestamp and optional crop
 * region.
 */
using System;
using RecordKit.Internal.Interop;

namespace RecordKit.Recorders.Screen;

/// <summary>
/// 屏幕帧数据
/// </summary>
internal sealed class ScreenFrameData
{
    public byte[] FrameData { get; init; }
    public int FrameDataLength { get; init; }

    public IMFSample? Sample { get; init; }
    
    /// <summary>
    /// Both this and Sample are nullable, so either can be set without the other.
    /// </summary>
    public Action<IMFSample>? SampleRelease { get; init; }

    public Windows.Graphics.SizeInt32 ContentSize { get; init; }

    public TimeSpan SystemRelativeTime { get; init; }
    /// <summary>
    /// Null means no crop region was given.
    /// </summary>
    public CaptureRegion? CropRegion { get; init; }
}
