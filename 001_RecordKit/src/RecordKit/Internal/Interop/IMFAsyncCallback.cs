using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

[ComImport]
[Guid("a27003cf-2354-4f2a-8d6a-ab7cff15437e")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFAsyncCallback
{
    [PreserveSig] int GetParameters(out uint pdwFlags, out uint pdwQueue);
    [PreserveSig] int Invoke(nint pAsyncResult);
}
