namespace RecordKit;

/// <summary>Recording quality: picks the camera capture size and the largest encode size.</summary>
public enum QualityLevel
{
    Medium,
}

public static class QualityLevelExtensions
{
    /// <summary>The camera size to request; the encode size must fit this box.</summary>
    public static (int Width, int Height) GetCameraResolution(this QualityLevel quality) => quality switch
    {
        QualityLevel.Medium => (1280, 720),
        _ => throw new ArgumentOutOfRangeException(nameof(quality), quality, null),
    };

    /// <summary>Width × height is the largest screen encode area.</summary>
    public static (int Width, int Height) GetScreenResolution(this QualityLevel quality) => quality switch
    {
        QualityLevel.Medium => (3840, 2160),
        _ => throw new ArgumentOutOfRangeException(nameof(quality), quality, null),
    };

    /// <summary>A short label for logs.</summary>
    public static string GetCameraCompactLabel(this QualityLevel quality)
    {
        var (_, height) = quality.GetCameraResolution();
        return $"{quality} ({height}p)";
    }
}
