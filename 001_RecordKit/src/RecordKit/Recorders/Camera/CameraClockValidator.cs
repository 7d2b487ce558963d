using System;

namespace RecordKit.Recorders.Camera;

/// <summary>
/// Why the camera's clock wasn't trusted — <c>None</c> when it was. A recording
/// with no frame PTS at all yields <see cref="Unstamped"/>, distinct from too few
/// valid stamps.
/// </summary>
internal enum ClockRejection
{
	None,
	NotEnoughSamples,
	Unstamped,
	NotAdvancing,
	RateMismatch,
	ErraticOffset,
}

/// <summary>
/// The evidence behind a camera's clock verdict (see
/// <see cref="CameraClockValidator"/>).
/// </summary>
/// <param name="Decided">The evidence settled — it either cleared the clock, or the recording ended before it could.</param>
/// <param name="Trusted">
/// PTS is on the same timeline as arrival.
/// </param>
/// <param name="Rejection">Why it wasn't — <see cref="ClockRejection.None"/> when <see cref="Trusted"/>.</param>
/// <param name="Samples">Stamped frames observed.</param>
/// <param name="ObservedSeconds">Arrival time the samples spanned.</param>
/// <param name="RateRatio">PTS span per arrival span over the samples; 1 is rate preservation.</param>
/// <param name="OffsetSpreadMs">Spread of (arrival − pts) across the samples.</param>
internal readonly record struct ClockVerdict(
	bool Decided,
	bool Trusted,
	ClockRejection Rejection,
	int Samples,
	double ObservedSeconds,
	double RateRatio,
	double OffsetSpreadMs)
{
	// Undecided placeholder.
	internal static ClockVerdict Pending(int samples) => new(
		Decided: false, Trusted: false, Rejection: ClockRejection.None, Samples: samples,
		ObservedSeconds: 0, RateRatio: 0, OffsetSpreadMs: 0);
}

/// <summary>
/// Judges whether one recording's frame PTS runs on the arrival timestamps' clock.
///
/// Fed each frame's arrival and PTS until decided: on one clock the PTS advances
/// strictly, its rate matches arrival's, and the (arrival − pts) offset stays
/// stable. The decision waits for <see cref="MinSamples"/> stamps over at least
/// <see cref="MinObservation"/>; <see cref="MaxObservation"/> is the ceiling, after
/// which the evidence is weighed as gathered.
/// </summary>
internal sealed class CameraClockValidator
{
    /// <summary>When the clock is still undecided at this span, weigh the evidence as gathered.</summary>
    internal static readonly TimeSpan MaxObservation = TimeSpan.FromSeconds(5);

    /// <summary>Required before the decision commits — time to see whether the next sample departs.</summary>
    internal static readonly TimeSpan MinObservation = TimeSpan.FromSeconds(1);

    /// <summary>Enough stamps once this much time was observed — decide as soon as both hold.</summary>
    internal const int MinSamples = 20;

    /// <summary>
    /// PTS seconds per arrival second across the samples, required to be this
    /// close to 1.
    /// </summary>
    internal const double MaxRateDeviation = 0.08;

    /// <summary>Worst (arrival − pts) spread across the samples; an erratic offset is rejected.</summary>
    internal static readonly TimeSpan MaxOffsetSpread = TimeSpan.FromMilliseconds(250);

    int _observations;
    long _firstObsArrival;  // anchors total observed time; any frame counts as an observation
    long _lastObsArrival;

    int _samples;
    long _firstArrival;
    long _firstPts;
    long _lastArrival;
    long _lastPts;
    long _minOffset;    // (arrival − pts) extremes over the samples
    long _maxOffset;
    bool _sawNonAdvancing;  // a PTS that did not advance

    ClockVerdict _verdict = ClockVerdict.Pending(0);

    internal ClockVerdict Verdict => _verdict;

