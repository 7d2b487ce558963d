namespace RecordKit.Internal.Interop;

internal struct RECT
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

internal struct POINT
{
    public int x;
    public int y;
}
