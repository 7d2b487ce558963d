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
    DiskFull,
    ProcessingFailed,
}

public enum RecorderState
{
    Idle,
    Starting,
    Recording,
    Stopping,
    Aborted,
}
