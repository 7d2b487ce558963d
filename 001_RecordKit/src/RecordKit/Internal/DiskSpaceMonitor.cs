using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace RecordKit.Internal;

/// <summary>
/// Watches free space on the recording's output volume and raises a "low disk" signal
/// when it drops below a configured watermark. Polls on a dedicated timer.
///
/// A null watermark disables monitoring entirely - the monitor logs a single debug line and
/// never starts its polling loop. Readers that throw or return null are logged and the loop
/// continues, so a transient volume-info failure can't silently disable enforcement.
/// </summary>
internal sealed class DiskSpaceMonitor
{
    private readonly long? _watermarkBytes;
    private StableRecordingTimeline _timeline;
    private readonly ILogger _logger;
    private readonly Action<long> _onBelowWatermark;
    private readonly Func<long?> _reader;
    private readonly TimeSpan _pollInterval;
    private CancellationTokenSource? _cts;
    private PeriodicTimer? _timer;
    private Task? _loopTask;
    private bool _started;
    private bool _stopped;
    private bool _readFailedLogged;

    internal DiskSpaceMonitor(
        long? watermarkBytes,
        StableRecordingTimeline timeline,
        ILogger logger,
        Action<long> onBelowWatermark,
        Func<long?> reader,
        TimeSpan? pollInterval = null)
    {
        // A zero or negative watermark counts as none, so Start only logs that monitoring is
        // disabled.
        _watermarkBytes = watermarkBytes is > 0 ? watermarkBytes : null;
        _timeline = timeline;
        _logger = logger;
        _onBelowWatermark = onBelowWatermark;
        _reader = reader;
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(2);
    }

    public void Start()
    {
        if (_watermarkBytes is null)
        {
            _logger.LogDebug("Disk-space monitoring disabled (no watermark configured).");
            return;
        }
        // A second Start does nothing, so there is only ever one polling loop.
        if (_started) return;
        _started = true;
        _cts = new CancellationTokenSource();
        _timer = new PeriodicTimer(_pollInterval);
        // The loop runs without being awaited here; DisposeAsync awaits it after stopping.
        _loopTask = RunLoopAsync(_timer, _cts.Token);
    }

    private async Task RunLoopAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // Cancellation can arrive between the tick and this point; stop before reading the
                // timeline or the volume.
                if (ct.IsCancellationRequested) break;
                try
                {
                    // Refresh the timeline before converting, so a pause or resume since the last
                    // tick is seen.
                    _timeline.Update();
                    // While the recording is paused the current time maps to no
                    // recording position; skip the check until it runs again.
                    if (_timeline.Convert(Stopwatch.GetElapsedTime(0)) is null)
                    {
                        continue;
                    }

                    var available = _reader();
                    if (available is null)
                    {
                        // The warning is logged once per streak of failed reads; a successful read
                        // re-arms it.
                        if (!_readFailedLogged)
                        {
                            _readFailedLogged = true;
                            _logger.LogWarning("Could not read free disk space; skipping tick and continuing to poll.");
                        }
                        continue;
                    }
                    _readFailedLogged = false;
                    // The comparison uses exact bytes. The log truncates to whole MiB, so
                    // 1,572,864 bytes shows as 1 MB.
                    if (available.Value < _watermarkBytes.Value)
                    {
                        _logger.LogError(
                            "Free disk space {AvailableMB} MB dropped below the {WatermarkMB} MB watermark; aborting recording.",
                            available.Value / (1024 * 1024), _watermarkBytes.Value / (1024 * 1024));
                        // The callback fires at most once per Start: the loop ends right after it,
                        // even if space is freed later.
                        _onBelowWatermark(available.Value);
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged on every tick, and polling continues.
                    _logger.LogError(ex, "Disk-space poll tick failed; continuing to poll.");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Can be called more than once. Disposing the timer makes a pending WaitForNextTickAsync
    /// return false, which ends the loop.
    /// </summary>
    public void Stop()
    {
        if (_stopped) return;
        _stopped = true;
        _cts?.Cancel();
        _timer?.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        Stop();
        if (_loopTask is not null)
        {
            // Await the loop before disposing _cts, so the loop never observes a disposed token
            // source.
            try { await _loopTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        _cts?.Dispose();
    }
}
