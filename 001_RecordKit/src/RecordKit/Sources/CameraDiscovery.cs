using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Windows.Devices.Enumeration;
using Windows.Media.Devices;
using Windows.Security.Authorization.AppCapabilityAccess;
using RecordKit.Sources.Internal;

namespace RecordKit.Sources;

/// <summary>
/// Camera-domain assembly. Owns the WinRT/DShow lifecycle internally and exposes
/// only the async API plus the shared RKSource&lt;TId, TItem&gt; container.
/// </summary>
internal sealed class CameraDiscovery : ISourceDiscovery<string, RKCamera>, System.IDisposable
{
    /// <summary>
    /// Keeps DirectShow ids apart from DeviceWatcher ids in the shared _all map. A moniker "X"
    /// becomes "dshow:X".
    /// </summary>
    private const string DShowIdPrefix = "dshow:";

    private readonly DispatcherQueue _dispatcher;
    private readonly ILogger<CameraDiscovery> _logger;
    private readonly IDeviceWatcherFactory _watcherFactory;

    private DeviceWatcher? _watcher;
    private TaskCompletionSource? _stoppedTcs;
    /// <summary>
    /// Set only in InitializeAsync. Once true, every WinRT camera reports AccessDenied regardless
    /// of its enabled flag. DirectShow cameras do not consult it.
    /// </summary>
    private bool _accessDenied;
    private CancellationTokenSource? _dshowPollCts;
    private Task? _dshowPollTask;
    private static readonly string[] RequestedProperties =
    {
        "System.Devices.ModelId",
        "System.Devices.DeviceManufacturer",
        "System.Devices.InterfaceEnabled",
        "System.Devices.InterfaceClassGuid",
        "System.ItemNameDisplay"
    };

    /// <summary>KSCATEGORY_VIDEO_CAMERA interface class GUID; devices registered under other classes are rejected.</summary>
    private static readonly Guid KSCATEGORY_VIDEO_CAMERA = new("E5323777-F976-4f5b-9B55-B94699C46E44");

    /// <summary>
    /// Recurring DirectShow rescan cadence.
    /// </summary>
    private static readonly TimeSpan DShowPollInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Bound on the first DirectShow enumeration so <c>InitializeAsync</c> doesn't stall startup
    /// on a wedged driver. On timeout the background poll loop picks up the cameras later.
    /// </summary>
    private static readonly TimeSpan DShowInitialEnumerateTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Source of cameras enabled for use.</summary>
    public RKSource<string, RKCamera> Source { get; }

    /// <summary>
    /// Holds every camera ever seen, including disconnected ones, so a device that returns reuses
    /// the same RKCamera instance.
    /// </summary>
    private readonly Dictionary<string, RKCamera> _all = new();
    /// <summary>
    /// Holds only Available cameras, sorted by (Name, Id). It must be mutated on the dispatcher
    /// thread.
    /// </summary>
    private readonly ObservableCollection<RKCamera> _current = new();

    /// <summary>
    /// DirectShow device ids seen in the previous snapshot.
    /// Used by the poll loop to diff against the next snapshot and detect disconnects.
    /// </summary>
    private readonly HashSet<string> _lastSeenDShowIds = new();

    /// <summary>
    /// Creates a CameraDiscovery. Construction is cheap; call InitializeAsync
    /// before reading Source to populate the collections.
    /// </summary>
    public CameraDiscovery(
        DispatcherQueue dispatcher,
        ILogger<CameraDiscovery> logger,
        IDeviceWatcherFactory watcherFactory)
    {
        _dispatcher = dispatcher;
        _logger = logger;
        _watcherFactory = watcherFactory;
        Source = new RKSource<string, RKCamera>(_all, _current);
    }

    /// <summary>
    /// Performs initial enumeration and starts the DeviceWatcher and the DirectShow poll loop.
    /// Awaits the initial enumeration so the source is populated on return.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        try
        {
            var access = AppCapability.Create("webcam").CheckAccess();
            _accessDenied = access is AppCapabilityAccessStatus.DeniedByUser
                                  or AppCapabilityAccessStatus.DeniedBySystem;
        }
        catch (Exception ex)
        {
            // A failed check is treated as granted, so cameras are not hidden because of the probe
            // itself.
            _logger.LogWarning(ex, "Camera AppCapability.CheckAccess threw — assuming granted");
            _accessDenied = false;
        }

