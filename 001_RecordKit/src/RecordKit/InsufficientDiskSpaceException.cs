using System;

namespace RecordKit;

/// <summary>
/// Thrown by <see cref="RKAVRecorder.StartAsync"/> when the output volume reports fewer than
/// <c>WatchdogOptions.MinFreeMarginBytes</c> free bytes at start time. Distinct from
/// <see cref="System.IO.IOException"/> (generic sink-write failure) — callers can show a dedicated
/// "free disk space" diagnostic.
/// </summary>
public sealed class InsufficientDiskSpaceException : Exception
{
    /// <summary>Free bytes the OS reported on the output volume at start time.</summary>
    public long AvailableBytes { get; }

    /// <summary>The minimum free-space margin the watchdog required to start (<c>WatchdogOptions.MinFreeMarginBytes</c>).</summary>
    public long RequiredBytes { get; }

    /// <summary>Initializes a new instance of the <see cref="InsufficientDiskSpaceException"/>.</summary>
    public InsufficientDiskSpaceException(long availableBytes, long requiredBytes)
        : base($"Not enough free disk space to start recording " +
               $"({availableBytes / (1024 * 1024)} MB available, {requiredBytes / (1024 * 1024)} MB required).")
    {
        // Raw byte counts are kept for callers to compare or format. The message rounds both down
        // to whole MB, e.g. 524287999 bytes shows as 499 MB, so a shortfall under 1 MB can print
        // equal numbers.
        AvailableBytes = availableBytes;
        RequiredBytes = requiredBytes;
    }
}
