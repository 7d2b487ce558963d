namespace RecordKit.Recorders.Camera;

/// <summary>The timeline stamped on camera frames when it is pinned instead of validated.</summary>
public enum CameraClockMode
{
    /// <summary>The device's own timestamps.</summary>
    DeviceSystemRelative,

    /// <summary>The tick at which each frame arrived.</summary>
    ArrivalTick,
}
