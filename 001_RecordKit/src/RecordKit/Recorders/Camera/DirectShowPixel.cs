namespace RecordKit.Recorders.Camera;

/// <summary>Pixel layout of a DirectShow capture's connected media type. <see cref="Unknown"/> until it is read.</summary>
internal enum DirectShowPixel
{
    Unknown = 0,
    Unsupported,
    NV12,
    YUY2,
    RGB24,
    RGB32,
}
