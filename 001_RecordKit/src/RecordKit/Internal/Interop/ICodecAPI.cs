using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

[ComImport]
[Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICodecAPI
{
    [PreserveSig] int IsSupported(ref Guid api);
    [PreserveSig] int IsModifiable(ref Guid api);
    [PreserveSig] int GetParameterRange(ref Guid api, out VARIANT valueMin, out VARIANT valueMax, out VARIANT steppingDelta);
    [PreserveSig] int GetParameterValues(ref Guid api, out nint values, out uint valuesCount);
    [PreserveSig] int GetDefaultValue(ref Guid api, out VARIANT value);
    [PreserveSig] int GetValue(ref Guid api, out VARIANT value);
}
