using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

[ComImport]
[Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioClient
{
    void Initialize(AUDCLNT_SHAREMODE ShareMode, AUDCLNT_STREAMFLAGS StreamFlags, long hnsBufferDuration, long hnsPeriodicity, nint pFormat, nint AudioSessionGuid);

    void GetBufferSize(out uint pNumBufferFrames);

    void GetStreamLatency(out long phnsLatency);

    void GetCurrentPadding(out uint pNumPaddingFrames);

    // S_FALSE (a closest match offered) is a success code, so the HRESULT is returned as is.
    [PreserveSig]
    int IsFormatSupported(AUDCLNT_SHAREMODE ShareMode, nint pFormat, out nint ppClosestMatch);

    void GetMixFormat(out nint ppDeviceFormat);

    void GetDevicePeriod(out long phnsDefaultDevicePeriod, out long phnsMinimumDevicePeriod);

    void Start();

    void Stop();

    void Reset();

    void SetEventHandle(nint eventHandle);

    void GetService(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
}
