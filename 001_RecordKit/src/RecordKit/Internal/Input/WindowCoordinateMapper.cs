using System.Runtime.InteropServices;
using RecordKit.Internal.Interop;
using RecordKit.Recorders.Screen;
using Microsoft.Extensions.Logging;

namespace RecordKit.Internal.Input;

/// <summary>
/// Maps global desktop coordinates into the recorded window frame.
/// The window rectangle from GetWindowRect includes the ~7 px invisible
/// resize border on the sides and bottom, so it does not match the
/// captured image. The visible frame from DWMWA_EXTENDED_FRAME_BOUNDS is
/// what the frame pool contains, so all coordinates are taken relative to
/// it. Geometry is read on every event: the window can be moved or
/// resized at any time during recording.
/// </summary>
internal sealed class WindowCoordinateMapper : IInputCoordinateMapper
{
    private readonly nint _hwnd;
    private readonly int _videoWidth;
    private readonly int _videoHeight;
    private readonly IWindowGeometryProbe _probe;
    private readonly ILogger _logger;

    // Set by LogFinalGeometry when recording stops; afterwards RefreshInsets
    // and FlushLog do nothing.
    private bool _stopped;

    // Content insets (visible frame relative to the window rectangle)
    // measured for each window state. For a maximized window the content
    // rectangle is the monitor work area clipped to the frame bounds.
    //
    // Map reads the field without the lock; the store is atomic and the two
    // states are replaced together.
    private Insets _insets = Insets.None;
    private readonly GeometryLog _log = new();
    private readonly object _offHookLock = new();

    public WindowCoordinateMapper(nint hwnd, int videoWidth, int videoHeight, IWindowGeometryProbe probe, ILogger logger)
    {
        // Map divides by both sizes.
        if (videoWidth <= 0) throw new ArgumentOutOfRangeException(nameof(videoWidth), videoWidth, "must be positive");
        if (videoHeight <= 0) throw new ArgumentOutOfRangeException(nameof(videoHeight), videoHeight, "must be positive");
        _hwnd = hwnd;
        _videoWidth = videoWidth;
        _videoHeight = videoHeight;
        _probe = probe;
        _logger = logger;
    }

    public MappedPoint Map(int x, int y)
    {
        // Every exception from the probe is a read failure, not a crash.
        var (g, error) = SafeReadGeometry();
        // Failed reads are Noted too, so persistent failures reach the warning path.
        _log.Note(g, error);
        if (g.Status != GeometryStatus.Available)
            return new(0, 0, false);

        var (dstW, dstH, dstX, dstY) = WindowLetterbox.Fit(g.Width, g.Height, _videoWidth, _videoHeight);
        // Window pixels scale into the letterboxed rectangle and are then divided by the video
        // size, so inside points come out as fractions of the video. For example, if Fit places an
        // 800x600 window at 1440x1080 offset (240,0) in 1920x1080 video, then x 400 px into the
        // window gives 240 + 400 × 1.8 = 960, which is 0.5.
        double vx = dstX + (x - g.X) * ((double)dstW / g.Width);
        double vy = dstY + (y - g.Y) * ((double)dstH / g.Height);
        // Half-open test: the right and bottom edges are outside. Points outside the window still
        // get coordinates, only flagged.
        bool inside = x >= g.X && x < g.X + g.Width && y >= g.Y && y < g.Y + g.Height;
        return new((vx / _videoWidth), (vy / _videoHeight), inside);
    }

    public bool DropsOutsideObservations => true;

    public string Describe()
        => $"window 0x{_hwnd:X} → {_videoWidth}x{_videoHeight} video";

    /// <summary>
    /// Re-measures the inset without dropping the cached one: a failed pass
    /// keeps the inset from startup or the last successful pass.
    /// </summary>
    public bool RefreshInsets()
    {
        lock (_offHookLock)
        {
            if (_stopped) return false;
            return RefreshInsetsLocked();
        }
    }

