using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace RecordKit.Internal;

/// <summary>
/// Takes segment writes off the path that produces video and audio. The queue is
/// bounded, so a slow disk holds the producer back rather than letting memory grow.
/// An enqueued segment exists only in memory until the thread has written it.
/// </summary>
internal sealed class BackgroundFileWriter : IDisposable
{
    /// <summary>
    /// Capacity 32: Add blocks once 32 writes are pending.
    /// </summary>
    private readonly BlockingCollection<WriteItem> _queue = new(32);
    private readonly Thread _thread;
    private readonly ILogger _logger;
    private readonly Action<string>? _onFileWritten;
    private readonly Action<WriteFailure>? _onWriteFailed;
    private readonly Action<string, byte[]> _writeFile;
    private bool _faulted;
    /// <summary>
    /// Written on the disposing thread and read on the writer thread.
    /// </summary>
    private volatile bool _disposing;

    public BackgroundFileWriter(
        ILogger logger,
        Action<string>? onFileWritten = null,
        Action<WriteFailure>? onWriteFailed = null,
        Action<string, byte[]>? writeFile = null)
    {
        _logger = logger;
        _onFileWritten = onFileWritten;
        _onWriteFailed = onWriteFailed;
        _writeFile = writeFile ?? File.WriteAllBytes;
        _thread = new Thread(FlushLoop) { Name = "BackgroundFileWriter", IsBackground = true };
        _thread.Start();
    }

    /// <summary>
    /// After CompleteAdding, Add throws InvalidOperationException.
    /// </summary>
    public void Enqueue(string path, byte[] data) => _queue.Add(new WriteItem(path, data));

    public void CompleteAdding()
    {
        if (!_queue.IsAddingCompleted)
        {
            _queue.CompleteAdding();
        }
    }

    /// <summary>
    /// Waits for the queue to be written out before returning, used once a session
    /// has ended so the last segment is on disk before its source is released.
    /// </summary>
    public void DrainAndStop()
    {
        CompleteAdding();
        _thread.Join(TimeSpan.FromSeconds(30));
    }

    public void Dispose()
    {
        _disposing = true;
        CompleteAdding();
        // A write still in progress must not race the disposal of the queue.
        if (_thread.Join(TimeSpan.FromSeconds(10))) _queue.Dispose();
    }

    private void FlushLoop()
    {
        foreach (var (path, data) in _queue.GetConsumingEnumerable())
        {
            // Only the writer thread touches _faulted, so it needs no lock.
            if (_faulted)
            {
                // After a failure the remaining writes are drained without being attempted.
                continue;
            }

            try
            {
                _writeFile(path, data);
                _onFileWritten?.Invoke(path);
            }
            catch (Exception e) when (e is DirectoryNotFoundException or IOException or UnauthorizedAccessException)
            {
                var diskFull = DiskSpace.IsDiskFull(e);
                // A full disk is still reported during teardown, since it means data is being
                // lost.
                if (_disposing && !diskFull)
                {
                    // The writer is being disposed, so there is no one left to be told.
                    _logger.LogDebug(e, "Dropping orphaned segment write to {Path} during teardown.", path);
                    continue;
                }

                _logger.LogError(e, "Segment write failed for {Path} (diskFull={DiskFull}).", path, diskFull);
                // Only the first failure reaches the callback. Later ones are only logged.
                if (!_faulted)
                {
                    _faulted = true;
                    _onWriteFailed?.Invoke(new WriteFailure(path, e, diskFull));
                }
            }
        }
    }

    private record WriteItem(string Path, byte[] Data);

    public sealed record WriteFailure(string Path, Exception Exception, bool IsDiskFull);
}
