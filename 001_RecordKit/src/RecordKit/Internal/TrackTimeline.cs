using Microsoft.Extensions.Logging;

namespace RecordKit.Internal;

/// <summary>
/// Turns per-item presentation timestamps (100 ns units) into per-item durations on the
/// track's timescale. End PTSes are rounded to the timescale relative to the anchored
/// origin PTS and set against the item's decode time.
///
/// A PTS that steps back behind the last position means a new clock origin: the timeline
/// is rebased so the item continues at its own decode time instead of overlapping what
/// was already written.
///
/// Every item gets a duration of at least one unit, so rounding never produces a
/// zero-length item.
/// </summary>
internal sealed class TrackTimeline
{
    private readonly ILogger _logger;
    private readonly string _owner;
    private readonly uint _timescale;

    private long? _originPts;
    private long _rebase;
    private long _lastPosition;
    private int _rebaseCount;

    public TrackTimeline(ILogger logger, string owner, uint timescale)
    {
        _logger = logger;
        _owner = owner;
        _timescale = timescale;
    }

    public void Anchor(long pts)
    {
        _originPts ??= pts;
    }

    /// <summary>
    /// Returns the duration to give the item decoded at <paramref name="decodeTime"/>
    /// whose presentation ends at <paramref name="endPts"/>, and advances
    /// <paramref name="decodeTime"/> past it.
    /// </summary>
    public uint Advance(ref long decodeTime, long endPts)
    {
        var position = Round(endPts - _originPts!.Value) + _rebase;
        if (position < _lastPosition)
        {
            // Counts every episode; logs the first few and then every 500th.
            if (++_rebaseCount <= 5 || _rebaseCount % 500 == 0)
            {
                _logger.LogWarning(
                    "{Owner}: PTS {Pts} steps back {Behind} units; rebasing the timeline (#{Count})",
                    _owner, endPts, _lastPosition - position, _rebaseCount);
            }

            _rebase += decodeTime - position;
            position = decodeTime;
        }

        _lastPosition = position;
        var duration = Math.Max(1, position - decodeTime);
        decodeTime += duration;
        return (uint)duration;
    }

    private long Round(long ticks100ns) =>
        ticks100ns >= 0
            ? (ticks100ns * _timescale + 5_000_000) / TimeSpan.TicksPerSecond
            : -((-ticks100ns * _timescale + 5_000_000) / TimeSpan.TicksPerSecond);
}