    public void FlushLog()
    {
        lock (_offHookLock)
        {
            if (_stopped) return;
            _log.Flush(_logger, _hwnd);
        }
    }

    /// <summary>
    /// Flushes the pending geometry log, measures the insets one last time,
    /// marks the mapper as stopped and logs the window geometry at stop
    /// together with the number of changes seen during recording.
    /// </summary>
    public void LogFinalGeometry()
    {
        lock (_offHookLock)
        {
            if (_stopped) return;
            _log.Flush(_logger, _hwnd);
            // Measured before the final read so that read uses the newest insets. _stopped is set
            // afterwards because RefreshInsets and FlushLog do nothing once it is set.
            RefreshInsetsLocked();
            _stopped = true;

            // This read is not Noted, so it changes neither Last nor the change count.
            var (g, _) = SafeReadGeometry();
            var last = _log.Last;
            var changes = _log.TotalChanges;
            // Minimized and Empty are not failures and are logged as the geometry itself.
            if (!g.IsFailure)
            {
                _logger.LogInformation("Window 0x{Hwnd:X} input geometry at stop: {Geometry}; {Changes} changes during recording", _hwnd, g, changes);
            }
            else if (last is { } known)
            {
                _logger.LogInformation("Window 0x{Hwnd:X} input geometry at stop: unreadable ({Fresh}), last seen {Geometry}; {Changes} changes during recording", _hwnd, g, known, changes);
            }
            else
            {
                _logger.LogInformation("Window 0x{Hwnd:X} input geometry at stop: unreadable ({Fresh}), never read during recording", _hwnd, g);
            }
        }
    }

    /// <summary>
    /// Reads the window's current content inset and publishes it into the
    /// slot of the current window state. A read during which the window moved
    /// is only used while no inset is known at all, and a new inset replaces
    /// a verified one only after it has been seen twice. Callers hold
    /// <see cref="_offHookLock"/>.
    /// </summary>
    private bool RefreshInsetsLocked()
    {
        try
        {
            // Minimized placement rectangles can be stale small frames, not the
            // restored content rectangle. Keep the previous insets instead of
            // deriving meaningless insets from that rectangle.
            if (_probe.IsMinimized(_hwnd)) return false;

            // Read the state, the window rectangle and the visible frame, then
            // check the state and the window rectangle again: the read is
            // stable only if the window did not move or change state meanwhile.
            var maximized = _probe.IsMaximized(_hwnd);
            // A nonzero result is treated as an error code, and the cached insets are left
            // untouched.
            if (_probe.GetWindowRect(_hwnd, out var window) != 0) return false;
            if (_probe.GetExtendedFrameBounds(_hwnd, out var frame) != 0) return false;

            // When the monitor work area is unavailable, the maximized inset
            // falls back to the frame bounds alone.
            RECT? work = null;
            // Only the maximized inset needs the work area.
            if (maximized && _probe.TryGetMonitorWorkArea(_hwnd, out var monitorWork)) work = monitorWork;

            // A state change between the reads would put this inset in the wrong slot.
            if (_probe.IsMaximized(_hwnd) != maximized || _probe.IsMinimized(_hwnd)) return false;
            // A failed second read counts as unstable, the same as a moved window.
            var stable = _probe.GetWindowRect(_hwnd, out var window2) == 0 && SameRect(window, window2);

            var measured = maximized ? MaximizedInset(window, frame, work) : NormalInset(window, frame);
            if (measured is not { } inset) return false;

            var current = Volatile.Read(ref _insets);
            var slot = current.For(maximized);
            var noneKnown = current.Normal.Value is null && current.Maximized.Value is null;

            // An unstable read is only worth using when nothing is known yet.
            if (!stable && !noneKnown) return false;

            if (slot.Value is { } known && known == inset)
            {
                // The same inset again: it is verified now.
                Volatile.Write(ref _insets, current.With(maximized, slot with { Unverified = false, Candidate = null }));
                return true;
            }

            // A verified slot keeps its value while the new inset is absent as a candidate or
            // differs from it. When the candidate repeats, control falls through and the inset
            // replaces the value. An unverified or empty slot is replaced at once.
            if (slot.Value is not null && !slot.Unverified && (slot.Candidate is not { } c || c != inset))
            {
                // A verified inset is only replaced by one that repeats: keep
                // this one as a candidate and keep mapping on the old value.
                Volatile.Write(ref _insets, current.With(maximized, slot with { Candidate = inset }));
                return true;
            }

            // Reached with stable false only when no inset was known in either state, so that
            // value stays unverified until a stable read confirms it.
            Volatile.Write(ref _insets, current.With(maximized, new(inset, Unverified: !stable, Candidate: null)));
            _logger.LogDebug(
                "Window 0x{Hwnd:X} {State} content inset: {Inset} (window rect {Window}, frame bounds {Frame}{Work}){Unverified}",
                _hwnd, maximized ? "maximized" : "normal", inset, Format(window), Format(frame),
                work is { } w ? $", work area {Format(w)}" : "",
                stable ? "" : "; unverified: the window moved during the read");

            return true;
        }
        catch { return false; }
    }

