namespace RecordKit;

/// <summary>Recording quality: picks the camera capture size and the largest encode size.</summary>
public enum QualityLevel
{
    Low,
    Medium,
    High,
}

public static class QualityLevelExtensions
{
    /// <summary>The camera size to request; the encode size must fit this box.</summary>
    public static (int Width, int Height) GetCameraResolution(this QualityLevel quality) => quality switch
    {
        QualityLevel.Low => (640, 360),
        QualityLevel.High => (1920, 1080),
        _ => (1280, 720),
    };

    /// <summary>Width × height is the largest screen encode area.</summary>
    public static (int Width, int Height) GetScreenResolution(this QualityLevel quality) => quality switch
    {
        QualityLevel.Low => (1280, 720),
        QualityLevel.High => (2560, 1440),
        _ => (1920, 1080),
    };

    /// <summary>A short label for logs.</summary>
    public static string GetCameraCompactLabel(this QualityLevel quality)
    {
        var (_, height) = quality.GetCameraResolution();
        return $"{quality} ({height}p)";
    }
}
