/*
 * Tracks audio-capture devices in two views. One is a dictionary of every microphone seen so far,
 * keyed by device id. The other is an observable list of only those whose availability is
 * Available, kept sorted by culture-aware name and then by ordinal id. InitializeAsync checks the
 * microphone capability, seeds both views from a one-shot enumeration, then starts a device
 * watcher and subscribes to endpoint notifications. The Added, Removed and Updated callbacks, the
 * endpoint notifications and the mute callbacks are all marshalled through the dispatcher before
 * they touch the collections. Default-device changes are debounced by 250 ms, and Dispose releases
 * mute subscriptions and then stops the watcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Media.Devices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using RecordKit.Internal.Interop;
using RecordKit.Sources.Internal;
using Windows.Security.Authorization.AppCapabilityAccess;

namespace RecordKit.Sources;

internal sealed class MicrophoneDiscovery
    : ISourceDiscovery<string, RKMicrophone>, IDisposable, IMMNotificationClientObserver
{
    /// <summary>
    /// Property keys requested by both the initial enumeration and the watcher; ReadString takes
    /// model, manufacturer and container from them, and OnUpdated reads System.ItemNameDisplay.
    /// </summary>
    private static readonly string[] RequestedProperties =
    {
        "System.Devices.ModelId",
        "System.Devices.DeviceManufacturer",
        "System.Devices.InterfaceEnabled",
        "System.Devices.ContainerId",
        "System.ItemNameDisplay",
    };

    /// <summary>
    /// Entries are never removed: a removed device stays here as NotConnected, so when it returns
    /// the Added path updates the same object instead of creating a new one.
    /// </summary>
    private readonly Dictionary<string, RKMicrophone> _all = new();
    /// <summary>
    /// Always a sorted subset of _all holding only Available devices; InsertSorted,
    /// ResortCurrentIfPresent and RemoveFromCurrent are the only writers.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<RKMicrophone> _current = new();
    /// <summary>
    /// One mute subscription per device id; disposed when the watcher reports removal and recreated
    /// by AddMicrophoneOnUiThread when the device comes back.
    /// </summary>
    private readonly Dictionary<string, IDisposable> _volumeSubscriptions = new();
    private readonly Microsoft.UI.Dispatching.DispatcherQueue _dispatcher;
    private readonly Microsoft.Extensions.Logging.ILogger<MicrophoneDiscovery> _logger;
    private readonly IDeviceWatcherFactory _watcherFactory;
    private readonly IMMNotificationClientHost _mmHost;
    private readonly IAudioEndpointVolumeHost _volumeHost;
    private DeviceWatcher? _watcher;
    /// <summary>
    /// Created only in Dispose and completed by OnStopped, so a Stopped event raised before Dispose
    /// completes nothing.
    /// </summary>
    private TaskCompletionSource? _stoppedTcs;
    /// <summary>
    /// Set once in InitializeAsync; while true, every device computes as AccessDenied, so none ever
    /// enters the current list.
    /// </summary>
    private bool _accessDenied;
    /// <summary>
    /// Replaced on each default-change notification; _pendingDefaultId holds the latest id, so the
    /// last notification in a burst wins.
    /// </summary>
    private System.Threading.CancellationTokenSource? _defaultChangedDebounce;
    private string? _pendingDefaultId;

    public MicrophoneDiscovery(
        Microsoft.UI.Dispatching.DispatcherQueue dispatcher,
        Microsoft.Extensions.Logging.ILogger<MicrophoneDiscovery> logger,
        IDeviceWatcherFactory watcherFactory,
        IMMNotificationClientHost mmHost,
        IAudioEndpointVolumeHost volumeHost)
    {
        _dispatcher = dispatcher;
        _logger = logger;
        _watcherFactory = watcherFactory;
        _mmHost = mmHost;
        _volumeHost = volumeHost;
        // Source is built over the same two collections this class mutates, so consumers see the
        // watcher's changes.
        Source = new RKSource<string, RKMicrophone>(_all, _current);
    }

    public RKSource<string, RKMicrophone> Source { get; }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        try
        {
            // Only DeniedBySystem or DeniedByUser count as denied; any other status, or an
            // exception from the check, is treated as granted.
            _accessDenied = AppCapability.Create("microphone").CheckAccess()
                is AppCapabilityAccessStatus.DeniedBySystem
                or AppCapabilityAccessStatus.DeniedByUser;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Microphone AppCapability.CheckAccess threw — assuming granted");
            _accessDenied = false;
        }

        // The cancellation token applies only to this initial enumeration, not to the watcher
        // started afterwards.
        var initial = await DeviceInformation.FindAllAsync(
            DeviceInformation.GetAqsFilterFromDeviceClass(DeviceClass.AudioCapture), RequestedProperties).AsTask(ct);

        string? defaultId = null;
        // If this throws, defaultId stays null and no device is marked default until a
        // default-change notification arrives.
        try { defaultId = MediaDevice.GetDefaultAudioCaptureId(AudioDeviceRole.Default); }
        catch (Exception ex) { _logger.LogWarning(ex, "GetDefaultAudioCaptureId threw"); }

        // isAdd false suppresses the per-device "added" log while seeding.
        foreach (var info in initial)
            AddMicrophoneOnUiThread(info, isAdd: false, defaultId);

        // The watcher starts after seeding, so Added events for devices already in _all take the
        // existing-entry branch and update them in place instead of duplicating them.
        _watcher = _watcherFactory.CreateWatcher(MediaDevice.GetAudioCaptureSelector(), RequestedProperties);
        _watcher.Added += OnAdded;
        _watcher.Removed += OnRemoved;
        _watcher.Updated += OnUpdated;
        _watcher.Stopped += OnStopped;
        _watcher.Start();

        _mmHost.Subscribe(this);

        _logger.LogInformation("MicrophoneDiscovery initialised: {Count} mics{Denied}",
            _all.Count, _accessDenied ? " (access denied)" : "");
    }

    // -----------------------------------------------------------------
    // IMMNotificationClientObserver
    // -----------------------------------------------------------------

    void IMMNotificationClientObserver.OnDefaultDeviceChanged(string defaultId) =>
        RecordKit.Sources.Internal.DispatcherExtensions.MarshalAndRun(_dispatcher, _logger,
            "MicrophoneDiscovery.OnDefaultDeviceChanged",
            () => ScheduleDebouncedDefaultChanged(defaultId));

    /// <summary>
    /// Ids not in _all are ignored; Active becomes AccessDenied when access is denied, and
    /// unrecognised states keep the current availability.
    /// </summary>
    void IMMNotificationClientObserver.OnDeviceStateChanged(string deviceId, AudioDeviceState newState) =>
        RecordKit.Sources.Internal.DispatcherExtensions.MarshalAndRun(_dispatcher, _logger,
            "MicrophoneDiscovery.OnDeviceStateChanged",
            () =>
            {
                if (!_all.TryGetValue(deviceId, out var mic)) return;
                var newAvailability = newState switch
                {
                    AudioDeviceState.Active => _accessDenied
                        ? RKMicrophoneAvailability.AccessDenied
                        : RKMicrophoneAvailability.Available,
                    AudioDeviceState.Disabled => RKMicrophoneAvailability.Disabled,
                    AudioDeviceState.NotPresent or AudioDeviceState.Unplugged => RKMicrophoneAvailability.NotConnected,
                    _                                                => mic.Availability,
                };
                // An unchanged availability returns early, leaving the sorted list untouched.
                if (mic.Availability == newAvailability) return;
                mic.Availability = newAvailability;
                // Becoming Available inserts the device, or re-sorts it if it is already present;
                // any other state removes it from the current list.
                if (newAvailability == RKMicrophoneAvailability.Available) InsertSorted(mic);
                else RemoveFromCurrent(mic);
            });

    /// <summary>
    /// Each call cancels the previous delay and starts a new 250 ms one; for example, three
    /// notifications 100 ms apart apply only once, 250 ms after the third. The continuation runs on
    /// the thread pool and marshals back before touching any device.
    /// </summary>
    private void ScheduleDebouncedDefaultChanged(string defaultId)
    {
        _pendingDefaultId = defaultId;
        _defaultChangedDebounce?.Cancel();
        _defaultChangedDebounce = new System.Threading.CancellationTokenSource();
        var ct = _defaultChangedDebounce.Token;
        Task.Delay(TimeSpan.FromMilliseconds(250), ct).ContinueWith(t =>
        {
            // A cancelled delay means a newer notification has superseded this one.
            if (t.IsCanceled) return;
            RecordKit.Sources.Internal.DispatcherExtensions.MarshalAndRun(_dispatcher, _logger,
                "MicrophoneDiscovery.DefaultChanged.Apply",
                () =>
                {
                    // Reads the field at apply time rather than the captured argument, so the
                    // latest pending id is used; IsDefault is then set on every known device,
                    // including unavailable ones.
                    var pending = _pendingDefaultId;
                    if (pending is null) return;
                    foreach (var mic in _all.Values)
                    {
                        mic.IsDefault = mic.Id == pending;
                    }
                });
        }, TaskScheduler.Default);
    }

    // -----------------------------------------------------------------
    // DeviceWatcher handlers — must marshal to UI BEFORE touching _all
    // -----------------------------------------------------------------

    private void OnAdded(DeviceWatcher sender, DeviceInformation info) =>
        RecordKit.Sources.Internal.DispatcherExtensions.MarshalAndRun(_dispatcher, _logger,
            "MicrophoneDiscovery.Added",
            () =>
            {
                // The default id is fetched per Add so that a new or returning device gets the
                // correct IsDefault; a failure leaves it non-default.
                string? defaultId = null;
                try { defaultId = MediaDevice.GetDefaultAudioCaptureId(AudioDeviceRole.Default); }
                catch (Exception ex) { _logger.LogWarning(ex, "GetDefaultAudioCaptureId threw on Added"); }
                AddMicrophoneOnUiThread(info, isAdd: true, defaultId);
            });

    private void OnRemoved(DeviceWatcher sender, DeviceInformationUpdate update) =>
        RecordKit.Sources.Internal.DispatcherExtensions.MarshalAndRun(_dispatcher, _logger,
            "MicrophoneDiscovery.Removed",
            () =>
            {
                // The device object stays in _all marked NotConnected, so its identity survives
                // until it is re-added.
                if (!_all.TryGetValue(update.Id, out var mic)) return;
                mic.Availability = RKMicrophoneAvailability.NotConnected;
                RemoveFromCurrent(mic);
                // Disposing here is why AddMicrophoneOnUiThread re-subscribes when it finds no
                // subscription for an existing device.
                if (_volumeSubscriptions.Remove(update.Id, out var disp)) disp.Dispose();
            });

    private void OnUpdated(DeviceWatcher sender, DeviceInformationUpdate update) =>
        RecordKit.Sources.Internal.DispatcherExtensions.MarshalAndRun(_dispatcher, _logger,
            "MicrophoneDiscovery.Updated",
            () =>
            {
                if (!_all.TryGetValue(update.Id, out var mic)) return;
                // Only a string display name is applied; ReadName re-resolves it through the
                // endpoint and falls back to this value.
                if (update.Properties.TryGetValue("System.ItemNameDisplay", out var dn) && dn is string s)
                {
                    var (friendly, cleaned) = ReadName(mic.Id, s);
                    // The list is re-sorted only when the name or endpoint actually changed,
                    // because sort order depends on Name.
                    if (friendly != mic.Name || cleaned != mic.Endpoint)
                    {
                        mic.Name = friendly;
                        mic.Endpoint = cleaned;
                        ResortCurrentIfPresent(mic);
                    }
                }
                // Backstop: re-read the mute state on every update.
                try { mic.IsMuted = _volumeHost.GetMute(mic.Id); }
                catch (Exception ex) { _logger.LogDebug(ex, "GetMute backstop threw for {Id}", mic.Id); }
            });

    /// <summary>
    /// Not marshalled; it only completes the wait started in Dispose.
    /// </summary>
    private void OnStopped(DeviceWatcher sender, object args)
    {
        _stoppedTcs?.TrySetResult();
    }

    // -----------------------------------------------------------------
    // Internal helpers (must be called on UI thread)
    // -----------------------------------------------------------------

    private void AddMicrophoneOnUiThread(DeviceInformation info, bool isAdd, string? defaultId)
    {
        // An existing entry is refreshed in place; its mute state is not polled here and is left
        // to the subscription callback or the OnUpdated backstop.
        if (_all.TryGetValue(info.Id, out var existing))
        {
            var (friendly, cleaned) = ReadName(info.Id, info.Name);
            existing.Name = friendly;
            existing.Endpoint = cleaned;
            existing.Availability = ComputeAvailability(info);
            existing.IsDefault = info.Id == defaultId;
            if (existing.Availability == RKMicrophoneAvailability.Available) InsertSorted(existing);
            else RemoveFromCurrent(existing);
            // A removal disposed the mute subscription; a device that comes back needs a new one.
            if (!_volumeSubscriptions.ContainsKey(info.Id))
            {
                try
                {
                    // The callback captures the existing object, so mute changes land on the same
                    // instance held in _all and in the current list.
                    _volumeSubscriptions[info.Id] = _volumeHost.Subscribe(info.Id, muted => RecordKit.Sources.Internal.DispatcherExtensions.MarshalAndRun(_dispatcher, _logger,
                        "MicrophoneDiscovery.MuteChanged",
                        () => existing.IsMuted = muted));
                }
                catch (Exception ex) { _logger.LogWarning(ex, "Mute subscribe failed for {Id}", info.Id); }
            }
            // Returning here skips the "added" log for devices that reappear.
            return;
        }

        var (initialFriendly, initialCleaned) = ReadName(info.Id, info.Name);
        var mic = new RKMicrophone
        {
            Id           = info.Id,
            Name         = initialFriendly,
            Endpoint     = initialCleaned,
            ModelId      = ReadString(info, "System.Devices.ModelId"),
            Manufacturer = ReadString(info, "System.Devices.DeviceManufacturer"),
            ContainerId  = ReadString(info, "System.Devices.ContainerId"),
            Availability = ComputeAvailability(info),
            IsDefault    = info.Id == defaultId,
        };
        // The device is stored in _all whatever its availability; only Available ones enter the
        // current list.
        _all[info.Id] = mic;
        if (mic.Availability == RKMicrophoneAvailability.Available) InsertSorted(mic);

        // Subscribe + initial mute poll.
        try
        {
            // Subscribing before the poll means a change right after the poll is still delivered.
            // If Subscribe throws, the poll is skipped and IsMuted keeps its default.
            _volumeSubscriptions[info.Id] = _volumeHost.Subscribe(info.Id, muted => RecordKit.Sources.Internal.DispatcherExtensions.MarshalAndRun(_dispatcher, _logger,
                "MicrophoneDiscovery.MuteChanged",
                () => mic.IsMuted = muted));
            try { mic.IsMuted = _volumeHost.GetMute(info.Id); }
            catch (Exception ex) { _logger.LogDebug(ex, "Initial mute poll failed for {Id}", info.Id); }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Mute subscribe failed for {Id}", info.Id); }

        if (isAdd) _logger.LogInformation("Microphone added: {Name} ({Id})", mic.Name, mic.Id);
    }

    /// <summary>
    /// Access denial overrides the device's enabled flag.
    /// </summary>
    private RKMicrophoneAvailability ComputeAvailability(DeviceInformation info)
    {
        if (_accessDenied) return RKMicrophoneAvailability.AccessDenied;
        return info.IsEnabled ? RKMicrophoneAvailability.Available : RKMicrophoneAvailability.Disabled;
    }

    /// <summary>
    /// Missing, null or empty values and an empty GUID all become null; other values are converted
    /// with ToString.
    /// </summary>
    private static string? ReadString(DeviceInformation info, string key)
    {
        if (!info.Properties.TryGetValue(key, out var raw) || raw is null) return null;
        if (raw is Guid g)
        {
            // An empty GUID means the device doesn't expose the value.
            return g == Guid.Empty ? null : g.ToString();
        }
        var s = raw.ToString();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Reads the friendly name and endpoint name through EndpointNameReader,
    /// falling back to the given name when no friendly name is found.
    /// </summary>
    private static (string friendly, string cleanedEndpoint) ReadName(string deviceId, string? fallbackName)
    {
        // The endpoint name is returned as read, while the friendly name falls back to the
        // caller's name when empty.
        var (friendly, ep) = RecordKit.Internal.Interop.EndpointNameReader.Read(deviceId);
        return (
            friendly: string.IsNullOrEmpty(friendly) ? fallbackName! : friendly,
            cleanedEndpoint: ep);
    }

    /// <summary>
    /// Linear scan that inserts before the first item whose name compares greater, or whose name is
    /// equal and whose id is ordinally greater. For example, inserting "Mic" into [Alpha, Zeta]
    /// gives index 1. A device already present is only re-sorted.
    /// </summary>
    private void InsertSorted(RKMicrophone mic)
    {
        if (_current.Contains(mic)) { ResortCurrentIfPresent(mic); return; }

        int insertAt = 0;
        for (; insertAt < _current.Count; insertAt++)
        {
            var cmp = StringComparer.CurrentCulture.Compare(_current[insertAt].Name, mic.Name);
            if (cmp > 0 || (cmp == 0 && StringComparer.Ordinal.Compare(_current[insertAt].Id, mic.Id) > 0))
            {
                break;
            }
        }
        _current.Insert(insertAt, mic);
    }

    /// <summary>
    /// Counts the other items that sort before mic, stopping at the first that doesn't; that count
    /// is the Move target. For example, in [A, B, C] with B renamed to "D", idx is 1, A and C both
    /// sort before it, so the count is 2 and Move(1, 2) yields [A, C, D].
    /// </summary>
    private void ResortCurrentIfPresent(RKMicrophone mic)
    {
        int idx = _current.IndexOf(mic);
        if (idx < 0) return;

        // Compute insert position using current items EXCLUDING itself.
        int insertAt = 0;
        for (int i = 0; i < _current.Count; i++)
        {
            if (i == idx) continue;
            var cmp = StringComparer.CurrentCulture.Compare(_current[i].Name, mic.Name);
            var higher = cmp < 0 || (cmp == 0 && StringComparer.Ordinal.Compare(_current[i].Id, mic.Id) < 0);
            if (higher) insertAt++;
            else break;
        }
        if (insertAt != idx) _current.Move(idx, insertAt);
    }

    /// <summary>
    /// Absent devices are a no-op.
    /// </summary>
    private void RemoveFromCurrent(RKMicrophone mic)
    {
        int idx = _current.IndexOf(mic);
        if (idx >= 0) _current.RemoveAt(idx);
    }

    public void Dispose()
    {
        // Iterates over a snapshot of the values and then clears the dictionary.
        foreach (var sub in _volumeSubscriptions.Values.ToList()) sub.Dispose();
        _volumeSubscriptions.Clear();

        // If InitializeAsync never created a watcher, only the subscriptions are released.
        if (_watcher is null) return;
        // The completion source must exist before Stop so that OnStopped has something to
        // complete.
        _stoppedTcs = new TaskCompletionSource();
        // Waits at most five seconds for Stopped; a timeout is not treated as an error, and
        // exceptions are only logged.
        try { _watcher.Stop(); _stoppedTcs.Task.Wait(TimeSpan.FromSeconds(5)); }
        catch (Exception ex) { _logger.LogWarning(ex, "MicrophoneDiscovery.Stop threw"); }
        _watcher = null;
        // Cancels any pending default-change apply.
        _defaultChangedDebounce?.Cancel();
    }
}
