using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

[ComImport]
[Guid("2411e7e1-12ac-4ccf-bd14-9798e8534dc0")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDXGIAdapter
{
    // IDXGIObject
    [PreserveSig] int SetPrivateData(ref Guid name, uint dataSize, nint pData);
    [PreserveSig] int SetPrivateDataInterface(ref Guid name, nint pUnknown);
    [PreserveSig] int GetPrivateData(ref Guid name, ref uint pDataSize, nint pData);
    [PreserveSig] int GetParent(ref Guid riid, out nint ppParent);

    [PreserveSig] int EnumOutputs(uint output, out nint ppOutput);
    [PreserveSig] int GetDesc(out DXGI_ADAPTER_DESC pDesc);
}
