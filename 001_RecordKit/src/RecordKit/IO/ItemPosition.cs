namespace RecordKit.Internal;

internal enum ItemPosition
{
    First,
    Subsequent,
    SubsequentRepeat,
}

internal enum TimelineItemPosition
{
    First,
    Subsequent,
    FirstAfterDiscontinuation,
}
