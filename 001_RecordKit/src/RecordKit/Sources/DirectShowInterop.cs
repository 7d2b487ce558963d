/*
 * Declares a minimal set of DirectShow COM interfaces, GUID constants and native imports, plus
 * helpers that build a capture chain from them. BindSourceFilter turns a device moniker display
 * name into a source filter. FindPin and ManualConnect then wire that source through a sample
 * grabber into a null renderer, pin by pin. RenderStream passes optional GUIDs to the builder as
 * pinned pointers, and SubtypeName turns a media subtype GUID into a short readable label. Helpers
 * report failure as null, false or an HRESULT, release the COM references they obtain internally,
 * and leave returned references to the caller.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace RecordKit.Sources;

/// <summary>
/// Minimal DirectShow COM interop surface.
/// </summary>
internal static class DirectShowInterop
{
    public static readonly Guid CLSID_FilterGraph = new("e436ebb3-524f-11ce-9f53-0020af0ba770");
    public static readonly Guid CLSID_CaptureGraphBuilder2 = new("bf87b6e1-8c27-11d0-b3f0-00aa003761c5");
    public static readonly Guid CLSID_SampleGrabber = new("c1f400a0-3f08-11d3-9f0b-006008039e37");
    public static readonly Guid CLSID_NullRenderer = new("c1f400a4-3f08-11d3-9f0b-006008039e37");

    public static readonly Guid MEDIATYPE_Video = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid MEDIASUBTYPE_RGB32 = new("e436eb7e-524f-11ce-9f53-0020af0ba770");
    public static readonly Guid MEDIASUBTYPE_RGB24 = new("e436eb7d-524f-11ce-9f53-0020af0ba770");
    public static readonly Guid MEDIASUBTYPE_ARGB32 = new("773c9ac0-3274-11d0-b724-00aa006c1a01");
    public static readonly Guid FORMAT_VideoInfo2 = new("f72a76a0-eb0a-11d0-ace4-0000c0cc16ba");
    public static readonly Guid PIN_CATEGORY_CAPTURE = new("fb6c4281-0353-11d1-905f-0000c0cc16ba");
    /// <summary>
    /// Read from the Guid attribute on IBaseFilter, so the interface ID requested in
    /// BindSourceFilter always matches the declaration below.
    /// </summary>
    public static readonly Guid IID_IBaseFilter = typeof(IBaseFilter).GUID;

    /// <summary>
    /// Direction codes compared against the value QueryDirection writes; FindPin takes one of these
    /// as its direction argument.
    /// </summary>
    public const int PINDIR_INPUT = 0;
    public const int PINDIR_OUTPUT = 1;

    /// <summary>
    /// These imports return raw HRESULTs, and BindSourceFilter treats any nonzero result as
    /// failure.
    /// </summary>
    [DllImport("ole32.dll")]
    public static extern int CreateBindCtx(int reserved, out IBindCtx ppbc);

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    public static extern int MkParseDisplayName(IBindCtx pbc, string szUserName, out int pchEaten, out IMoniker ppmk);

    /// <summary>
    /// COM calls go through vtable slots in declaration order, so methods in these interfaces must
    /// keep their native order. Each interface declares only a leading run of its methods, and
    /// PreserveSig makes every call return its HRESULT instead of throwing.
    /// </summary>
    [ComImport]
    [Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGraphBuilder
    {
        /// <summary>
        /// AddFilter is the first method of the native interface, so no earlier slots need
        /// placeholders.
        /// </summary>
        [PreserveSig] int AddFilter(IBaseFilter pFilter, [MarshalAs(UnmanagedType.LPWStr)] string pName);
    }

    [ComImport]
    [Guid("93e5a4e0-2d50-11d2-abfa-00a0c9c6e38d")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICaptureGraphBuilder2
    {
        [PreserveSig] int SetFiltergraph(IGraphBuilder pfg);
        [PreserveSig] int GetFiltergraph(out IGraphBuilder ppfg);
        [PreserveSig] int SetOutputFileName(ref Guid pType, [MarshalAs(UnmanagedType.LPWStr)] string lpstrFile, out IBaseFilter ppf, nint ppSink);
        /// <summary>
        /// GUID arguments are raw pointers so that a null pointer can be passed; RenderStream below
        /// pins managed GUIDs to supply them.
        /// </summary>
        [PreserveSig] int FindInterface(nint pCategory, nint pType, IBaseFilter pf, ref Guid riid, out nint ppint);
        [PreserveSig] int RenderStream(nint pCategory, nint pType, [MarshalAs(UnmanagedType.IUnknown)] object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
    }

    [ComImport]
    [Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMediaControl
    {
        /// <summary>
        /// Four dispatch slots come first because the native interface derives from IDispatch;
        /// removing them would shift Run, Pause and Stop onto the wrong slots.
        /// </summary>
        [PreserveSig] int GetTypeInfoCount(out int pctinfo);
        [PreserveSig] int GetTypeInfo(int iTInfo, int lcid, out nint ppTInfo);
        [PreserveSig] int GetIDsOfNames(ref Guid riid, nint rgszNames, int cNames, int lcid, nint rgDispId);
        [PreserveSig] int Invoke(int dispIdMember, ref Guid riid, int lcid, short wFlags, nint pDispParams, nint pVarResult, nint pExcepInfo, nint puArgErr);
        [PreserveSig] int Run();
        [PreserveSig] int Pause();
        [PreserveSig] int Stop();
    }

    [ComImport]
    [Guid("56a86899-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMediaFilter
    {
        /// <summary>
        /// GetClassID fills the first slot, inherited from IPersist, and must stay ahead of Stop.
        /// </summary>
        [PreserveSig] int GetClassID(out Guid pClassID);
        [PreserveSig] int Stop();
        [PreserveSig] int Pause();
        [PreserveSig] int Run(long tStart);
        [PreserveSig] int GetState(int dwMilliSecsTimeout, out int State);
        [PreserveSig] int SetSyncSource(nint pClock);
    }

    [ComImport]
    [Guid("56a8689a-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMediaSample
    {
        [PreserveSig] int GetPointer(out nint ppBuffer);
        [PreserveSig] int GetSize();
        [PreserveSig] int GetTime(out long pTimeStart, out long pTimeEnd);
        [PreserveSig] int SetTime(nint pTimeStart, nint pTimeEnd);
        [PreserveSig] int IsSyncPoint();
        [PreserveSig] int SetSyncPoint([MarshalAs(UnmanagedType.Bool)] bool bIsSyncPoint);
        [PreserveSig] int IsPreroll();
        [PreserveSig] int SetPreroll([MarshalAs(UnmanagedType.Bool)] bool bIsPreroll);
        [PreserveSig] int GetActualDataLength();
    }

    [ComImport]
    [Guid("56a86895-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseFilter
    {
        /// <summary>
        /// Repeats the IMediaFilter slots in the same order because IBaseFilter extends it;
        /// EnumPins is the first slot of its own.
        /// </summary>
        [PreserveSig] int GetClassID(out Guid pClassID);
        [PreserveSig] int Stop();
        [PreserveSig] int Pause();
        [PreserveSig] int Run(long tStart);
        [PreserveSig] int GetState(int dwMilliSecsTimeout, out int State);
        [PreserveSig] int SetSyncSource(nint pClock);
        [PreserveSig] int GetSyncSource(out nint pClock);
        [PreserveSig] int EnumPins(out IEnumPins ppEnum);
    }

    [ComImport]
    [Guid("56a86892-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumPins
    {
        /// <summary>
        /// FindPin asks for one pin per call and passes a zero pcFetched pointer, relying on the
        /// return code alone to detect the end.
        /// </summary>
        [PreserveSig]
        int Next(
            int cPins,
            [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IPin[] ppPins,
            nint pcFetched);
    }

    [ComImport]
    [Guid("56a86891-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPin
    {
        /// <summary>
        /// Connect takes the receiving pin as a raw interface pointer; ManualConnect obtains it
        /// with GetComInterfaceForObject and passes zero for the media type.
        /// </summary>
        [PreserveSig] int Connect(nint pReceivePin, nint pmt);
        [PreserveSig] int ReceiveConnection(nint pConnector, nint pmt);
        [PreserveSig] int Disconnect();
        [PreserveSig] int ConnectedTo(out nint pPin);
        [PreserveSig] int ConnectionMediaType(nint pmt);
        [PreserveSig] int QueryPinInfo(nint pInfo);
        [PreserveSig] int QueryDirection(out int pPinDir);
    }

    [ComImport]
    [Guid("6b652fff-11fe-4fce-92ad-0266b5d7c78f")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISampleGrabber
    {
        [PreserveSig] int SetOneShot([MarshalAs(UnmanagedType.Bool)] bool OneShot);
        [PreserveSig] int SetMediaType(ref AM_MEDIA_TYPE pType);
        [PreserveSig] int GetConnectedMediaType(out AM_MEDIA_TYPE pType);
        [PreserveSig] int SetBufferSamples([MarshalAs(UnmanagedType.Bool)] bool BufferThem);
        [PreserveSig] int GetCurrentBuffer(ref int pBufferSize, nint pBuffer);
        [PreserveSig] int GetCurrentSample(out nint ppSample);
        [PreserveSig] int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
    }

    /// <summary>
    /// Implemented on the managed side and handed to ISampleGrabber.SetCallback, so it is
    /// ComVisible rather than ComImport.
    /// </summary>
    [ComVisible(true)]
    [Guid("0579154a-2b53-4994-b0d0-e773148eff85")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISampleGrabberCB
    {
        [PreserveSig] int SampleCB(double SampleTime, nint pSample);
        [PreserveSig] int BufferCB(double SampleTime, nint pBuffer, int BufferLen);
    }

    /// <summary>
    /// Field order and sizes mirror the native struct. The two flags are marshalled as four-byte
    /// BOOL values, and pbFormat points to a format block of cbFormat bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AM_MEDIA_TYPE
    {
        public Guid majortype;
        public Guid subtype;
        [MarshalAs(UnmanagedType.Bool)] public bool bFixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool bTemporalCompression;
        public uint lSampleSize;
        public Guid formattype;
        public nint pUnk;
        public uint cbFormat;
        public nint pbFormat;
    }

    /// <summary>
    /// Creates a bind context, parses the display name into a moniker and binds that moniker to an
    /// IBaseFilter. Any nonzero HRESULT, null output or exception yields null.
    /// </summary>
    public static IBaseFilter? BindSourceFilter(string monikerName)
    {
        IBindCtx? bindCtx = null;
        IMoniker? moniker = null;
        try
        {
            if (CreateBindCtx(0, out bindCtx) != 0 || bindCtx == null)
            {
                return null;
            }

            if (MkParseDisplayName(bindCtx, monikerName, out _, out moniker) != 0 || moniker == null)
            {
                return null;
            }

            var iid = IID_IBaseFilter;
            // BindToObject reports failure by throwing, which the catch below turns into null; the
            // as cast also yields null if the bound object lacks IBaseFilter.
            moniker.BindToObject(bindCtx, null, ref iid, out var obj);
            return obj as IBaseFilter;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Only the moniker and bind context are released here; the returned filter stays
            // alive, and releasing it is up to the caller.
            if (moniker != null) Marshal.ReleaseComObject(moniker);
            if (bindCtx != null) Marshal.ReleaseComObject(bindCtx);
        }
    }

    /// <summary>
    /// Wraps the builder call so that nullable GUIDs can be passed by address. A missing category
    /// becomes a zero pointer. Otherwise each GUID is boxed and pinned so its address stays fixed
    /// during the native call, and both handles are freed afterwards even if the call throws.
    /// </summary>
    public static int RenderStream(
        ICaptureGraphBuilder2 builder,
        Guid? category,
        Guid mediaType,
        object source,
        IBaseFilter? compressor,
        IBaseFilter renderer)
    {
        GCHandle categoryPin = category.HasValue
            ? GCHandle.Alloc(category.Value, GCHandleType.Pinned)
            : default;
        GCHandle mediaTypePin = GCHandle.Alloc(mediaType, GCHandleType.Pinned);
        try
        {
            IntPtr categoryPtr = category.HasValue ? categoryPin.AddrOfPinnedObject() : IntPtr.Zero;
            return builder.RenderStream(categoryPtr, mediaTypePin.AddrOfPinnedObject(), source, compressor, renderer);
        }
        finally
        {
            // categoryPin is default when no category was given, so it is freed only when it was
            // actually allocated.
            if (category.HasValue) categoryPin.Free();
            mediaTypePin.Free();
        }
    }

    /// <summary>
    /// Walks the filter's pins one at a time and returns the first whose direction equals
    /// direction; the caller owns the returned pin. Non-matching pins and pins whose QueryDirection
    /// fails are released and skipped. Null means enumeration failed or no pin matched.
    /// </summary>
    public static IPin? FindPin(IBaseFilter filter, int direction)
    {
        if (filter.EnumPins(out var enumPins) != 0 || enumPins == null)
        {
            return null;
        }

        try
        {
            var pins = new IPin[1];
            // Next returns zero only while it fetched a pin, so any other code ends the loop.
            while (enumPins.Next(1, pins, IntPtr.Zero) == 0)
            {
                var pin = pins[0];
                if (pin.QueryDirection(out var pinDir) == 0 && pinDir == direction)
                {
                    return pin;
                }
                Marshal.ReleaseComObject(pin);
            }
        }
        finally
        {
            // The enumerator is released on every path, including the early return of a matching
            // pin.
            Marshal.ReleaseComObject(enumPins);
        }

        return null;
    }

    /// <summary>
    /// Connect source → grabber → null renderer using raw pins.
    /// </summary>
    public static bool ManualConnect(IBaseFilter source, IBaseFilter grabber, IBaseFilter nullRenderer)
    {
        // References start null so the finally block can release whatever was obtained before an
        // early return or an exception.
        IPin? srcOut = null;
        IPin? gIn = null;
        IPin? gOut = null;
        IPin? nIn = null;
        nint pGrabIn = IntPtr.Zero;
        nint pNullIn = IntPtr.Zero;
        try
        {
            srcOut = FindPin(source, PINDIR_OUTPUT);
            gIn = FindPin(grabber, PINDIR_INPUT);
            gOut = FindPin(grabber, PINDIR_OUTPUT);
            nIn = FindPin(nullRenderer, PINDIR_INPUT);
            // Each filter contributes only its first pin in the needed direction.
            if (srcOut == null || gIn == null || gOut == null || nIn == null)
            {
                return false;
            }

            // Connect needs raw IPin pointers. Each call adds a reference, which the finally block
            // gives back with Marshal.Release.
            pGrabIn = Marshal.GetComInterfaceForObject(gIn, typeof(IPin));
            pNullIn = Marshal.GetComInterfaceForObject(nIn, typeof(IPin));
            // Negative HRESULTs count as failures, while positive success codes still count as
            // connected. The source is joined to the grabber before the grabber output is joined
            // to the renderer.
            if (srcOut.Connect(pGrabIn, IntPtr.Zero) < 0)
            {
                return false;
            }

            if (gOut.Connect(pNullIn, IntPtr.Zero) < 0)
            {
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (pGrabIn != IntPtr.Zero) Marshal.Release(pGrabIn);
            if (pNullIn != IntPtr.Zero) Marshal.Release(pNullIn);
            // Pins are released on every path, including success, through the helper below so one
            // failed release cannot skip the rest.
            ReleaseComObject(srcOut);
            ReleaseComObject(gIn);
            ReleaseComObject(gOut);
            ReleaseComObject(nIn);
        }
    }

    private static void ReleaseComObject(object? o)
    {
        // Null is skipped, and an exception from the release is swallowed so it never escapes a
        // finally block.
        if (o != null)
        {
            try
            {
                Marshal.ReleaseComObject(o);
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Builds a display label for a subtype GUID. If bytes 4 to 15 match the fixed pattern below,
    /// the first four bytes are read as characters, with non-printable bytes turned into spaces and
    /// then trimmed. For example, bytes 0x61 0x62 0x00 0x00 give "ab", returned as "AB". Otherwise,
    /// or if nothing printable remains, three known RGB subtypes get fixed names, and anything else
    /// is returned as uppercase GUID text.
    /// </summary>
    public static string SubtypeName(Guid sub)
    {
        // ToByteArray stores the first GUID field little-endian, so byte 0 is the lowest byte of
        // the first hyphenated group.
        var b = sub.ToByteArray();
        var hasFourccBaseGuid =
            b[4] == 0 && b[5] == 0 && b[6] == 0x10 && b[7] == 0 &&
            b[8] == 0x80 && b[9] == 0 && b[10] == 0 && b[11] == 0xaa &&
            b[12] == 0 && b[13] == 0x38 && b[14] == 0x9b && b[15] == 0x71;
        if (hasFourccBaseGuid)
        {
            var chars = new char[4];
            for (int i = 0; i < 4; i++)
            {
                chars[i] = b[i] >= 32 && b[i] < 127 ? (char)b[i] : ' ';
            }
            var fourcc = new string(chars).Trim();
            if (fourcc.Length > 0)
            {
                return fourcc.ToUpperInvariant();
            }
        }

        if (sub == MEDIASUBTYPE_RGB24)
        {
            return "RGB24";
        }

        if (sub == MEDIASUBTYPE_RGB32)
        {
            return "RGB32";
        }

        if (sub == MEDIASUBTYPE_ARGB32)
        {
            return "ARGB";
        }

        // The D format is 32 hex digits in hyphen-separated groups without braces, uppercased here
        // to match the other labels.
        return sub.ToString("D").ToUpperInvariant();
    }
}
