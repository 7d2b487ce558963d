using System;

namespace RecordKit.Recorders.Camera;

/// <summary>
/// Pinned is set only for an override and Verdict only for a validator decision; the other field
/// keeps its default.
/// </summary>
internal readonly record struct ClockDecision(
    bool Overridden,
    CameraClockMode? Pinned,
    ClockVerdict Verdict,
    bool TrustsDevice);

/// <summary>
/// Picks the timeline that gets stamped on frames: device time or the arrival tick.
///
/// <para>Until the validator's verdict lands, arrival ticks are stamped, and only a Trusted verdict switches
/// to device time — see <see cref="ClockVerdict"/> and <see cref="CameraClockValidator"/>.</para>
///
/// <para>Kept instance-per-capture so a recapture re-validates.</para>
/// </summary>
internal sealed class CameraFrameClock
{
    private readonly CameraClockValidator _validator = new();
    private readonly CameraClockMode? _override;

    private bool _decided;
    private bool _trustDevice;
    // PTS → arrival anchor for device-time stamping: the device timeline keeps its own inter-frame intervals,
    // but it is re-linked to the arrival clock whenever the two diverge.
    private bool _haveAnchor;
    private long _anchorArrival;
    private long _anchorPts;
    private long _lastTicks;
    // The decision made while stamping, kept until the caller takes it.
    private ClockDecision? _pendingDecision;

    internal CameraFrameClock(CameraClockMode? clockOverride = null) => _override = clockOverride;

    /// <summary>Set once the verdict lands (instantly under a <see cref="CameraClockMode"/> override).</summary>
    internal bool HasDecided => _decided;

    /// <summary>True while device time is the chosen clock.</summary>
    internal bool TrustsDeviceClock => _trustDevice;

    /// <summary>The decision a frame's stamping made, in a form the caller can log — once. Returns null when
    /// there is no decision waiting to be taken.</summary>
    internal ClockDecision? TakeDecision()
    {
        // Clearing it makes each decision available once; since _decided latches, only one
        // decision per instance is ever produced.
        var decision = _pendingDecision;
        _pendingDecision = null;
        return decision;
    }

    /// <summary>
    /// Stamps a frame that arrived at <paramref name="arrivalTicks"/>. <paramref name="ptsTicks"/> is the device
    /// stamp, or null when the source doesn't carry one. Results are strictly monotonic.
    /// </summary>
    internal long Next(long arrivalTicks, long? ptsTicks)
    {
        Decide(arrivalTicks, ptsTicks);
        // The PTS→arrival anchor only applies once the device clock is trusted and the frame carries a stamp.
        long result;
        if (_trustDevice && ptsTicks is { } pts)
        {
            if (!_haveAnchor)
            {
                _haveAnchor = true;
                _anchorArrival = arrivalTicks;
                _anchorPts = pts;
            }
            // Device intervals are kept relative to the anchor: anchor arrival 1000 and PTS 500,
            // then a PTS of 833 stamps 1333.
            result = _anchorArrival + (pts - _anchorPts);

            // The anchor is latched at first use, so a device timeline that jumps afterwards would leave later
            // frames far from their arrival time; re-link whenever the two drift apart by more than the limit.
            if (Math.Abs(result - arrivalTicks) > MaxAnchorDivergence.Ticks)
            {
                result = arrivalTicks;
                _anchorArrival = arrivalTicks;
                _anchorPts = pts;
            }
        }
        else
        {
            result = arrivalTicks;
        }

        // Strictly monotonic: each stamp is at least one tick past the previous one.
        var stamped = Math.Max(result, _lastTicks + 1);
        _lastTicks = stamped;
        return stamped;
    }

    /// <summary>
    /// Asks the validator for its verdict at end of stream.
    /// </summary>
    internal ClockVerdict FinishValidation() => _validator.Finish();

    private void Decide(long arrivalTicks, long? ptsTicks)
    {
        if (_decided) return;

        // An override pins the decision before the first sample. No verdict: there isn't one.
        if (_override is { } pinned)
        {
            _decided = true;
            // The decision latches on the first frame, so if that frame has no PTS, device time
            // stays off for the whole capture even under a DeviceSystemRelative override.
            _trustDevice = pinned == CameraClockMode.DeviceSystemRelative && ptsTicks is not null;
            _pendingDecision = new ClockDecision(
                Overridden: true, Pinned: pinned, Verdict: default, TrustsDevice: _trustDevice);
            return;
        }

        var verdict = _validator.Observe(arrivalTicks, ptsTicks);
        // Until a verdict lands, every frame is fed to the validator; once decided, Decide returns
        // early and the validator sees no further frames.
        if (!verdict.Decided) return;
        _decided = true;
        _trustDevice = verdict.Trusted;
        _pendingDecision = new ClockDecision(
            Overridden: false, Pinned: default, Verdict: verdict, TrustsDevice: _trustDevice);
    }

    internal static readonly TimeSpan MaxAnchorDivergence = TimeSpan.FromSeconds(2);
}