    /// <summary>Normal-state inset: visible frame relative to the window
    /// rectangle. Null for a degenerate measurement (an empty frame).</summary>
    private static Inset? NormalInset(RECT window, RECT frame)
    {
        if (frame.Right <= frame.Left || frame.Bottom <= frame.Top)
            return null;
        // Positive when the frame lies inside the window rectangle. For example, window
        // [93,0,1107,807] and frame [100,0,1100,800] give l=7 t=0 r=7 b=7.
        return new(frame.Left - window.Left, frame.Top - window.Top,
            window.Right - frame.Right, window.Bottom - frame.Bottom);
    }

    /// <summary>Maximized-state inset: the content rectangle is the work area
    /// clipped to the frame bounds, or the frame bounds alone when the work
    /// area is unknown. Null when the measurement degenerates; see
    /// <see cref="NormalInset"/>.</summary>
    private static Inset? MaximizedInset(RECT window, RECT frame, RECT? work)
    {
        // DWM's frame of a maximized window can overshoot the work area, so
        // the content rectangle is the monitor work area clipped to the frame
        // bounds.
        var content = frame;
        // If the work area and the frame do not overlap, the clipped rectangle is empty and the
        // result is null.
        if (work is { } w) content = new()
        {
            Left = Math.Max(frame.Left, w.Left), Top = Math.Max(frame.Top, w.Top),
            Right = Math.Min(frame.Right, w.Right), Bottom = Math.Min(frame.Bottom, w.Bottom)
        };
        return NormalInset(window, content);
    }

    private (Geometry Geometry, Exception? Error) SafeReadGeometry()
    {
        try
        {
            return (ReadGeometry(), null);
        }
        catch (Exception ex)
        {
            // Only the HResult is kept in the geometry. The exception itself goes to Note for the
            // first-failure warning.
            return (Geometry.Unavailable(GeometryStatus.ReadFailed, hResult: ex.HResult), ex);
        }
    }

