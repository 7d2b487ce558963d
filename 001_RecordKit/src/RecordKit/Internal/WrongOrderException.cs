namespace RecordKit.Internal;

/// <summary>
/// Thrown when items of a stream are appended out of order (a buffer's reported time is
/// before or the same as the previous buffer's).
/// </summary>
internal sealed class WrongOrderException(TimeSpan previousTime, TimeSpan currentTime) : Exception(
    $"Item time {currentTime} is not strictly greater than previous time {previousTime}.")
{
    /// <summary>
    /// The two times that were compared. Equal times also count as out of order.
    /// </summary>
    public TimeSpan PreviousTime { get; } = previousTime;
    public TimeSpan CurrentTime { get; } = currentTime;
}
