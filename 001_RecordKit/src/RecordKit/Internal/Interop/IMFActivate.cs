using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

[ComImport]
[Guid("7FEE9E9A-4A89-47a6-899C-B6A53A70FB67")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFActivate : IMFAttributes
{
    [PreserveSig] new int GetItem(ref Guid guidKey, nint pValue);
    [PreserveSig] new int GetItemType(ref Guid guidKey, out uint pType);
    new void CompareItem(ref Guid guidKey, nint value, [MarshalAs(UnmanagedType.Bool)] out bool pbResult);
    new void Compare(IMFAttributes pTheirs, int matchType, [MarshalAs(UnmanagedType.Bool)] out bool pbResult);
    [PreserveSig] new int GetUINT32(ref Guid guidKey, out uint punValue);
    [PreserveSig] new int GetUINT64(ref Guid guidKey, out ulong punValue);
    [PreserveSig] new int GetDouble(ref Guid guidKey, out double pfValue);
    [PreserveSig] new int GetGUID(ref Guid guidKey, out Guid pguidValue);
    [PreserveSig] new int GetStringLength(ref Guid guidKey, out uint pcchLength);
    [PreserveSig] new int GetString(ref Guid guidKey, nint pwszValue, uint cchBufSize, out uint pcchLength);
    [PreserveSig] new int GetAllocatedString(ref Guid guidKey, out nint ppwszValue, out uint pcchLength);
    [PreserveSig] new int GetBlobSize(ref Guid guidKey, out uint pcbBlobSize);
    [PreserveSig] new int GetBlob(ref Guid guidKey, nint pBuf, uint cbBufSize, out uint pcbBlobSize);
    [PreserveSig] new int GetAllocatedBlob(ref Guid guidKey, out nint ppBuf, out uint pcbSize);
    [PreserveSig] new int GetUnknown(ref Guid guidKey, ref Guid riid, out nint ppv);
    new void SetItem(in Guid guidKey, nint value);
    new void DeleteItem(in Guid guidKey);
    new void DeleteAllItems();
    new void SetUINT32(in Guid guidKey, uint unValue);
    new void SetUINT64(in Guid guidKey, ulong unValue);
    new void SetDouble(in Guid guidKey, double fValue);
    new void SetGUID(in Guid guidKey, in Guid guidValue);
    new void SetString(in Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] string wszValue);
    new void SetBlob(in Guid guidKey, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pBuf, uint cbBufSize);
    new void SetUnknown(in Guid guidKey, [MarshalAs(UnmanagedType.IUnknown)] object? pUnknown);
    new void LockStore();
    new void UnlockStore();
    new void GetCount(out uint pcItems);
    new void GetItemByIndex(uint unIndex, out Guid pguidKey, nint pValue);
    new void CopyAllItems(IMFAttributes pDest);

    void ActivateObject(ref Guid riid, out nint ppv);
    void ShutdownObject();
    void DetachObject();
}
