namespace RecordKit.Internal.Input;

internal sealed class DisplayCoordinateMapper : IInputCoordinateMapper
{
    private readonly int _cropX, _cropY, _cropW, _cropH;

    public DisplayCoordinateMapper(int cropX, int cropY, int cropW, int cropH)
    {
        _cropX = cropX;
        _cropY = cropY;
        _cropW = cropW;
        _cropH = cropH;
    }

    public MappedPoint Map(int x, int y)
    {
        var inside = x >= _cropX && x < _cropX + _cropW
                     && y >= _cropY && y < _cropY + _cropH;
        double nx = (double)(x - _cropX) / _cropW;
        double ny = (double)(y - _cropY) / _cropH;
        return new MappedPoint(nx, ny, inside);
    }

    public bool DropsOutsideObservations => false;

    public string Describe() => $"crop=({_cropX},{_cropY},{_cropW}x{_cropH})";
}
