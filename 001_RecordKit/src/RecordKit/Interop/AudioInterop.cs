/*
 * Declares the WASAPI enums and capture client interface used to open and read audio streams.
 * These COM methods lack PreserveSig, so a failing HRESULT throws an exception.
 */
using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

/// <summary>
/// Flags combine, so a value of 0x3 reports both a discontinuity and a silent packet.
/// </summary>
[Flags]
internal enum AUDCLNT_BUFFERFLAGS : uint
{
    AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY = 0x1,
    AUDCLNT_BUFFERFLAGS_SILENT = 0x2,
    AUDCLNT_BUFFERFLAGS_TIMESTAMP_ERROR = 0x4,
}

internal enum AUDCLNT_SHAREMODE
{
    AUDCLNT_SHAREMODE_SHARED = 0,
    AUDCLNT_SHAREMODE_EXCLUSIVE = 1,
}

[Flags]
internal enum AUDCLNT_STREAMFLAGS : uint
{
    None = 0,
    AUDCLNT_STREAMFLAGS_LOOPBACK = 0x20000,
}

internal enum CLSCTX : uint
{
    CLSCTX_ALL = 0x17,
}

internal enum EDataFlow
{
    eRender = 0,
    eCapture = 1,
    eAll = 2,
}

internal enum ERole
{
    eConsole = 0,
    eMultimedia = 1,
    eCommunications = 2,
}

[ComImport]
[Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioCaptureClient
{
    /// <summary>
    /// Each GetBuffer must be matched by a ReleaseBuffer with the frame count read before the next
    /// GetBuffer.
    /// </summary>
    void GetBuffer(out nint ppData, out uint pNumFramesToRead, out uint pdwFlags, out ulong pu64DevicePosition, out ulong pu64QPCPosition);

    void ReleaseBuffer(uint NumFramesRead);

    void GetNextPacketSize(out uint pNumFramesInNextPacket);
}
