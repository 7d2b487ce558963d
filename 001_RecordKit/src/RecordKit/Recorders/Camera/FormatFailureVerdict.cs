namespace RecordKit.Recorders.Camera;

/// <summary>What a failed capture says about the MJPG block (see <see cref="CameraFormatBlocklist.JudgeFailure"/>).</summary>
internal enum FormatFailureVerdict
{
    None,
    Block,
    Unblock,
}
