using System.Runtime.InteropServices;

namespace RecordKit.Internal;

internal sealed class QpcClock : IClock
{
    /// <summary>
    /// Zero means not started; ElapsedSeconds reports 0 until Start or StartAtSystemRelativeTime
    /// sets it.
    /// </summary>
    private long _start;
    private readonly long _freq;

    public QpcClock()
    {
        QueryPerformanceFrequency(out _freq);
    }

    /// <summary>
    /// Counts per second (the QPC frequency).
    /// </summary>
    public long Frequency => _freq;

    /// <summary>
    /// The counter value the clock currently counts up from.
    /// </summary>
    public long StartCounter => _start;

    public long RawCounter
    {
        get
        {
            QueryPerformanceCounter(out var counter);
            return counter;
        }
    }

    public double ElapsedSeconds
    {
        get
        {
            var start = _start;
            if (start == 0) return 0;
            QueryPerformanceCounter(out var now);
            // Floating-point division keeps fractions of a second.
            return (double)(now - start) / _freq;
        }
    }

    public void Start()
    {
        QueryPerformanceCounter(out _start);
    }

    /// <summary>
    /// Sets the start counter to the QPC value that corresponds to
    /// <paramref name="srt"/> on the system-relative timeline, so elapsed time counts
    /// from that moment.
    /// </summary>
    public void StartAtSystemRelativeTime(TimeSpan srt)
    {
        // Whole seconds and the remainder are scaled apart so that Ticks * _freq cannot overflow
        // for long times. With a 10,000,000 Hz frequency, 1.5 s gives 10,000,000 + 5,000,000 =
        // 15,000,000.
        var secs = srt.Ticks / TimeSpan.TicksPerSecond;
        var rem = srt.Ticks % TimeSpan.TicksPerSecond;
        _start = secs * _freq + rem * _freq / TimeSpan.TicksPerSecond;
    }

    [DllImport("kernel32.dll")]
    private static extern bool QueryPerformanceCounter(out long count);

    [DllImport("kernel32.dll")]
    private static extern bool QueryPerformanceFrequency(out long frequency);
}
