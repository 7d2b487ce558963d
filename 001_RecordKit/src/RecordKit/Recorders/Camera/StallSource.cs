namespace RecordKit.Recorders.Camera;

/// <summary>Which recorder reported a stall.</summary>
public enum StallSource
{
    Camera,
    Screen,
}
