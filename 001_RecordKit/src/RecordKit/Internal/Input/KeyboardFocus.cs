namespace RecordKit.Internal.Input;

internal readonly record struct KeyboardFocus(bool InCurrentProcess, nint Layout);
