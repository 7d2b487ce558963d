/*
 * Declares a clock contract that exposes counter, frequency and start operations, plus a separate
 * event source for observed frame timestamps.
 */
namespace RecordKit.Internal;

internal interface IClock
{
    double ElapsedSeconds { get; }

    long RawCounter { get; }

    long Frequency { get; }

    long StartCounter { get; }

    void Start();

    void StartAtSystemRelativeTime(TimeSpan srt);
}

internal interface IFrameTimestampSource
{
    event EventHandler<TimeSpan> FrameTimestampObserved;
}
