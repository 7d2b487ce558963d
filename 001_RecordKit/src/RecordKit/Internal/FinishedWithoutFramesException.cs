namespace RecordKit.Internal;

/// <summary>
/// Thrown by a bounded stream's Finish when no items were appended before the interval
/// ended.
/// </summary>
internal sealed class FinishedWithoutFramesException()
    : Exception("Finish was called without any items having been appended (or was called a second time).");
