/*
 * Declares position markers for items within a sequence and on a timeline.
 */
namespace RecordKit.Internal;

internal enum ItemPosition
{
    First,
    Subsequent,
    SubsequentRepeat,
    Last,
}

internal enum TimelineItemPosition
{
    First,
    Subsequent,
    FirstAfterDiscontinuation,
}
