/*
 * Mirrors Direct3D 11 and DXGI structs and enums for device creation, mapping, copy boxes and
 * video views.
 */
namespace RecordKit.Internal.Interop;

public struct D3D11_BOX
{
    /// <summary>
    /// Right, Bottom and Back are exclusive, so a 4-pixel-wide box that starts at Left 0 has Right
    /// 4.
    /// </summary>
    public uint Left;
    public uint Top;
    public uint Front;
    public uint Right;
    public uint Bottom;
    public uint Back;
}

[Flags]
public enum D3D11_CREATE_DEVICE_FLAG : uint
{
    D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20,
    D3D11_CREATE_DEVICE_VIDEO_SUPPORT = 0x800,
}

public struct D3D11_MAPPED_SUBRESOURCE
{
    public nint pData;
    /// <summary>
    /// Rows may be padded, so step through them by RowPitch rather than by width times pixel size.
    /// </summary>
    public uint RowPitch;
    public uint DepthPitch;
}

internal struct D3D11_VIDEO_PROCESSOR_INPUT_VIEW_DESC
{
    public uint FourCC;
    public uint ViewDimension;
    public uint MipSlice;
    public uint ArraySlice;
}

internal struct D3D11_VIDEO_PROCESSOR_OUTPUT_VIEW_DESC
{
    public uint ViewDimension;
    public uint MipSlice;
    public uint FirstArraySlice;
    public uint ArraySize;
}

public enum D3D_DRIVER_TYPE
{
    D3D_DRIVER_TYPE_UNKNOWN = 0,
    D3D_DRIVER_TYPE_HARDWARE = 1,
}

public struct DXGI_SAMPLE_DESC
{
    public uint Count;
    public uint Quality;
}
