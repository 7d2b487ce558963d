namespace RecordKit.Recorders.Camera;

/// <summary>Why a recorder reported a stall.</summary>
public enum StallReason
{
    FirstSegmentTimeout,
    SegmentGapTimeout,
    MediaCaptureFailed,
    HardwareEncoderStalled,
}