    private Geometry ReadGeometry()
    {
        // Minimized is its own status, not a failure, so it does not trigger a warning.
        if (_probe.IsMinimized(_hwnd))
            return Geometry.Unavailable(GeometryStatus.Minimized);

        var maximized = _probe.IsMaximized(_hwnd);
        // The same nonzero convention applies here, and the code is carried into the log as hr.
        var getWindowRect = _probe.GetWindowRect(_hwnd, out var window);
        if (getWindowRect != 0)
            return Geometry.Unavailable(GeometryStatus.ReadFailed, maximized, getWindowRect);

        // Each window state has its own cached inset. While the current
        // state has not been measured yet, the other state's inset is used.
        var insets = Volatile.Read(ref _insets);
        var inset = insets.For(maximized).Value ?? insets.For(!maximized).Value;
        if (inset is not { } i)
            return Geometry.Unavailable(GeometryStatus.NoInsets, maximized);

        // Uniform in both states: the origin shifts by the left and top
        // insets and the size loses the insets of both sides.
        int x = window.Left + i.Left, y = window.Top + i.Top;
        // For example, window [0,0,1000,800] with l=7 t=0 r=7 b=7 gives x=7, y=0, w=986, h=793.
        int w = window.Right - i.Right - x, h = window.Bottom - i.Bottom - y;
        // Degenerate window (both sides crossed): unmappable rather than wrong.
        var status = w > 0 && h > 0 ? GeometryStatus.Available : GeometryStatus.Empty;
        // True only while the current state's slot is empty and the other state's inset was used.
        return new(status, x, y, w, h, maximized, UsesOtherStateInset: inset != insets.For(maximized).Value, HResult: 0);
    }

    private static bool SameRect(RECT a, RECT b)
        => a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;
    private static string Format(RECT r) => $"[{r.Left},{r.Top},{r.Right},{r.Bottom}]";

    // Insets from window rect to content.
    private readonly record struct Inset(int Left, int Top, int Right, int Bottom)
    {
        public override string ToString() => $"l={Left} t={Top} r={Right} b={Bottom}";
    }

    /// <summary>
    /// One state's inset, whether it was measured while the window moved,
    /// and a new inset waiting to be seen again before it replaces it.
    /// </summary>
    private readonly record struct StateInset(Inset? Value, bool Unverified, Inset? Candidate);

    // Maximize/restore changes rewrite only the current state's pair.
    private sealed record Insets(StateInset Normal, StateInset Maximized)
    {
        /// <summary>
        /// Both slots start without a value, so Map reports NoInsets until a refresh succeeds.
        /// </summary>
        public static readonly Insets None = new(default, default);

        public StateInset For(bool maximized) => maximized ? Maximized : Normal;

        /// <summary>
        /// Returns a new instance, so a reader of _insets always sees both slots from the same
        /// publication.
        /// </summary>
        public Insets With(bool maximized, StateInset s)
            => maximized ? this with { Maximized = s } : this with { Normal = s };
    }

    private enum GeometryStatus
    {
        Available,
        Minimized,
        ReadFailed,
        NoInsets,
        Empty
    }

    private readonly record struct Geometry(GeometryStatus Status, int X, int Y, int Width, int Height, bool Maximized, bool UsesOtherStateInset, int HResult)
    {
        public static Geometry Unavailable(GeometryStatus status, bool maximized = false, int hResult = 0)
            => new(status, 0, 0, 0, 0, maximized, false, hResult);

        /// <summary>
        /// Only these two statuses are reported as unreadable at stop.
        /// </summary>
        public bool IsFailure => Status is GeometryStatus.ReadFailed or GeometryStatus.NoInsets;

        public override string ToString() => Status switch
        {
            GeometryStatus.Available => $"({X},{Y},{Width}x{Height}){(Maximized ? " maximized" : "")}{(UsesOtherStateInset ? " (inset not measured yet)" : "")}",
            GeometryStatus.Minimized => "minimized",
            GeometryStatus.ReadFailed => $"read failed (hr=0x{HResult:X8})",
            GeometryStatus.NoInsets => "content inset unknown",
            _ => $"empty ({X},{Y},{Width}x{Height})"
        };
    }

    /// <summary>
    /// Geometry observations taken on the input path. Changes are
    /// accumulated and written by FlushLog. The first read failure and the
    /// first missing content inset are each logged once as a warning, since
    /// persistent failures otherwise leave no log trail.
    /// </summary>
    private sealed class GeometryLog
    {
        private readonly object _changeLock = new();

        /// <summary>Last observed geometry. A new instance is published for
        /// every change.</summary>
        private sealed class Snapshot(Geometry value)
        {
            public Geometry Value { get; } = value;
        }

