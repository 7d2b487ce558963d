using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

[ComImport]
[Guid("6ef2a660-47c0-4666-b13d-cbb717f2fa2c")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaSink
{
    void GetCharacteristics(out uint pdwCharacteristics);
    void AddStreamSink(uint dwStreamSinkIdentifier, IMFMediaType pMediaType, out nint ppStreamSink);
    void RemoveStreamSink(uint dwStreamSinkIdentifier);
    void GetStreamSinkCount(out uint pcStreamSinkCount);
    void GetStreamSinkByIndex(uint dwIndex, out nint ppStreamSink);
    void GetStreamSinkById(uint dwStreamSinkIdentifier, out nint ppStreamSink);
    void SetPresentationClock(nint pPresentationClock);
    void GetPresentationClock(out nint ppPresentationClock);
    void Shutdown();
}
