namespace RecordKit.Recorders.Camera;

/// <summary>What applying a <see cref="FormatFailureVerdict"/> did to the camera (see <see cref="CameraFormatBlocklist.Apply"/>).</summary>
internal enum FormatFailureOutcome
{
    None,
    Strike,
    Blocked,
    Unblocked,
}
