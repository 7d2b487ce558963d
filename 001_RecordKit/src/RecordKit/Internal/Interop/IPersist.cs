using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

[ComImport]
[Guid("0000010c-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPersist
{
    [PreserveSig] int GetClassID(out Guid pClassID);
}
