using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

[ComImport]
[Guid("ad4c1b00-4bf7-422f-9175-756693d9130d")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFByteStream
{
}
