using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using RecordKit.Internal.Interop;

namespace RecordKit.Internal.Input;

internal sealed class CursorSampler : IDisposable
{
    private readonly ILogger<CursorSampler> _logger;
    private readonly CursorTimeline _timeline;
    private readonly IInputCoordinateMapper _mapper;
    private readonly SharedRecorderState _sharedState;
    private readonly IFrameTimestampSource _frameSource;
    private readonly Func<RKInputModifier[]> _readModifiers;
    private readonly CursorCatalog _catalog;
    private EventHandler<TimeSpan>? _frameHandler;
    private TimeSpan _firstFrameSrt;

    // CURSOR_* visibility flags returned in CURSORINFO.flags. Microsoft SDK
    // defines CURSOR_SHOWING as 0x00000001; the others are unused here.
    private const int CURSOR_SHOWING = 0x00000001;

    public CursorSampler(
        ILogger<CursorSampler> logger,
        CursorTimeline timeline,
        IInputCoordinateMapper mapper,
        SharedRecorderState sharedState,
        IFrameTimestampSource frameSource,
        Func<RKInputModifier[]> readModifiers,
        CursorCatalog catalog)
    {
        _logger = logger;
        _timeline = timeline;
        _mapper = mapper;
        _sharedState = sharedState;
        _frameSource = frameSource;
        _readModifiers = readModifiers;
        _catalog = catalog;
    }

    public void Start(TimeSpan firstFrameSrt)
    {
        _firstFrameSrt = firstFrameSrt;
        _frameHandler = OnFrameTimestamp;
        _frameSource.FrameTimestampObserved += _frameHandler;
        _logger.LogDebug("CursorSampler started at firstFrameSrt={Srt}", firstFrameSrt);
    }

    public void Stop()
    {
        if (_frameHandler is not null)
        {
            _frameSource.FrameTimestampObserved -= _frameHandler;
            _frameHandler = null;
            _logger.LogDebug("CursorSampler stopped");
        }
    }

    public void Dispose() => Stop();

    private void OnFrameTimestamp(object? sender, TimeSpan srt)
    {
        try
        {
            var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            if (!InputHookInterop.GetCursorInfo(ref ci)) return;
            if ((ci.flags & CURSOR_SHOWING) == 0) return;

            if (!InputHookInterop.GetCursorPos(out var pos)) return;

            var cursorType = MapCursorHandleToRK(ci.hCursor);
            if (cursorType == RKCursorType.Custom) _catalog?.EnsureIngested(ci.hCursor);

            var modifiers = _readModifiers();

            _sharedState.CurrentCursor = cursorType;

            var t = (srt - _firstFrameSrt).TotalSeconds;
            var mapped = _mapper.Map(pos.x, pos.y);
            _timeline.Capture(t, pos.x, pos.y, mapped, cursorType, modifiers);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "CursorSampler tick threw");
        }
    }

    private static RKCursorType MapCursorHandleToRK(nint hCursor)
    {
        return InputHookInterop.MapCursorHandle(hCursor) switch
        {
            CursorType.Arrow => RKCursorType.Arrow,
            CursorType.IBeam => RKCursorType.IBeam,
            CursorType.Hand => RKCursorType.PointingHand,
            CursorType.Cross => RKCursorType.Crosshair,
            CursorType.Wait => RKCursorType.Wait,
            CursorType.Help => RKCursorType.Help,
            CursorType.SizeWE => RKCursorType.ResizeLeftRight,
            CursorType.SizeNS => RKCursorType.ResizeUpDown,
            CursorType.SizeNWSE => RKCursorType.ResizeNorthWestSouthEast,
            CursorType.SizeNESW => RKCursorType.ResizeNorthEastSouthWest,
            CursorType.SizeAll => RKCursorType.SizeAll,
            CursorType.No => RKCursorType.OperationNotAllowed,
            CursorType.AppStarting => RKCursorType.AppStarting,
            CursorType.Custom => RKCursorType.Custom,
            _ => RKCursorType.Arrow,
        };
    }
}
