using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

/// <summary>Raw byte access to a WinRT <c>IMemoryBufferReference</c> (MemoryBuffer.h).</summary>
[ComImport]
[Guid("5b0d3235-4dba-4d44-865e-8f1d0e4fd04d")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal unsafe interface IMemoryBufferByteAccess
{
    void GetBuffer(out byte* value, out uint capacity);
}
