namespace RecordKit.Internal.Input;

/// <summary>
/// State the cursor sampler publishes for the hook engine.
/// </summary>
internal sealed class SharedRecorderState
{
    private volatile RKCursorType _currentCursor = RKCursorType.Arrow;

    public RKCursorType CurrentCursor
    {
        get => _currentCursor;
        set => _currentCursor = value;
    }
}
