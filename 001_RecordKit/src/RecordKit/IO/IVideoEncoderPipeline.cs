/*
 * Declares the public contract for a video encoder pipeline: async initialization with a bitrate,
 * frame writes from byte buffers or Media Foundation samples, async finalization, frame counters,
 * and failure and end events.
 */
using RecordKit.Internal.Interop;

namespace RecordKit.Internal;

/// <summary>
/// Lists the reasons that callers pass to EndRecording.
/// </summary>
public enum RecordingEndReason
{
    SourceDisconnected,
    SourceSizeChanged,
    ProcessingFailed,
}

public interface IVideoEncoderPipeline : IDisposable
{
    Task InitializeAsync(uint bitrate);

    bool WriteFrame(byte[] data, int dataLength, long timestampTicks, bool returnAfterUse = true, Action? onConsumed = null);

    bool WriteFrame(IMFSample sample, long timestampTicks, Action<IMFSample>? onRelease = null);

    Task FinalizeAsync();

    void EndRecording(RecordingEndReason reason, string? detail = null);

    bool IsHardwareEncoder { get; }

    int SampleCount { get; }

    int DroppedFrames { get; }

    bool CanAcceptFrame { get; }

    event EventHandler<RecordingFailedEventArgs> RecordingFailed;

    event EventHandler<RecordingEndedEventArgs> RecordingEnded;
}
