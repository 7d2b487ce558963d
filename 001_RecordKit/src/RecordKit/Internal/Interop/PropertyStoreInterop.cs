using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct PROPERTYKEY
{
    public Guid fmtid;
    public uint pid;

    public PROPERTYKEY(Guid fmtid, uint pid)
    {
        this.fmtid = fmtid;
        this.pid = pid;
    }
}

/// <summary>
/// PROPVARIANT: the type tag, three reserved words, then a union as wide as two pointers.
/// Only <c>VT_LPWSTR</c> values are read; free with <see cref="PropVariantInterop.PropVariantClear"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct PROPVARIANT
{
    public const ushort VT_LPWSTR = 31;

    public ushort vt;
    public ushort wReserved1;
    public ushort wReserved2;
    public ushort wReserved3;
    public nint pointerValue;
    public nint secondWord;
}

[ComImport]
[Guid("886D8EEB-8CF2-4446-8D02-CDBA1DBDCF99")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPropertyStore
{
    void GetCount(out uint cProps);

    void GetAt(uint iProp, out PROPERTYKEY pkey);

    void GetValue(ref PROPERTYKEY key, out PROPVARIANT pv);

    void SetValue(ref PROPERTYKEY key, ref PROPVARIANT propvar);

    void Commit();
}

internal static class PropVariantInterop
{
    [DllImport("ole32.dll")]
    public static extern int PropVariantClear(ref PROPVARIANT pvar);
}
