using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

[ComImport]
[Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDXGIDevice
{
    // IDXGIObject
    [PreserveSig] int SetPrivateData(ref Guid name, uint dataSize, nint pData);
    [PreserveSig] int SetPrivateDataInterface(ref Guid name, nint pUnknown);
    [PreserveSig] int GetPrivateData(ref Guid name, ref uint pDataSize, nint pData);
    [PreserveSig] int GetParent(ref Guid riid, out nint ppParent);

    [PreserveSig] int GetAdapter(out nint pAdapter);
}