        // Read without the lock by Note's fast path and by Last; written under
        // _changeLock.
        private Snapshot? _last;
        private bool _unflushed;
        private int _changesSinceFlush;
        private int _totalChanges;

        private Geometry? _firstReadFailure;
        private Exception? _firstReadFailureError;   // the read error, valid with _firstReadFailure
        private Geometry? _firstNoInsets;
        private bool _readFailureWarned;
        private bool _noInsetsWarned;

        public Geometry? Last => Volatile.Read(ref _last)?.Value;
        public int TotalChanges { get { lock (_changeLock) return _totalChanges; } }

        public void Note(Geometry g, Exception? error)
        {
            var seen = Volatile.Read(ref _last);
            // Record struct equality compares every field, HResult included, so a different error
            // code counts as a change.
            if (seen is not null && seen.Value == g) return;   // common case: no lock

            lock (_changeLock)
            {
                seen = _last;
                if (seen is not null && seen.Value == g) return;   // settled while waiting

                Volatile.Write(ref _last, new(g));
                _unflushed = true;
                // The first observation is not counted as a change.
                if (seen is not null)
                {
                    _totalChanges++;
                    _changesSinceFlush++;
                }

                // The two captures are independent: each keeps the first geometry with its own
                // status.
                if (g.Status == GeometryStatus.ReadFailed && _firstReadFailure is null)
                {
                    _firstReadFailure = g;
                    _firstReadFailureError = error;
                }
                else if (g.Status == GeometryStatus.NoInsets && _firstNoInsets is null)
                {
                    _firstNoInsets = g;
                }
            }
        }

        public void Flush(ILogger logger, nint hwnd)
        {
            // The lock keeps this from racing a concurrent Note.
            bool changed;
            int changes;
            Geometry? first, firstNoInsets;
            Exception? firstReadFailureError;
            Geometry? current;
            lock (_changeLock)
            {
                current = _last?.Value;
                changed = _unflushed;
                changes = _changesSinceFlush;
                first = _firstReadFailure;
                firstReadFailureError = _firstReadFailureError;
                firstNoInsets = _firstNoInsets;
                _unflushed = false;
                _changesSinceFlush = 0;
                // The geometry fields stay set. The warned flags, not these fields, stop repeat
                // warnings. The flags are touched outside _changeLock, which holds because every
                // caller of Flush holds the mapper's _offHookLock.
                _firstReadFailureError = null;   // logged once per window lifetime
            }

            bool loggedFailure = false;
            if (firstNoInsets is { } noInsetsFailure && !_noInsetsWarned)
            {
                _noInsetsWarned = true;
                WarnFailure(logger, hwnd, noInsetsFailure, null);
                // Only when the failure is still current. If it has since cleared, the regular
                // line is logged as well.
                loggedFailure |= current == noInsetsFailure;
            }

            if (first is { } firstFailure && !_readFailureWarned)
            {
                _readFailureWarned = true;
                WarnFailure(logger, hwnd, firstFailure, firstReadFailureError);
                loggedFailure |= current == firstFailure;
            }

            // When the current geometry was just logged as a failure, skip the
            // regular line and keep its change count for the next one.
            if (loggedFailure)
            {
                if (changes > 0)
                {
                    // Added rather than assigned, so changes Noted since the snapshot are kept.
                    lock (_changeLock) _changesSinceFlush += changes;
                }
            }
            else if (changed && current is { } g)
            {
                logger.LogDebug("Window 0x{Hwnd:X} input geometry: {Geometry} ({Changes} changes since the last line)", hwnd, g, changes);
            }
        }

        private static void WarnFailure(ILogger logger, nint hwnd, Geometry failure, Exception? error)
            => logger.LogWarning(error, "Window 0x{Hwnd:X} input geometry: {Geometry}; mouse events are dropped until it reads again", hwnd, failure);
    }
}
