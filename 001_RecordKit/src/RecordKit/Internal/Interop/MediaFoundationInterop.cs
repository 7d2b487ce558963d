/*
 * Declares Media Foundation constants, P/Invoke entry points into mfplat, mfreadwrite, mf and
 * ole32, and helpers that pack two 32-bit values into one 64-bit media-type attribute. MFStartup
 * with MF_VERSION must succeed before the other Media Foundation calls, and MFShutdown ends that
 * session. Transform enumeration returns a CoTaskMem-allocated pointer array that the caller frees
 * with CoTaskMemFree.
 */
using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

/// <summary>
/// P/Invoke bindings for Media Foundation runtime functions.
/// </summary>
internal static class MediaFoundationInterop
{
    public const int S_OK = 0;

    /// <summary>
    /// The major value sits in the upper 16 bits and the minor in the lower: 2 &lt;&lt; 16 is
    /// 0x20000, and OR 0x0070 gives 0x20070.
    /// </summary>
    public const uint MF_VERSION = (2 << 16) | 0x0070;

    public const uint MFSTARTUP_FULL = 0;
    public const uint MF_ACCESSMODE_WRITE = 0x00000002;
    /// <summary>
    /// Read-write is the write bit 0x2 plus the read bit 0x1.
    /// </summary>
    public const uint MF_ACCESSMODE_READWRITE = 0x00000003;
    public const uint MF_OPENMODE_DELETE_IF_EXIST = 0x00000004;
    public const uint MF_FILEFLAGS_NONE = 0x00000000;

    public const uint MFVideoInterlace_Progressive = 2;

    /// <summary>
    /// The enumeration flags are separate bits meant to be ORed together; for example, SYNCMFT |
    /// HARDWARE is 0x5.
    /// </summary>
    public const uint MFT_ENUM_FLAG_SYNCMFT = 0x00000001;
    public const uint MFT_ENUM_FLAG_ASYNCMFT = 0x00000002;
    public const uint MFT_ENUM_FLAG_HARDWARE = 0x00000004;
    public const uint MFT_ENUM_FLAG_SORTANDFILTER = 0x00000040;

    public const uint MFT_MESSAGE_SET_D3D_MANAGER = 0x2;

    /// <summary>
    /// This is the PROPVARIANT type tag for a 32-bit unsigned integer.
    /// </summary>
    public const ushort VT_UI4 = 19;

    /// <summary>
    /// Each import returns the HRESULT as an int instead of throwing, so callers compare it to
    /// S_OK, and negative values are failures.
    /// </summary>
    [DllImport("mfplat.dll", PreserveSig = true)]
    public static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll", PreserveSig = true)]
    public static extern int MFShutdown();

    /// <summary>
    /// On success, pppMFTActivate points to an array of pcMFTActivate IMFActivate pointers; each
    /// one must be released and the array freed with CoTaskMemFree.
    /// </summary>
    [DllImport("mfplat.dll", PreserveSig = true)]
    public static extern int MFTEnumEx(
        Guid guidCategory,
        uint flags,
        nint pInputType,
        nint pOutputType,
        out nint pppMFTActivate,
        out uint pcMFTActivate);

    [DllImport("mfplat.dll", PreserveSig = true)]
    public static extern int MFTEnum2(
        Guid guidCategory,
        uint flags,
        nint pInputType,
        nint pOutputType,
        IMFAttributes pAttributes,
        out nint pppMFTActivate,
        out uint pnumMFTActivate);

    [DllImport("ole32.dll", PreserveSig = true)]
    public static extern void CoTaskMemFree(nint pv);

    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    public static extern int MFCreateSinkWriterFromURL(
        [MarshalAs(UnmanagedType.LPWStr)] string url,
        nint byteStream,
        nint attributes,
        out nint sinkWriter);

    [DllImport("mfplat.dll", PreserveSig = true)]
    public static extern int MFCreateMediaType(out IMFMediaType mediaType);

    [DllImport("mfplat.dll", PreserveSig = true)]
    public static extern int MFCreateMemoryBuffer(
        uint maxLength,
        out IMFMediaBuffer buffer);

    /// <summary>
    /// punkSurface is a raw COM pointer to the texture, and riid takes IID_ID3D11Texture2D, passed
    /// by ref.
    /// </summary>
    [DllImport("mfplat.dll", PreserveSig = true)]
    public static extern int MFCreateDXGISurfaceBuffer(
        ref Guid riid,
        nint punkSurface,
        uint uSubresourceIndex,
        [MarshalAs(UnmanagedType.Bool)] bool fBottomUpWhenLinear,
        out IMFMediaBuffer ppBuffer);

    [DllImport("mfplat.dll", PreserveSig = true)]
    public static extern int MFCreateSample(out IMFSample sample);

    [DllImport("mfplat.dll", PreserveSig = true)]
    public static extern int MFCreateAttributes(
        out IMFAttributes ppMFAttributes,
        uint cInitialSize);

    [DllImport("mfplat.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    public static extern int MFCreateFile(
        uint accessMode,
        uint openMode,
        uint flags,
        [MarshalAs(UnmanagedType.LPWStr)] string url,
        out IMFByteStream ppIByteStream);

    [DllImport("mf.dll", PreserveSig = true)]
    public static extern int MFCreateFMPEG4MediaSink(
        IMFByteStream pIByteStream,
        IMFMediaType pVideoMediaType,
        IMFMediaType pAudioMediaType,
        out IMFMediaSink ppIMediaSink);

    [DllImport("mf.dll", PreserveSig = true)]
    public static extern int MFCreateMPEG4MediaSink(
        IMFByteStream pIByteStream,
        IMFMediaType pVideoMediaType,
        IMFMediaType pAudioMediaType,
        out IMFMediaSink ppIMediaSink);

    [DllImport("mfreadwrite.dll", PreserveSig = true)]
    public static extern int MFCreateSinkWriterFromMediaSink(
        IMFMediaSink pMediaSink,
        IMFAttributes pAttributes,
        out IMFSinkWriter ppSinkWriter);

    public static void SetFrameSize(IMFMediaType mediaType, int width, int height)
    {
        // Width fills the upper 32 bits and height the lower 32 bits; 1920x1080 packs to
        // 0x0000078000000438. The uint cast stops a negative height from sign-extending over the
        // width bits.
        ulong packed = ((ulong)width << 32) | (uint)height;
        mediaType.SetUINT64(MediaFoundationGuids.MF_MT_FRAME_SIZE, packed);
    }

    public static void SetFrameRate(IMFMediaType mediaType, int numerator, int denominator)
    {
        // Numerator goes high and denominator low, so 30000/1001 packs to 0x00007530000003E9.
        ulong packed = ((ulong)numerator << 32) | (uint)denominator;
        mediaType.SetUINT64(MediaFoundationGuids.MF_MT_FRAME_RATE, packed);
    }

    public static void SetPixelAspectRatio(IMFMediaType mediaType, int numerator, int denominator)
    {
        // A square-pixel ratio of 1:1 packs to 0x0000000100000001.
        ulong packed = ((ulong)numerator << 32) | (uint)denominator;
        mediaType.SetUINT64(MediaFoundationGuids.MF_MT_PIXEL_ASPECT_RATIO, packed);
    }

    public static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    /// <summary>
    /// These are the H.264 profile_idc numbers for the Baseline, Main and High profiles.
    /// </summary>
    public const uint eAVEncH264VProfile_Base = 66;
    public const uint eAVEncH264VProfile_Main = 77;
    public const uint eAVEncH264VProfile_High = 100;
}
