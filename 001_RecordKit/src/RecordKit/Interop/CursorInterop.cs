/*
 * Lays out the Win32 cursor and extended icon info structs for marshaling; each cbSize must hold
 * the struct size before use.
 */
using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

internal struct CURSORINFO
{
    public int cbSize;
    public int flags;
    public nint hCursor;
    public POINT ptScreenPos;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct ICONINFOEXW
{
    public int cbSize;
    [MarshalAs(UnmanagedType.Bool)]
    public bool fIcon;
    public int xHotspot;
    public int yHotspot;
    public nint hbmMask;
    public nint hbmColor;
    public ushort wResID;
    /// <summary>
    /// Unicode with SizeConst 260 embeds each name as a fixed 260-character inline buffer.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string szModName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string szResName;
}
