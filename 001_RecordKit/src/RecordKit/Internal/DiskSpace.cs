/*
 * Reads the free space on the volume that holds a directory, giving null rather than throwing when
 * it cannot. Separately, it tells whether an I/O exception means the disk is full by checking its
 * HResult.
 */
using System.IO;
using Microsoft.Extensions.Logging;

namespace RecordKit.Internal;

internal static class DiskSpace
{
    public static long? TryReadAvailableBytes(string dir, ILogger logger)
    {
        var root = Path.GetPathRoot(dir);
        // A relative path has an empty root, so there is no volume to query.
        if (string.IsNullOrEmpty(root)) return null;
        try
        {
            var drive = new DriveInfo(root);
            return drive.AvailableFreeSpace;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to read available disk space for {Dir}.", dir);
            return null;
        }
    }

    // ERROR_DISK_FULL (0x80070070) and ERROR_HANDLE_DISK_FULL (0x80070027).
    public static bool IsDiskFull(Exception ex)
        => ex is IOException && (ex.HResult == unchecked((int)0x80070070) || ex.HResult == unchecked((int)0x80070027));
}
