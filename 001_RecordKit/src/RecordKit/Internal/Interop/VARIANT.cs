using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

/// <summary>The parts of an OLE VARIANT that are read here: the type tag and a VT_UI4 value.</summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct VARIANT
{
    [FieldOffset(0)] public ushort vt;
    [FieldOffset(8)] public uint ulVal;
}
