using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace RecordKit.Sources;

/// <summary>
/// Lazy capability prober for cameras — enumerates every distinct (format, fps) combination
/// the device exposes. Result is cached per camera.Id; auto-evicts on collection Remove (hot-unplug
/// or app exit). Independent of <see cref="CameraDiscovery"/> — only depends on <see cref="IFormatProber"/>.
/// </summary>
public sealed class CameraCapabilities : System.IDisposable
{
    private readonly RKSource<string, RKCamera> _cameras;
    private readonly IFormatProber _prober;
    private readonly ILogger<CameraCapabilities> _logger;
    private readonly Dictionary<string, IReadOnlyList<VideoFormat>> _cache = new();
    /// <summary>
    /// One probe task per device id, so overlapping callers share a single probe instead of opening
    /// the device twice.
    /// </summary>
    private readonly Dictionary<string, Task<IReadOnlyList<VideoFormat>>> _inFlight = new();
    private bool _disposed;

    internal CameraCapabilities(
        RKSource<string, RKCamera> cameras,
        IFormatProber prober,
        ILogger<CameraCapabilities> logger)
    {
        _cameras = cameras;
        _prober = prober;
        _logger = logger;
        ((INotifyCollectionChanged)_cameras.Current).CollectionChanged += OnCollectionChanged;
    }

    /// <summary>
    /// Production factory: wires up a CameraCapabilities with a MediaCapture-backed IFormatProber.
    /// Tests inject their own IFormatProber via the internal constructor.
    /// </summary>
    public static CameraCapabilities CreateForApp(
        RKSource<string, RKCamera> cameras,
        ILogger<CameraCapabilities> logger) =>
        new(cameras, new Internal.MediaCaptureFormatProber(), logger);

    /// <summary>
    /// Returns the camera's discovered formats.
    /// First call per camera triggers a probe; subsequent calls return the cache.
    /// Throws InvalidOperationException if deviceId is unknown to the source.
    /// Throws InvalidOperationException if the camera is not currently Availability=Available.
    /// </summary>
    public async Task<IReadOnlyList<VideoFormat>> GetFormatsAsync(string deviceId, CancellationToken ct = default)
    {
        if (_disposed) throw new System.ObjectDisposedException(nameof(CameraCapabilities));
        ct.ThrowIfCancellationRequested();

        if (_cache.TryGetValue(deviceId, out var cached))
            return cached;

        // A caller arriving mid-probe awaits the shared task and gets its result or its exception.
        // Its own ct is not applied to that wait.
        if (_inFlight.TryGetValue(deviceId, out var pending))
            return await pending;

        // Null here means the id is unknown to the source.
        var camera = _cameras.GetUnavailable(deviceId)
            ?? throw new System.InvalidOperationException($"Unknown camera id {deviceId}.");

        if (camera.Availability != RKCameraAvailability.Available)
            throw new System.InvalidOperationException(
                "Cannot probe formats for a disconnected camera.");

        // The first caller's token flows into the shared probe, so cancelling it also fails every
        // caller awaiting the same in-flight task.
        var task = _prober.ProbeAsync(deviceId, ct);
        // Registered before the await so calls overlapping this probe find it.
        _inFlight[deviceId] = task;
        try
        {
            var result = await task;
            // Only successful probes are cached. Failure or cancellation leaves no entry, so the
            // next call probes again.
            _cache[deviceId] = result;
            return result;
        }
        catch (CameraInUseException)
        {
            // The device refused the probe because another app holds it exclusively.
            // Flip availability so the UI reflects it instead of silently failing.
            camera.Availability = RKCameraAvailability.InUseExclusive;
            throw;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so a failed probe is retried rather
            // than replayed to later callers.
            _inFlight.Remove(deviceId);
        }
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only Remove and Replace carry OldItems. A Reset has none, so it evicts nothing, and Add
        // never touches the cache.
        if (e.OldItems is null) return;
        foreach (RKCamera c in e.OldItems)
        {
            if (_cache.Remove(c.Id))
                _logger.LogDebug("CameraCapabilities cache evicted: {Id}", c.Id);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        ((INotifyCollectionChanged)_cameras.Current).CollectionChanged -= OnCollectionChanged;
    }
}
