using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

[ComImport]
[Guid("eb533d5d-2db6-40f8-97a9-494692014f07")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFDXGIDeviceManager
{
    [PreserveSig] int CloseDeviceHandle(nint hDevice);
    [PreserveSig] int GetVideoService(nint hDevice, ref Guid riid, out nint ppService);
    [PreserveSig] int LockDevice(nint hDevice, ref Guid riid, out nint ppUnkDevice, [MarshalAs(UnmanagedType.Bool)] bool fBlock);
    [PreserveSig] int OpenDeviceHandle(out nint phDevice);
    [PreserveSig] int ResetDevice(nint pUnkDevice, uint resetToken);
    [PreserveSig] int TestDevice(nint hDevice);
    [PreserveSig] int UnlockDevice(nint hDevice, [MarshalAs(UnmanagedType.Bool)] bool fSaveState);
}
