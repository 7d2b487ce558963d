namespace RecordKit;

/// <summary>
/// Per-kind default fps used when constructing an <see cref="RKAVRecorder"/> without an explicit
/// override: 30&#160;fps on hardware encoder; 20&#160;fps (camera) or 15&#160;fps (screen) on software encoder.
/// Pick-then-clamp in <see cref="EncoderCapability"/> handles devices/encoders that can't actually deliver these rates.
/// </summary>
public static class RKEncoderDefaults
{
    /// <summary>Default target fps for a camera video track when the encoder is hardware-backed.</summary>
    public const int CameraHardwareFps = 30;

    /// <summary>Default target fps for a camera video track when the encoder is software-backed.</summary>
    public const int CameraSoftwareFps = 20;

    /// <summary>Default target fps for a screen video track when the encoder is hardware-backed.</summary>
    public const int ScreenHardwareFps = 30;

    /// <summary>Default target fps for a screen video track when the encoder is software-backed.</summary>
    public const int ScreenSoftwareFps = 15;

    /// <summary>Returns the default target fps for a camera track given whether the chosen encoder is hardware-backed.</summary>
    public static int CameraFor(bool isHardwareEncoder) =>
        isHardwareEncoder ? CameraHardwareFps : CameraSoftwareFps;

    /// <summary>Returns the default target fps for a screen track given whether the chosen encoder is hardware-backed.</summary>
    public static int ScreenFor(bool isHardwareEncoder) =>
        isHardwareEncoder ? ScreenHardwareFps : ScreenSoftwareFps;
}