        // Startup entries are added with isAdd false, which suppresses the per-camera "added" log.
        var initial = await DeviceInformation.FindAllAsync(
            DeviceInformation.GetAqsFilterFromDeviceClass(DeviceClass.VideoCapture), RequestedProperties).AsTask(ct);
        foreach (var info in initial)
        {
            if (!PassesUsabilityFilter(info)) continue;
            AddCameraOnUiThread(info, isAdd: false);
        }

        _watcher = _watcherFactory.CreateWatcher(
            MediaDevice.GetVideoCaptureSelector(),
            RequestedProperties);
        _watcher.Added   += OnAdded;
        _watcher.Removed += OnRemoved;
        _watcher.Updated += OnUpdated;
        _watcher.Stopped += OnStopped;

        // Start always — even after access denial — so a later OS access change still updates Source.Current.
        _watcher.Start();

        // Bound the first enumerate so a wedged driver can't stall InitializeAsync's caller.
        // The background poll loop below picks up whatever we miss here on its next tick.
        await PollDirectShowOnceAsync(DShowInitialEnumerateTimeout);

        _dshowPollCts = new CancellationTokenSource();
        // Starts only after the first enumeration, so the first background rescan happens one
        // DShowPollInterval later.
        _dshowPollTask = Task.Run(() => RunDirectShowPollAsync(_dshowPollCts.Token));

