using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

[ComImport]
[Guid("8C7B80BF-EE42-4b59-B1DF-55668E1BDCA8")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSampleGrabberSinkCallback
{
    // IMFClockStateSink
    [PreserveSig] int OnClockStart(long hnsSystemTime, long llClockStartOffset);
    [PreserveSig] int OnClockStop(long hnsSystemTime);
    [PreserveSig] int OnClockPause(long hnsSystemTime);
    [PreserveSig] int OnClockRestart(long hnsSystemTime);
    [PreserveSig] int OnClockSetRate(long hnsSystemTime, float flRate);

    [PreserveSig] int OnSetPresentationClock(nint pPresentationClock);
    [PreserveSig] int OnProcessSample(ref Guid guidMajorMediaType, uint dwSampleFlags, long llSampleTime, long llSampleDuration, nint pSampleBuffer, uint dwSampleSize);
    [PreserveSig] int OnShutdown();
}
