/*
 * Declares two position markers for audio items: first and subsequent.
 */
namespace RecordKit.Internal;

internal enum AudioItemPosition
{
    First,
    Subsequent,
}
