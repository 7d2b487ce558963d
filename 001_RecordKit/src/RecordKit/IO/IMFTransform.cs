/*
 * Binds the Media Foundation IMFTransform COM interface so managed code can drive a transform
 * through stream queries, media type negotiation, messages, and the ProcessInput and ProcessOutput
 * calls. The Guid is the interface identifier the runtime uses when it casts a COM object to this
 * type. The declarations must stay in native vtable order, because COM dispatches by slot position
 * rather than by name, so reordering or removing a method would send every later call to the wrong
 * slot. PreserveSig makes each method return its HRESULT as an int for the caller to check,
 * instead of throwing.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RecordKit.Internal.Interop;

namespace RecordKit.Internal;

[ComImport]
[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFTransform
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetStreamLimits(out uint inputMinimum, out uint inputMaximum, out uint outputMinimum, out uint outputMaximum);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetStreamCount(out uint pcInput, out uint pcOutput);

    /// <summary>
    /// The caller allocates both arrays with at least inputIdCount and outputIdCount elements, and
    /// the transform fills them in place.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetStreamIDs(uint inputIdCount, [Out, MarshalAs(UnmanagedType.LPArray)] uint[] inputs, uint outputIdCount, [Out, MarshalAs(UnmanagedType.LPArray)] uint[] outputs);

    /// <summary>
    /// The info argument is a raw pointer, so the caller supplies and owns the memory that the
    /// stream info is written into.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetInputStreamInfo(uint id, nint info);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetOutputStreamInfo(uint id, out MftInteropHelpers.MFT_OUTPUT_STREAM_INFO info);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetAttributes(out nint ppAttributes);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetInputStreamAttributes(uint id, out nint ppAttributes);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetOutputStreamAttributes(uint id, out nint ppAttributes);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int DeleteInputStream(uint id);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int AddInputStreams(uint count, [In] uint[] ids);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetInputAvailableType(uint id, uint idx, out IMFMediaType type);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetOutputAvailableType(uint id, uint idx, out IMFMediaType type);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int SetInputType(uint id, IMFMediaType type, uint flags);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int SetOutputType(uint id, IMFMediaType type, uint flags);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetInputCurrentType(uint id, out IMFMediaType type);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetOutputCurrentType(uint id, out IMFMediaType type);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetInputStatus(uint id, out uint flags);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetOutputStatus(out uint flags);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int SetOutputBounds(long lower, long upper);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int ProcessEvent(uint id, nint ev);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int ProcessMessage(uint message, nuint param);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int ProcessInput(uint id, IMFSample sample, uint flags);

    /// <summary>
    /// The buffer array is marshaled both ways: the caller sets the stream id and sample in each
    /// entry, and the transform writes status and events back into the same entries.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int ProcessOutput(uint flags, uint count, [In, Out, MarshalAs(UnmanagedType.LPArray)] MftInteropHelpers.MFT_OUTPUT_DATA_BUFFER[] samples, out uint status);
}