    /// <summary>
    /// One observed frame: <paramref name="arrivalTicks"/> its arrival,
    /// <paramref name="ptsTicks"/> the camera's presentation time, null for frames
    /// the source didn't stamp. Every observation counts toward
    /// <see cref="MinObservation"/> / <see cref="MaxObservation"/>; only stamped
    /// frames produce a sample.
    /// </summary>
    internal ClockVerdict Observe(long arrivalTicks, long? ptsTicks)
    {
        // Once decided, the verdict is frozen and later frames are ignored, so each recording is
        // judged on one window only.
        if (_verdict.Decided) return _verdict;

        if (_observations == 0) _firstObsArrival = arrivalTicks;
        _observations++;
        _lastObsArrival = arrivalTicks;

        if (ptsTicks is { } pts)
        {
            if (_samples == 0)
            {
                _samples = 1;
                _firstArrival = _lastArrival = arrivalTicks;
                _firstPts = _lastPts = pts;
                _minOffset = _maxOffset = arrivalTicks - pts;
            }
            else
            {
                // Strictly forward only.
                if (pts <= _lastPts) _sawNonAdvancing = true;
                _samples++;
                _lastArrival = arrivalTicks;
                _lastPts = pts;
                var offset = arrivalTicks - pts;
                if (offset < _minOffset) _minOffset = offset;
                if (offset > _maxOffset) _maxOffset = offset;
            }
        }

        // This uses every frame, stamped or not, so an unstamped stream still reaches
        // MaxObservation and ends as Unstamped rather than waiting forever.
        var observed = _lastObsArrival - _firstObsArrival;
        var evidence = _samples >= MinSamples && observed >= MinObservation.Ticks;
        var exhausted = observed >= MaxObservation.Ticks;
        if (!evidence && !exhausted) return _verdict = ClockVerdict.Pending(_samples);
        if (_samples == 0) return Decide(false, ClockRejection.Unstamped, 0, 0);

        var arrivalSpan = _lastArrival - _firstArrival;
        // At least 3 samples and a positive arrival span are needed; a zero span would divide by
        // zero in the rate below.
        if (_samples < 3 || arrivalSpan <= 0)
            return Decide(false, ClockRejection.NotEnoughSamples, 0, 0);
        var ptsSpan = _lastPts - _firstPts;
        // For example, 1.9 s of PTS over 2.0 s of arrival gives 0.95, which passes; 1.1 is off by
        // 0.1 (more than 0.08) and gives RateMismatch.
        var rateRatio = (double)ptsSpan / arrivalSpan;
        // For example, offsets ranging from 100 ms to 300 ms give a 200 ms spread, which is under
        // the 250 ms limit.
        var spreadMs = (_maxOffset - _minOffset) / (double)TimeSpan.TicksPerMillisecond;
        // Checks run in this order and the first failure is reported. When the window ran out
        // without enough evidence and every check passed, the clock is still not trusted.
        var rejection = _sawNonAdvancing ? ClockRejection.NotAdvancing
            : Math.Abs(rateRatio - 1) > MaxRateDeviation ? ClockRejection.RateMismatch
            : _maxOffset - _minOffset > MaxOffsetSpread.Ticks ? ClockRejection.ErraticOffset
            : !evidence ? ClockRejection.NotEnoughSamples
            : ClockRejection.None;
        return Decide(rejection == ClockRejection.None, rejection, rateRatio, spreadMs);
    }

    /// <summary>
    /// Decide from what the recording produced when it ended undecided. The clock
    /// is never trusted here; the rejection names the first check that failed, or
    /// <see cref="ClockRejection.NotEnoughSamples"/> when none did.
    /// </summary>
    internal ClockVerdict Finish()
    {
        if (_verdict.Decided) return _verdict;
        // This repeats the Observe checks, but the verdict is untrusted whatever they show.
        if (_samples < 3) return Decide(false, ClockRejection.NotEnoughSamples, 0, 0);
        var arrivalSpan = _lastArrival - _firstArrival;
        if (arrivalSpan <= 0) return Decide(false, ClockRejection.NotEnoughSamples, 0, 0);
        var rateRatio = (double)(_lastPts - _firstPts) / arrivalSpan;
        var spreadMs = (_maxOffset - _minOffset) / (double)TimeSpan.TicksPerMillisecond;
        var rejection = _sawNonAdvancing ? ClockRejection.NotAdvancing
            : Math.Abs(rateRatio - 1) > MaxRateDeviation ? ClockRejection.RateMismatch
            : _maxOffset - _minOffset > MaxOffsetSpread.Ticks ? ClockRejection.ErraticOffset
            : ClockRejection.NotEnoughSamples;
        return Decide(false, rejection, rateRatio, spreadMs);
    }

    ClockVerdict Decide(bool trusted, ClockRejection rejection, double rateRatio, double spreadMs)
    {
        // This is the span of stamped samples only, so it can be shorter than the observation span
        // that triggered the decision.
        var observed = _samples > 0 ? (_lastArrival - _firstArrival) / (double)TimeSpan.TicksPerSecond : 0;
        return _verdict = new ClockVerdict(
            Decided: true,
            Trusted: trusted,
            Rejection: rejection,
            Samples: _samples,
            ObservedSeconds: observed,
            RateRatio: rateRatio,
            OffsetSpreadMs: spreadMs);
    }
}
