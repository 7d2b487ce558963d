/*
 * Declares the public recorder lifecycle states and the reasons a recording can be aborted.
 */
namespace RecordKit;

public enum AbortReason
{
    Failed,
    SourceDisconnected,
    SourceSizeChanged,
    HardwareEncoderStalled,
    CameraFailed,
    AudioFailed,
    InsufficientDiskSpace,
    ProcessingFailed,
    DiskFull,
}

public enum RecorderState
{
    Idle,
    Starting,
    Recording,
    Stopping,
    Aborted,
}
