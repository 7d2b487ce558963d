using System;
using Microsoft.Extensions.Logging;

namespace RecordKit.Internal.Interop
{
    /// <summary>
    /// Accounts for what the capture loop received, compared with WASAPI's reported positions:
    /// what the device handed over against how long it had been handing it over.
    /// </summary>
    internal sealed class WasapiCaptureGapTracker
    {
        private const long GapToleranceTicks = 10_000;              // one ms: within this, positions are consecutive
        private const long OverlapToleranceTicks = 50_000;          // five: QPC the device reports is never quite the same twice
        // Windows rather than single packets, because a single pair spans everything that
        // happened between them and answered the wrong question. Five seconds per window.
        private const long WindowTicks = 50_000_000;
        private const double DegradedBelow = 0.9;                   // sticky floor: coverage below this and it stays
        private const double RecoveredAbove = 0.98;                 // a full window of this, or a stall, and it clears
        private const long StallGapTicks = 20_000_000;              // two seconds of nothing is unambiguous

        private readonly ILogger _logger;
        private readonly uint _sampleRate;
        private readonly bool _gapsAreLoss;

        private long _expectedPositionTicks = -1;
        private long _firstPositionTicks = -1;
        private long _lastPositionTicks;
        private long _lastPacketTicks;
        private long _framesCaptured;

        private long _gapCount;
        private long _gapTicksTotal;
        private long _largestGapTicks;
        private long _overlapCount;
        private long _discontinuityCount;
        private long _timestampErrorCount;
        private long _silentPacketCount;

        // What the last complete window came to, rather than an average across the whole take. An
        // average lets an early collapse hide behind later recovery.
        private long _windowStartPositionTicks = -1;
        private long _windowFrames;
        private int _badWindows;

        public WasapiCaptureGapTracker(ILogger logger, uint sampleRate, bool gapsAreLoss = true)
        {
            _logger = logger;
            _sampleRate = sampleRate == 0 ? 48_000 : sampleRate;
            _gapsAreLoss = gapsAreLoss;
        }

        /// <summary>What has been accepted.</summary>
        public long CapturedTicks => (_framesCaptured * TimeSpan.TicksPerSecond) / _sampleRate;

        /// <summary>
        /// Device time between the first packet and the end of the last: what an uninterrupted
        /// capture would have accepted.
        /// </summary>
        public long ElapsedTicks
            => _firstPositionTicks < 0 ? 0 : (_lastPositionTicks - _firstPositionTicks) + _lastPacketTicks;

        public long GapTicksTotal => _gapTicksTotal;
        public long GapCount => _gapCount;
        public long OverlapCount => _overlapCount;
        public long DiscontinuityFlagCount => _discontinuityCount;

        /// <summary>1.0 means every tick of device time arrived. Below that the fraction went.</summary>
        public double Coverage => ElapsedTicks > 0 ? (double)CapturedTicks / ElapsedTicks : 1.0;

        /// <summary>
        /// What the most recent complete window came to, or null while the first window has yet to
        /// finish.
        /// </summary>
        public double? WindowCoverage { get; private set; }

        /// <summary>
        /// Whether the capture is currently falling short. Unlike the take-wide figure this clears
        /// when a later window comes back up.
        /// </summary>
        public bool IsDegraded { get; private set; }

        public void Record(long qpcPosition, uint numFrames, uint flags)
        {
            if (Has(flags, AUDCLNT_BUFFERFLAGS.AUDCLNT_BUFFERFLAGS_SILENT)) _silentPacketCount++;
            if (Has(flags, AUDCLNT_BUFFERFLAGS.AUDCLNT_BUFFERFLAGS_TIMESTAMP_ERROR)) _timestampErrorCount++;
            bool discontinuity = Has(flags, AUDCLNT_BUFFERFLAGS.AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY)
                && _expectedPositionTicks >= 0; // on the first packet the flag marks the start, which is not a fault
            if (discontinuity) _discontinuityCount++;

            if (_expectedPositionTicks < 0)
            {
                _firstPositionTicks = qpcPosition;
            }
            else
            {
                long delta = qpcPosition - _expectedPositionTicks;
                if (delta > GapToleranceTicks) RecordGap(delta, discontinuity);
                else if (delta < -OverlapToleranceTicks) RecordOverlap(delta);
            }

            _framesCaptured += numFrames;
            _lastPositionTicks = qpcPosition;
            _lastPacketTicks = numFrames * TimeSpan.TicksPerSecond / _sampleRate;
            _windowFrames += numFrames;
            if (_windowStartPositionTicks < 0) _windowStartPositionTicks = qpcPosition;
            long windowSpan = qpcPosition + _lastPacketTicks - _windowStartPositionTicks;
            if (windowSpan >= WindowTicks)
            {
                double c = (double)_windowFrames * TimeSpan.TicksPerSecond / _sampleRate / windowSpan;
                WindowCoverage = c;
                _windowStartPositionTicks = qpcPosition + _lastPacketTicks;
                _windowFrames = 0;
                // A single window below the line is not yet a verdict: it can be a startup
                // transient. Recovery clears the flag so it cannot outlive the fault that raised it.
                if (c < DegradedBelow)
                {
                    if (++_badWindows >= 2 && _gapsAreLoss) IsDegraded = true;
                }
                else
                {
                    _badWindows = 0;
                    if (c >= RecoveredAbove) IsDegraded = false;
                }
            }

            _expectedPositionTicks = Math.Max(_expectedPositionTicks, qpcPosition + _lastPacketTicks);
        }

        private void RecordGap(long deltaTicks, bool discontinuity)
        {
            _gapCount++;
            _gapTicksTotal += deltaTicks;
            if (deltaTicks > _largestGapTicks) _largestGapTicks = deltaTicks;
            if (deltaTicks >= StallGapTicks && _gapsAreLoss) IsDegraded = true;

            // Only the first few are logged; the hundredth adds nothing.
            if (discontinuity && _discontinuityCount <= 5)
                _logger.LogDebug("Capture gap #{N} ({GapMs:F1}ms) carried DATA_DISCONTINUITY", _gapCount, deltaTicks / 10_000.0);
        }

        private void RecordOverlap(long deltaTicks)
        {
            // An overlap is not a loss of audio, so it never degrades the take. It is counted
            // because a device reporting positions that go backwards is worth noting.
            _overlapCount++;
            if (_overlapCount <= 3)
                _logger.LogWarning("Capture packet went back {BackMs:F1}ms", -deltaTicks / 10_000.0);
        }

        public void LogSummary()
        {
            if (_firstPositionTicks < 0)
            {
                _logger.LogInformation("Capture gap summary: no packets received");
                return;
            }

            var level = _gapsAreLoss && Coverage < RecoveredAbove ? LogLevel.Warning : LogLevel.Information;
            _logger.Log(level,
                "Capture gap summary: {Captured:F2}s of audio over {Elapsed:F2}s of device time (coverage {Coverage:P1}), {Gaps} gaps totalling {Lost:F2}s (largest {Largest:F1}ms), {Flags} DATA_DISCONTINUITY, {Overlaps} overlaps, {Silent} silent, {Errors} bad timestamps",
                CapturedTicks / 10_000_000.0, ElapsedTicks / 10_000_000.0, Coverage,
                _gapCount, _gapTicksTotal / 10_000_000.0, _largestGapTicks / 10_000.0,
                _discontinuityCount, _overlapCount, _silentPacketCount, _timestampErrorCount);
        }

        private static bool Has(uint flags, AUDCLNT_BUFFERFLAGS flag) => (flags & (uint)flag) != 0;
    }
}
