/*
 * Keeps a live list of displays. Refresh reads DisplayArea.FindAll, looks up friendly names and a
 * built-in flag from DisplayConfig (matched through each monitor's GDI device name), and merges
 * the result into two collections. _all keeps every display ever seen, keyed by id; _current holds
 * only connected displays, sorted by id. Displays that vanish stay in _all marked NotConnected and
 * leave _current; if they return, the same object is reinserted. InitializeAsync runs one Refresh
 * and, when given a window handle, installs a subclass whose proc queues Refresh on the dispatcher
 * for display, device and setting change messages. Dispose removes that subclass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using RecordKit.Sources.Internal;
using static RecordKit.Sources.Internal.DisplayConfigInterop;

namespace RecordKit.Sources;

/// <summary>
/// Discovers physical displays via <see cref="DisplayArea.FindAll"/> and refreshes on
/// WM_DISPLAYCHANGE / WM_DEVICECHANGE / WM_SETTINGCHANGE via the WndProc subclass host.
/// </summary>
internal sealed class DisplayDiscovery : ISourceDiscovery<ulong, RKDisplay>, IDisposable
{
    /// <summary>
    /// These are the three window messages that trigger a Refresh; every other message passes
    /// straight through.
    /// </summary>
    private const uint WM_DISPLAYCHANGE = 0x007E;
    private const uint WM_DEVICECHANGE = 0x0219;
    private const uint WM_SETTINGCHANGE = 0x001A;

    // Subclass that DisplayDiscovery owns — do not reuse this id for anything else.
    private const nuint SubclassId = 0xDEC0DE;

    private readonly DispatcherQueue _dispatcher;
    private readonly ILogger<DisplayDiscovery> _logger;
    private readonly IWindowSubclassHost _subclassHost;
    private readonly nint _hwnd;
    /// <summary>
    /// Entries are never removed. Because of this, a display that reconnects is matched by id to
    /// its existing RKDisplay instead of getting a new object.
    /// </summary>
    private readonly Dictionary<ulong, RKDisplay> _all = [];
    /// <summary>
    /// Holds only Available displays, kept in ascending Id order by InsertSorted and
    /// RemoveFromCurrent.
    /// </summary>
    private readonly ObservableCollection<RKDisplay> _current = [];
    /// <summary>
    /// Compared with the next snapshot only to decide whether to write the refresh log line.
    /// </summary>
    private readonly Dictionary<ulong, DisplaySnapshot> _lastSnapshot = [];

    /// <summary>
    /// Keeps the delegate referenced for as long as the subclass is installed. Dispose clears it
    /// after removal.
    /// </summary>
    private SubclassProc? _subclassProc;
    private bool _subclassInstalled;

    public RKSource<ulong, RKDisplay> Source { get; }

    public DisplayDiscovery(
        DispatcherQueue dispatcher,
        ILogger<DisplayDiscovery> logger,
        IWindowSubclassHost subclassHost,
        nint mainWindowHwnd)
    {
        _dispatcher = dispatcher;
        _logger = logger;
        _subclassHost = subclassHost;
        _hwnd = mainWindowHwnd;
        // Source is built over the same two collection instances, so every change Refresh makes is
        // visible through it.
        Source = new RKSource<ulong, RKDisplay>(_all, _current);
    }

    /// <summary>
    /// Completes synchronously. The first Refresh runs before the subclass exists, and with a zero
    /// handle the list is filled once and never refreshed automatically.
    /// </summary>
    public Task InitializeAsync(CancellationToken ct = default)
    {
        Refresh();

        if (_hwnd != nint.Zero)
        {
            _subclassProc = SubclassProcImpl;
            _subclassHost.Install(_hwnd, _subclassProc, SubclassId);
            _subclassInstalled = true;
        }

        _logger.LogInformation(
            "DisplayDiscovery initialised: {Count} displays (live updates: {Live})",
            _all.Count,
            _subclassInstalled ? "on" : "off");

        return Task.CompletedTask;
    }

    /// <summary>
    /// The message is always forwarded to DefSubclassProc, so the window still handles display and
    /// setting changes itself. Refresh is handed to the dispatcher through MarshalAndRun rather
    /// than run inside the window procedure.
    /// </summary>
    private nint SubclassProcImpl(nint hwnd, uint msg, nint wParam, nint lParam,
        nuint subclassId, nuint refData)
    {
        if (msg is WM_DISPLAYCHANGE or WM_DEVICECHANGE or WM_SETTINGCHANGE)
        {
            _dispatcher.MarshalAndRun(_logger, "DisplayDiscovery.WndProc", Refresh);
        }

        return _subclassHost.DefSubclassProc(hwnd, msg, wParam, lParam);
    }

    private void Refresh()
    {
        try
        {
            // Any exception in this method is logged as a warning, and collections updated before
            // the throw keep those updates.
            var areas = DisplayArea.FindAll();

            // Pull friendly names + built-in flag from the display config so
            // multi-monitor systems don't show every display as "Primary Display".
            var displayConfigNames = QueryDisplayConfigMetadata();

            var seenIds = new HashSet<ulong>();
            var nextSnapshot = new Dictionary<ulong, DisplaySnapshot>();
            // Ensures at most one display per pass is flagged primary. With areas at (-1920,0) and
            // then (0,0), only the second gets IsPrimary.
            bool primaryAssigned = false;

            for (int i = 0; i < areas.Count; i++)
            {
                var area = areas[i];
                var id = area.DisplayId.ToRKDisplayId();
                seenIds.Add(id);

                var bounds = new DisplayBounds(
                    area.OuterBounds.X, area.OuterBounds.Y,
                    area.OuterBounds.Width, area.OuterBounds.Height);

                // The primary display sits at (0,0); the first display found
                // there is taken as primary.
                bool looksPrimary = !primaryAssigned && bounds.X == 0 && bounds.Y == 0;
                if (looksPrimary) primaryAssigned = true;

                // Falls back to 1.0 when the monitor or its DPI cannot be read.
                double scale = GetDpiScale(id);

                // Resolve a friendly name. DisplayConfig wins; otherwise fall
                // back to "Primary Display" or "Display N".
                string? friendlyName = null;
                bool isBuiltIn = false;
                string? serial = null;
                // Both the GDI name lookup and the DisplayConfig match must succeed; otherwise the
                // fallback naming below applies and the display is not flagged built-in.
                if (GetGdiDeviceName(id) is { } gdiName && displayConfigNames.TryGetValue(gdiName, out var cfg))
                {
                    friendlyName = cfg.Name;
                    isBuiltIn = cfg.IsBuiltIn;
                    serial = cfg.Path;
                }

                // The fallback number is the position in FindAll's order, not the id. For example,
                // the third area that is not at the origin becomes "Display 3".
                string name = !string.IsNullOrEmpty(friendlyName)
                    ? friendlyName
                    : looksPrimary
                        ? "Primary Display"
                        : $"Display {i + 1}";

                // The snapshot records every field that is compared for change logging, including
                // IsBuiltIn and Serial.
                nextSnapshot[id] = new DisplaySnapshot(
                    Name: name,
                    Bounds: bounds,
                    ScaleFactor: scale,
                    IsPrimary: looksPrimary,
                    IsBuiltIn: isBuiltIn,
                    Serial: serial);

                // For an existing display, each property is written only when its value differs.
                if (_all.TryGetValue(id, out var existing))
                {
                    if (existing.Name != name) existing.Name = name;
                    if (existing.Bounds != bounds) existing.Bounds = bounds;
                    if (existing.ScaleFactor != scale) existing.ScaleFactor = scale;
                    if (existing.IsPrimary != looksPrimary) existing.IsPrimary = looksPrimary;
                    // A display coming back from NotConnected is put back into _current at its
                    // sorted position.
                    if (existing.Availability != RKDisplayAvailability.Available)
                    {
                        existing.Availability = RKDisplayAvailability.Available;
                        InsertSorted(existing);
                    }
                    // LastSeenUtc is refreshed on every pass in which the display is present, even
                    // when nothing else changed.
                    existing.LastSeenUtc = DateTimeOffset.UtcNow;
                }
                else
                {
                    var display = new RKDisplay
                    {
                        Id = id,
                        Name = name,
                        Bounds = bounds,
                        ScaleFactor = scale,
                        IsPrimary = looksPrimary,
                        IsBuiltIn = isBuiltIn,
                        SerialNumber = serial,
                        Availability = RKDisplayAvailability.Available,
                        LastSeenUtc = DateTimeOffset.UtcNow,
                    };
                    _all[id] = display;
                    InsertSorted(display);
                }
            }

            // Loops over a copy of the entries. Displays already marked NotConnected are skipped,
            // so each disconnection is applied once.
            foreach (var (id, display) in _all.ToList())
            {
                if (seenIds.Contains(id)) continue;
                if (display.Availability == RKDisplayAvailability.NotConnected) continue;

                display.Availability = RKDisplayAvailability.NotConnected;
                RemoveFromCurrent(display);
            }

            // Holding a copy of the last snapshot means repeated change messages with no real
            // change, such as frequent WM_SETTINGCHANGE, do not flood the log.
            if (!SnapshotEquals(_lastSnapshot, nextSnapshot))
            {
                _lastSnapshot.Clear();
                foreach (var (k, v) in nextSnapshot) _lastSnapshot[k] = v;
                _logger.LogInformation("DisplayDiscovery refreshed: {Count} displays", _current.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DisplayDiscovery.Refresh threw");
        }
    }

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint hmon, int dpiType, out uint dpiX, out uint dpiY);

    private static double GetDpiScale(ulong id)
    {
        const int MDT_EFFECTIVE_DPI = 0;
        try
        {
            // The effective DPI divided by 96 gives the scale. For example, 144 DPI gives 1.5, and
            // any failure falls back to 1.0.
            nint hmon = Microsoft.UI.Win32Interop.GetMonitorFromDisplayId(id.ToMicrosoftUi());
            if (hmon == nint.Zero) return 1.0;
            int hr = GetDpiForMonitor(hmon, MDT_EFFECTIVE_DPI, out var dpiX, out _);
            return hr == 0 ? dpiX / 96.0 : 1.0;
        }
        catch
        {
            return 1.0;
        }
    }

    // A DisplayId maps to an HMONITOR, whose GDI device name is the DisplayConfig source's.
    private static string? GetGdiDeviceName(ulong id)
    {
        try
        {
            nint hmon = Microsoft.UI.Win32Interop.GetMonitorFromDisplayId(id.ToMicrosoftUi());
            // cbSize must be set to the extended struct's size for GetMonitorInfoW to fill
            // szDevice. The method returns null if the monitor is missing, the call fails, or
            // anything throws.
            var info = new MONITORINFOEXW { cbSize = (uint)Marshal.SizeOf<MONITORINFOEXW>() };
            return hmon != nint.Zero && GetMonitorInfoW(hmon, ref info) ? info.szDevice : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Queries DisplayConfig for each active target. Returns a dictionary keyed
    /// by the source's GDI device name holding the friendly display name, built-in flag, and
    /// device path when available.
    /// </summary>
    private Dictionary<string, (string? Name, bool IsBuiltIn, string? Path)> QueryDisplayConfigMetadata()
    {
        var result = new Dictionary<string, (string?, bool, string?)>();

        try
        {
            // This is a two-step query: first the buffer sizes, then the data. A non-zero result
            // at either step returns an empty dictionary.
            int hr = GetDisplayConfigBufferSizes(
                QDC_ONLY_ACTIVE_PATHS, out uint pathCount, out uint modeCount);
            if (hr != 0) return result;

            var paths = new DISPLAYCONFIG_PATH_INFO[pathCount];
            var modes = new byte[(long)modeCount *
                Marshal.SizeOf<DISPLAYCONFIG_MODE_INFO_HEADER>() * 4];

            hr = QueryDisplayConfig(
                QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths,
                ref modeCount, modes, 0);
            if (hr != 0) return result;

            // QueryDisplayConfig rewrites pathCount to the number of paths it actually filled, so
            // the loop uses that value rather than the array length.
            for (int i = 0; i < (int)pathCount; i++)
            {
                var path = paths[i];

                var targetName = new DISPLAYCONFIG_TARGET_DEVICE_NAME
                {
                    header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
                    {
                        type = DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME,
                        size = (uint)Marshal.SizeOf<DISPLAYCONFIG_TARGET_DEVICE_NAME>(),
                        adapterId = path.targetInfo.adapterId,
                        id = path.targetInfo.id,
                    },
                };

                // A path whose target or source lookup fails is skipped instead of aborting the
                // whole query.
                if (DisplayConfigGetDeviceInfo(ref targetName) != 0) continue;

                // Only these three output technologies count as built-in; every other technology,
                // including unknown values, is treated as external.
                bool isBuiltIn = targetName.outputTechnology switch
                {
                    DISPLAYCONFIG_OUTPUT_TECHNOLOGY.LVDS => true,
                    DISPLAYCONFIG_OUTPUT_TECHNOLOGY.DISPLAYPORT_EMBEDDED => true,
                    DISPLAYCONFIG_OUTPUT_TECHNOLOGY.INTERNAL => true,
                    _ => false,
                };

                string? friendly = string.IsNullOrEmpty(targetName.monitorFriendlyDeviceName)
                    ? null
                    : targetName.monitorFriendlyDeviceName;

                string? devicePath = string.IsNullOrEmpty(targetName.monitorDevicePath)
                    ? null
                    : targetName.monitorDevicePath;

                var sourceName = new DISPLAYCONFIG_SOURCE_DEVICE_NAME
                {
                    header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
                    {
                        type = DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME,
                        size = (uint)Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>(),
                        adapterId = path.sourceInfo.adapterId,
                        id = path.sourceInfo.id,
                    },
                };
                if (DisplayConfigGetDeviceInfo(ref sourceName) != 0) continue;

                // Keyed by the source's GDI device name so GetGdiDeviceName can match a monitor to
                // its entry. If two paths share a source, the later one overwrites the earlier.
                result[sourceName.viewGdiDeviceName] = (friendly, isBuiltIn, devicePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "QueryDisplayConfig failed; falling back to defaults");
        }

        return result;
    }

    private void InsertSorted(RKDisplay display)
    {
        int currentIndex = _current.IndexOf(display);
        if (currentIndex >= 0)
        {
            // For a display already in the list, target counts the leading entries (skipping
            // itself) whose Id is smaller, stopping at the first one that is not. With ids [1,5,9]
            // and 5 at index 1, target is 1 and nothing moves.
            int target = 0;
            for (int i = 0; i < _current.Count; i++)
            {
                if (i == currentIndex) continue;
                if (_current[i].Id < display.Id) target++;
                else break;
            }
            if (target != currentIndex)
                _current.Move(currentIndex, target);
            return;
        }

        // Inserts before the first larger Id, after any equal ones. For example, 7 goes into
        // [1,5,9] at index 2.
        int insertAt = 0;
        for (; insertAt < _current.Count; insertAt++)
            if (_current[insertAt].Id > display.Id) break;
        _current.Insert(insertAt, display);
    }

    private void RemoveFromCurrent(RKDisplay display)
    {
        // Does nothing if the display is not in the list.
        int idx = _current.IndexOf(display);
        if (idx >= 0) _current.RemoveAt(idx);
    }

    private static bool SnapshotEquals(Dictionary<ulong, DisplaySnapshot> a, Dictionary<ulong, DisplaySnapshot> b)
    {
        // Two snapshots are equal only when they hold the same ids with equal records; the record
        // struct compares every field.
        if (a.Count != b.Count) return false;
        foreach (var (k, v) in a)
        {
            if (!b.TryGetValue(k, out var other)) return false;
            if (!v.Equals(other)) return false;
        }
        return true;
    }

    public void Dispose()
    {
        // Removes the subclass only if InitializeAsync installed it. Because the flag is then
        // cleared, a second Dispose does not call the host again.
        if (_subclassInstalled && _subclassProc != null)
        {
            _subclassHost.Remove(_hwnd, _subclassProc, SubclassId);
            _subclassInstalled = false;
        }
        _subclassProc = null;
    }

    /// <summary>
    /// Captures the values of one display from one Refresh pass, so passes can be compared by
    /// value.
    /// </summary>
    private readonly record struct DisplaySnapshot(
        string Name,
        DisplayBounds Bounds,
        double ScaleFactor,
        bool IsPrimary,
        bool IsBuiltIn,
        string? Serial);
}
