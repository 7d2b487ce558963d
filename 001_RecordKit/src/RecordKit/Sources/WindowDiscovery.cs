using System.Collections.ObjectModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using RecordKit.Sources.Internal;

namespace RecordKit.Sources;

/// <summary>
/// Discovers the top-level windows a user can record. The list is refreshed on demand
/// (<see cref="Refresh"/>); nothing watches windows in between.
/// </summary>
internal sealed class WindowDiscovery : ISourceDiscovery<WindowKey, RKWindow>, IDisposable
{
    private readonly DispatcherQueue _dispatcher;
    private readonly ILogger<WindowDiscovery> _logger;
    private readonly IWindowEnumerator _enumerator;
    private readonly Dictionary<WindowKey, RKWindow> _all = [];
    private readonly ObservableCollection<RKWindow> _current = [];
    private bool _disposed;

    public RKSource<WindowKey, RKWindow> Source { get; }

    /// <summary>How long the last pass took, from enumeration to the end of reconciliation.</summary>
    public TimeSpan LastRefreshDuration { get; private set; }

    public WindowDiscovery(DispatcherQueue dispatcher, ILogger<WindowDiscovery> logger, IWindowEnumerator enumerator)
    {
        _dispatcher = dispatcher;
        _logger = logger;
        _enumerator = enumerator;
        Source = new RKSource<WindowKey, RKWindow>(_all, _current);
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await RunPassAsync().WaitAsync(ct);
        _logger.LogInformation("WindowDiscovery initialised: {Count} windows", _current.Count);
    }

    public void Refresh()
    {
        try
        {
            _ = RunPassAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WindowDiscovery.Refresh threw");
        }
    }

    /// <summary>Enumerates on the calling thread, then reconciles on the dispatcher; completes once reconciled.</summary>
    private Task RunPassAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        var windows = _enumerator.Enumerate().Where(IsRecordable).ToList();

        var reconciled = new TaskCompletionSource();
        _dispatcher.MarshalAndRun(_logger, "WindowDiscovery.Refresh", () =>
        {
            try
            {
                if (_disposed) return;
                Reconcile(windows);
                LastRefreshDuration = stopwatch.Elapsed;
            }
            finally { reconciled.TrySetResult(); }
        });
        return reconciled.Task;
    }

    private static bool IsRecordable(RawWindow w) =>
        w.IsVisible && w.IsRoot && !w.IsToolWindow && !w.IsShellWindow && w.Cloaked == 0 && w.IsCaptureable && w.Title != "";

    /// <summary>Updates known windows in place, adds new ones and drops vanished ones from Current. Runs on the dispatcher.</summary>
    private void Reconcile(IReadOnlyList<RawWindow> windows)
    {
        var seen = new HashSet<WindowKey>();
        foreach (var raw in windows)
        {
            var key = new WindowKey(raw.Handle);
            if (!seen.Add(key)) continue;

            // A handle that now belongs to another process is a new window.
            if (_all.TryGetValue(key, out var existing) && existing.ProcessName == raw.ProcessName)
            {
                existing.Title = raw.Title;
                existing.Bounds = raw.Bounds;
                if (!_current.Contains(existing)) _current.Add(existing);
                continue;
            }
            if (existing is not null) _current.Remove(existing);

            var window = new RKWindow
            {
                Key = key,
                ProcessName = raw.ProcessName,
                Title = raw.Title,
                Bounds = raw.Bounds,
            };
            _all[key] = window;
            _current.Add(window);
        }

        for (int i = _current.Count - 1; i >= 0; i--)
        {
            if (!seen.Contains(_current[i].Key)) _current.RemoveAt(i);
        }
    }

    public void Dispose()
    {
        // Nothing is watched between passes; a pass still queued on the dispatcher is dropped.
        _disposed = true;
    }
}