        _logger.LogInformation("CameraDiscovery initialised: {Count} cameras{Denied}",
            _all.Count, _accessDenied ? " (access denied)" : "");
    }

    private async Task PollDirectShowOnceAsync(
        TimeSpan? timeout = null)
    {
        try
        {
            // Offload: COM init + moniker iteration on a threadpool thread, off the UI dispatcher.
            var enumerate = Task.Run(DirectShowVideoInputs.Enumerate);
            // On timeout the enumeration keeps running unobserved. Its result is dropped and
            // _lastSeenDShowIds stays unchanged until a later poll.
            if (timeout is { } t && await Task.WhenAny(enumerate, Task.Delay(t)) != enumerate)
            {
                _logger.LogWarning("Initial DirectShow enumeration timed out; deferring to poll");
                return;
            }
            var inputs = await enumerate;

            // Completed in finally so this poll resumes even when reconciliation throws on the
            // dispatcher.
            var reconciled = new TaskCompletionSource();
            _dispatcher.MarshalAndRun(_logger, "CameraDiscovery.DShowPoll", () =>
            {
                try { ReconcileDirectShow(inputs); }
                finally { reconciled.TrySetResult(); }
            });
            await reconciled.Task;
        }
        catch (Exception ex)
        {
            // Every failure is logged and swallowed, so one bad poll never ends the background
            // loop.
            _logger.LogWarning(ex, "DirectShow camera poll threw");
        }
    }

    private async Task RunDirectShowPollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Cancellation is observed only here. A poll already under way runs to completion,
            // because PollDirectShowOnceAsync takes no token.
            try { await Task.Delay(DShowPollInterval, ct); }
            catch (System.OperationCanceledException) { break; }
            await PollDirectShowOnceAsync();
        }
    }

    /// <summary>
    /// Diffs the latest snapshot against <see cref="_lastSeenDShowIds"/> and the DirectShow-discovered
    /// subset of <see cref="_all"/>. New ids get inserted (preserving sort order); ids that disappeared
    /// from the snapshot are flagged NotConnected. Must run on the dispatcher.
    /// </summary>
    private void ReconcileDirectShow(IReadOnlyList<DirectShowVideoInput> inputs)
    {
        var seenNow = new HashSet<string>();
        foreach (var input in inputs)
        {
            var id = DShowIdPrefix + input.MonikerName;
            // A moniker reported twice is reconciled once.
            if (!seenNow.Add(id)) continue; // duplicate moniker (rare)
            if (_all.TryGetValue(id, out var existing))
            {
                existing.Name = input.Name;
                // A returning camera is reinserted. An already-available one is only re-sorted,
                // since its Name may have changed.
                if (existing.Availability != RKCameraAvailability.Available)
                {
                    existing.Availability = RKCameraAvailability.Available;
                    InsertSorted(existing);
                }
                else ResortCurrentIfPresent(existing);
            }
            else
            {
                var camera = new RKCamera
                {
                    Id = id,
                    Name = input.Name,
                    Backend = CameraBackend.DirectShow,
                    DirectShowMoniker = input.MonikerName,
                    Availability = RKCameraAvailability.Available
                };
                _all[id] = camera;
                InsertSorted(camera);
                _logger.LogInformation("DirectShow camera added: {Name} ({Id})", camera.Name, id);
            }
        }

        // Detect cameras in the previous snapshot that are no longer visible.
        foreach (var prevId in _lastSeenDShowIds)
        {
            if (seenNow.Contains(prevId)) continue;
            if (_all.TryGetValue(prevId, out var camera) &&
                camera.Availability != RKCameraAvailability.NotConnected)
            {
                camera.Availability = RKCameraAvailability.NotConnected;
                RemoveFromCurrent(camera);
                _logger.LogInformation("DirectShow camera disconnected: {Name} ({Id})",
                    camera.Name, prevId);
            }
        }

        // The snapshot is replaced wholesale, so the next poll diffs against exactly this one.
        _lastSeenDShowIds.Clear();
        foreach (var id in seenNow) _lastSeenDShowIds.Add(id);
    }

    private void OnAdded(DeviceWatcher sender, DeviceInformation info)
    {
        // DeviceWatcher callbacks arrive off the UI thread: marshal to dispatcher thread before mutating collections.
        _dispatcher.MarshalAndRun(_logger, "CameraDiscovery.Added", () =>
        {
            if (!PassesUsabilityFilter(info)) return;
            AddCameraOnUiThread(info, isAdd: true);
        });
    }

    private void OnRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        _dispatcher.MarshalAndRun(_logger, "CameraDiscovery.Removed", () =>
        {
            // Ids never admitted are ignored. A known camera stays in _all as NotConnected so a
            // later re-add reuses it.
            if (!_all.TryGetValue(update.Id, out var camera)) return;
            camera.Availability = RKCameraAvailability.NotConnected;
            RemoveFromCurrent(camera);
        });
    }

    private void OnUpdated(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        _dispatcher.MarshalAndRun(_logger, "CameraDiscovery.Updated", () =>
        {
            if (!_all.TryGetValue(update.Id, out var camera)) return;

            // An update carries only changed properties. An absent key leaves that part of the
            // state untouched.
            if (update.Properties.TryGetValue("System.ItemNameDisplay", out var nameObj) &&
                nameObj is string newName && newName != camera.Name)
            {
                camera.Name = newName;
                ResortCurrentIfPresent(camera);
            }

            // Explicit beats implicit: AccessDenied guides the user to Settings;
            // a generic NotConnected wouldn't.
            if (update.Properties.TryGetValue("System.Devices.InterfaceEnabled", out var enabledObj) &&
                enabledObj is bool enabled)
            {
                // Access denial takes precedence over the enabled flag.
                var newState = _accessDenied ? RKCameraAvailability.AccessDenied
                    : enabled ? RKCameraAvailability.Available
                    : RKCameraAvailability.NotConnected;
                if (camera.Availability != newState)
                {
                    camera.Availability = newState;
                    if (newState == RKCameraAvailability.Available) InsertSorted(camera);
                    else RemoveFromCurrent(camera);
                }
            }
        });
    }

    private void OnStopped(DeviceWatcher sender, object args)
    {
        // _stoppedTcs exists only once Dispose has created it, so a Stopped event raised earlier
        // completes nothing.
        _stoppedTcs?.TrySetResult();
    }

    private void AddCameraOnUiThread(DeviceInformation info, bool isAdd)
    {
        // A re-enumerated id is updated in place to keep the same instance for bindings. ModelId
        // and Manufacturer are not refreshed.
        if (_all.TryGetValue(info.Id, out var existing))
        {
            existing.Name = info.Name;
            existing.Availability = ComputeAvailability(info);
            if (existing.Availability == RKCameraAvailability.Available) InsertSorted(existing);
            else RemoveFromCurrent(existing);
            return;
        }

        var camera = new RKCamera
        {
            Id = info.Id,
            Name = info.Name,
            ModelId = ReadString(info, "System.Devices.ModelId"),
            Manufacturer = ReadString(info, "System.Devices.DeviceManufacturer"),
            Availability = ComputeAvailability(info)
        };
        _all[info.Id] = camera;
        // Unavailable cameras still enter _all, so later Updated events can find and promote them.
        if (camera.Availability == RKCameraAvailability.Available) InsertSorted(camera);
        if (isAdd) _logger.LogInformation("Camera added: {Name} ({Id})", camera.Name, camera.Id);
    }

    private RKCameraAvailability ComputeAvailability(DeviceInformation info)
    {
        if (_accessDenied) return RKCameraAvailability.AccessDenied;
        return info.IsEnabled ? RKCameraAvailability.Available : RKCameraAvailability.NotConnected;
    }

    /// <summary>
    /// Rejects VideoCapture-class devices that are not registered under the video camera interface class.
    /// Returns true when the device exposes the camera InterfaceClassGuid, or when the property is absent
    /// (stays permissive on unfamiliar stacks).
    /// </summary>
    private static bool PassesUsabilityFilter(DeviceInformation info)
    {
        if (!info.Properties.TryGetValue("System.Devices.InterfaceClassGuid", out var value))
            return true;
        // A present but non-Guid value, including null, rejects the device.
        return value is Guid g && g == KSCATEGORY_VIDEO_CAMERA;
    }

    private static string? ReadString(DeviceInformation info, string key)
    {
        if (!info.Properties.TryGetValue(key, out var value) || value is null) return null;
        // Guid.Empty is treated as absent.
        if (value is Guid g) return g == Guid.Empty ? null : g.ToString();
        var s = value.ToString();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Inserts camera at the sort position determined by <c>(Name, Id)</c> ascending.
    /// CurrentCulture for Name; Ordinal for tiebreaker so same-named cameras get a stable order.
    /// </summary>
    private void InsertSorted(RKCamera camera)
    {
        // Already present: re-sort instead of inserting, which would duplicate the entry.
        if (_current.Contains(camera))
        {
            // Caller may have mutated Name in place; just re-sort.
            ResortCurrentIfPresent(camera);
            return;
        }

        int insertAt = 0;
        // Inserts before the first entry that sorts after the camera. For names [A, C], inserting
        // B lands at index 1. Equal names order by Id, ordinal.
        for (; insertAt < _current.Count; insertAt++)
        {
            var cmp = System.StringComparer.CurrentCulture.Compare(_current[insertAt].Name, camera.Name);
            if (cmp > 0 || (cmp == 0 && System.StringComparer.Ordinal.Compare(_current[insertAt].Id, camera.Id) > 0))
            {
                break;
            }
        }
        _current.Insert(insertAt, camera);
    }

    /// <summary>
    /// Repositions the camera if its Name change moved it out of sort order.
    /// No-op when already in the right position.
    /// </summary>
    private void ResortCurrentIfPresent(RKCamera camera)
    {
        int currentIdx = _current.IndexOf(camera);
        if (currentIdx < 0) return;

        int insertAt = 0;
        // Counts entries, excluding self, that sort before the camera, and stops at the first that
        // does not. For [A, D, C] with D at index 1: A and C count, so insertAt is 2 and the
        // result is [A, C, D].
        for (int i = 0; i < _current.Count; i++)
        {
            if (i == currentIdx) continue; // skip self
            var cmp = System.StringComparer.CurrentCulture.Compare(_current[i].Name, camera.Name);
            bool after = cmp < 0 || (cmp == 0 && System.StringComparer.Ordinal.Compare(_current[i].Id, camera.Id) < 0);
            if (after) insertAt++;
            else break;
        }
        // Move raises a single Moved notification and keeps the item instance, rather than a
        // remove plus an add.
        if (insertAt != currentIdx) _current.Move(currentIdx, insertAt);
    }

    private void RemoveFromCurrent(RKCamera camera)
    {
        int idx = _current.IndexOf(camera);
        if (idx >= 0) _current.RemoveAt(idx);
    }

    public void Dispose()
    {
        if (_dshowPollCts is not null)
        {
            try { _dshowPollCts.Cancel(); } catch { }
            // Bounded to 2 s so Dispose cannot hang on a wedged enumeration.
            try { _dshowPollTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
            _dshowPollCts.Dispose();
            _dshowPollCts = null;
            _dshowPollTask = null;
        }

        if (_watcher is null) return;
        // Created before Stop so a Stopped event raised during Stop completes it. The wait is
        // bounded at 5 s, after which Dispose proceeds regardless.
        _stoppedTcs = new TaskCompletionSource();
        try
        {
            _watcher.Stop();
            _stoppedTcs.Task.Wait(TimeSpan.FromSeconds(5));
        }
        catch (System.Exception ex)
        {
            // Stop can throw if the OS already tore the watcher down.
            _logger.LogWarning(ex, "CameraDiscovery.Stop threw");
        }
        _watcher = null;
    }
}
