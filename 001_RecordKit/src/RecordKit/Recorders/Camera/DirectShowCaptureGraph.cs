using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using RecordKit.Sources;

namespace RecordKit.Recorders.Camera;

// DirectShow capture graph for third-party sources: Source filter → SampleGrabber → NullRenderer.
// Frames are pulled on the SampleGrabber callback thread (SampleCB).
// Shared instances are managed by DirectShowCaptureGraph.Registry. The sink list can change while
// the graph runs, so it is updated under _sinksLock while Deliver iterates a snapshot.
internal sealed class DirectShowCaptureGraph
{
    /// <summary>
    /// Three attempts with 400 ms between them, so at most 800 ms is spent sleeping.
    /// </summary>
    private const int BuildAttempts = 3;
    private const int BuildRetryDelayMs = 400;

    private readonly ILogger _logger;
    private readonly string _cameraName;

    private DirectShowInterop.IGraphBuilder? _graph;
    private DirectShowInterop.ICaptureGraphBuilder2? _builder;
    private DirectShowInterop.IBaseFilter? _source;
    private DirectShowInterop.IBaseFilter? _grabberFilter;
    private DirectShowInterop.ISampleGrabber? _grabber;
    private DirectShowInterop.IBaseFilter? _nullRenderer;
    private DirectShowInterop.IMediaControl? _control;
    private GrabberCallback? _callback;

    // Effective dimensions and pixel format, read from the connected media type after it's made.
    public int Width { get; private set; }
    public int Height { get; private set; }
    public DirectShowPixel Pixel { get; private set; }

    // Stopwatch-based elapsed ticks of the most recent sample (or of the graph start).
    private long _lastSampleTicks;

    // Sinks are invoked from the grabber's callback thread. Readers snapshot the array.
    private readonly object _sinksLock = new();
    private IDirectShowSampleSink[] _sinks = Array.Empty<IDirectShowSampleSink>();

    private DirectShowCaptureGraph(ILogger logger, string cameraName)
    {
        _logger = logger;
        _cameraName = cameraName;
    }

    /// <summary>
    /// Builds a graph around the monikerized source and verifies it actually streams:
    /// that the pins were connected, that a format was negotiated and is decodable, and
    /// then runs it. A source that isn't streaming yet is retried a few times.
    /// </summary>
    public static DirectShowCaptureGraph Build(string monikerName, string cameraName, ILogger logger)
    {
        DirectShowCaptureGraph graph = new(logger, cameraName);

        // The loop ends only by return or throw. On the last attempt the filter is false, so the
        // general catch tears down and rethrows.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                graph.BuildOnce(monikerName);
                return graph;
            }
            catch (CameraNotStreamingException) when (attempt < BuildAttempts)
            {
                // A virtual camera may need a moment before its output negotiates a size.
                logger.LogInformation(
                    "DirectShow source '{Camera}' not streaming yet (attempt {Attempt}/{Max}); retrying",
                    cameraName, attempt, BuildAttempts);
                // BuildOnce overwrites every COM field without releasing it, so the previous
                // attempt must be torn down first.
                graph.Teardown();
                Thread.Sleep(BuildRetryDelayMs);
            }
            catch
            {
                graph.Teardown();
                throw;
            }
        }
    }

    /// <summary>
    /// True while the graph has delivered samples recently. A bound-but-dead virtual camera
    /// can reach Running state while delivering nothing at all.
    /// </summary>
    public bool IsDelivering() => Stopwatch.GetElapsedTime(0).Ticks - Volatile.Read(ref _lastSampleTicks) < StaleAfter.Ticks;

    public void Attach(IDirectShowSampleSink sink)
    {
        lock (_sinksLock)
        {
            // Copy-on-write: a new array is published, so a snapshot Deliver is iterating is never
            // changed under it.
            var updated = new IDirectShowSampleSink[_sinks.Length + 1];
            _sinks.CopyTo(updated, 0);
            updated[^1] = sink;
            _sinks = updated;
        }
    }

    public void Detach(IDirectShowSampleSink sink)
    {
        lock (_sinksLock)
        {
            // Detaching an unknown sink does nothing. A sink attached twice loses only its first
            // occurrence.
            var index = Array.IndexOf(_sinks, sink);
            if (index < 0)
                return;
            var updated = new IDirectShowSampleSink[_sinks.Length - 1];
            Array.Copy(_sinks, 0, updated, 0, index);
            Array.Copy(_sinks, index + 1, updated, index, _sinks.Length - index - 1);
            _sinks = updated;
        }
    }

    private string NotStreamingMessage() =>
        $"The camera '{_cameraName}' isn't sending video. If it's a virtual camera, start its output and try again.";

    private void BuildOnce(string monikerName)
    {
        // A bind failure is not a CameraNotStreamingException, so Build does not retry it.
        _source = DirectShowInterop.BindSourceFilter(monikerName)
            ?? throw new InvalidOperationException("Failed to bind DirectShow source filter");

        _graph = (DirectShowInterop.IGraphBuilder)CreateComObject(DirectShowInterop.CLSID_FilterGraph);
        _builder = (DirectShowInterop.ICaptureGraphBuilder2)CreateComObject(DirectShowInterop.CLSID_CaptureGraphBuilder2);
        _builder.SetFiltergraph(_graph);
        _graph.AddFilter(_source, "Source");

        // SampleGrabber (qedit.dll). Frames are delivered on the grabber's callback thread via
        // SampleCB (callback type 0).
        _grabberFilter = (DirectShowInterop.IBaseFilter)CreateComObject(DirectShowInterop.CLSID_SampleGrabber);
        _grabber = (DirectShowInterop.ISampleGrabber)_grabberFilter;
        // Continuous delivery, with no internal buffering, because SampleCB receives each sample
        // directly.
        _grabber.SetOneShot(false);
        _grabber.SetBufferSamples(false);
        _callback = new GrabberCallback(this);
        // Kept in _callback so the managed object stays reachable while the grabber can still call
        // it.
        _grabber.SetCallback(_callback, 0);
        _graph.AddFilter(_grabberFilter, "Grabber");

        _nullRenderer = (DirectShowInterop.IBaseFilter)CreateComObject(DirectShowInterop.CLSID_NullRenderer);
        _graph.AddFilter(_nullRenderer, "NullRenderer");

        // Unconnected pins count as not streaming and are retried.
        if (!Connect())
            throw new CameraNotStreamingException(NotStreamingMessage());

        var subtypeName = ReadConnectedFormat();
        // Size is checked before pixel support so a camera that negotiated no size yet is retried.
        if (Width <= 0 || Height <= 0)
            throw new CameraNotStreamingException(NotStreamingMessage());
        if (Pixel == DirectShowPixel.Unsupported)
            throw new InvalidOperationException(
                $"Camera '{_cameraName}' streams a video format RecordKit can't decode ({Width}x{Height} {subtypeName}).");

        // No reference clock on the graph: samples are passed on as soon as they arrive and are
        // stamped with their arrival tick (Deliver).
        ((DirectShowInterop.IMediaFilter)_graph).SetSyncSource(IntPtr.Zero);

        _control = (DirectShowInterop.IMediaControl)_graph;
        _control.Run();
        // Seeded at Run so IsDelivering starts true and turns false only after StaleAfter passes
        // without samples.
        Volatile.Write(ref _lastSampleTicks, Stopwatch.GetElapsedTime(0).Ticks);

        _logger.LogInformation(
            "DirectShow graph running for '{Camera}': native {W}x{H} {Pixel}",
            _cameraName,
            Width,
            Height,
            Pixel);
    }

    // RenderStream with the Capture pin category first, then without a category, then a manual
    // pin connect as the last resort.
    private bool Connect()
    {
        // The result is an HRESULT, so any non-negative value counts as success.
        if (DirectShowInterop.RenderStream(
            _builder!,
            DirectShowInterop.PIN_CATEGORY_CAPTURE,
            DirectShowInterop.MEDIATYPE_Video,
            _source!,
            _grabberFilter!,
            _nullRenderer!) >= 0)
            return true;

        _logger.LogInformation("DirectShow capture-category RenderStream failed; trying NULL category");
        if (DirectShowInterop.RenderStream(
            _builder!,
            null,
            DirectShowInterop.MEDIATYPE_Video,
            _source!,
            _grabberFilter!,
            _nullRenderer!) >= 0)
            return true;

        _logger.LogInformation("DirectShow NULL-category RenderStream failed; trying manual pin connect");
        return DirectShowInterop.ManualConnect(_source!, _grabberFilter!, _nullRenderer!);
    }

    /// <summary>
    /// Reads the negotiated media type off the grabber. Returns the subtype's name (empty when
    /// the grabber has no media type or format block). Sets <see cref="Width"/>,
    /// <see cref="Height"/> and <see cref="Pixel"/> as a side effect.
    /// </summary>
    private string ReadConnectedFormat()
    {
        // A non-zero return leaves Width, Height and Pixel unchanged.
        if (_grabber!.GetConnectedMediaType(out var mediaType) != 0)
            return "";

        try
        {
            if (mediaType.pbFormat == IntPtr.Zero)
                return "";

            // The BITMAPINFOHEADER sits at offset 72 in VIDEOINFOHEADER2 and at 48 in VIDEOINFOHEADER.
            var videoInfoHeaderOffset = mediaType.formattype == DirectShowInterop.FORMAT_VideoInfo2 ? 72 : 48;
            // In BITMAPINFOHEADER, biWidth is at +4 and biHeight at +8, after the 4-byte biSize.
            var width = Marshal.ReadInt32(mediaType.pbFormat, videoInfoHeaderOffset + 4);
            var height = Marshal.ReadInt32(mediaType.pbFormat, videoInfoHeaderOffset + 8);
            var subtypeName = DirectShowInterop.SubtypeName(mediaType.subtype);

            // A negative biHeight marks a top-down bitmap, so -720 becomes 720.
            Width = Math.Abs(width);
            Height = Math.Abs(height);
            Pixel = subtypeName switch
            {
                "NV12" => DirectShowPixel.NV12,
                "YUY2" => DirectShowPixel.YUY2,
                "RGB24" => DirectShowPixel.RGB24,
                "RGB32" => DirectShowPixel.RGB32,
                "ARGB" => DirectShowPixel.RGB32,
                _ => DirectShowPixel.Unsupported
            };
            return subtypeName;
        }
        finally
        {
            // Runs on the early returns too, freeing the format block and the pUnk reference held
            // by the media type.
            if (mediaType.cbFormat != 0 && mediaType.pbFormat != IntPtr.Zero)
                Marshal.FreeCoTaskMem(mediaType.pbFormat);
            if (mediaType.pUnk != IntPtr.Zero)
                Marshal.Release(mediaType.pUnk);
        }
    }

    private void Deliver(nint buffer, int length, long? sampleTicks, long arrivalTicks)
    {
        // Stamped before any sink runs, even with no sinks attached, so liveness reflects the
        // source and not the sinks.
        Volatile.Write(ref _lastSampleTicks, arrivalTicks);
        // Attach and Detach replace the array instead of mutating it, so this iteration needs no
        // lock.
        var sinks = Volatile.Read(ref _sinks);
        for (var i = 0; i < sinks.Length; i++)
        {
            // A throwing sink must not stop later sinks or let the exception escape into the
            // native callback.
            try
            {
                sinks[i].OnSample(buffer, length, sampleTicks, arrivalTicks);
            }
            catch (Exception ex)
            {
                var count = ++_sinkFailures;

                // Throttled so per-frame failures don't flood the log.
                if (count == 1 || count % 300 == 0)
                    _logger.LogWarning(ex, "DirectShow sample sink threw ({Count} so far)", count);
            }
        }
    }

    private long _sinkFailures;

    internal void Teardown()
    {
        try
        {
            // Stops the graph before the callback is cleared, so no new samples start during
            // teardown.
            _control?.Stop();
        }
        catch
        {
            // best effort
        }

        // Clear the callback before releasing anything it can pull from.
        try
        {
            _grabber?.SetCallback(null, 0);
        }
        catch
        {
            // best effort
        }

        // These are casts of _graph and _grabberFilter, so they are only nulled. Releasing them as
        // well would release the same objects twice.
        _control = null;
        _grabber = null;
        // Native calls may still be in flight if a build timed out — release failures are benign.
        SafeRelease(ref _nullRenderer);
        SafeRelease(ref _grabberFilter);
        SafeRelease(ref _source);
        SafeRelease(ref _builder);
        SafeRelease(ref _graph);
        _callback = null;
        lock (_sinksLock)
        {
            // No sink survives Teardown.
            _sinks = Array.Empty<IDirectShowSampleSink>();
        }
    }

    private static object CreateComObject(Guid clsid)
    {
        Type comType = Type.GetTypeFromCLSID(clsid) ?? throw new InvalidOperationException($"No type for {clsid}");
        return Activator.CreateInstance(comType) ?? throw new InvalidOperationException($"Cannot create {clsid}");
    }

    private static void SafeRelease<T>(ref T? obj) where T : class
    {
        if (obj is not null)
        {
            try
            {
                Marshal.ReleaseComObject(obj);
            }
            catch
            {
                // best effort
            }
            obj = null;
        }
    }

    /// <summary>
    /// Stop and build limits passed to the shared registry. StaleAfter is the IsDelivering
    /// threshold.
    /// </summary>
    public static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan BuildTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(10);

    public static readonly SharedCaptureRegistry<DirectShowCaptureGraph> Registry = new(
        stop: graph => graph.Teardown(),
        stopTimeout: StopTimeout,
        buildTimeout: BuildTimeout);

    private sealed class GrabberCallback : DirectShowInterop.ISampleGrabberCB
    {
        private readonly DirectShowCaptureGraph _owner;

        public GrabberCallback(DirectShowCaptureGraph owner) => _owner = owner;

        public int SampleCB(double sampleTime, nint pSample)
        {
            // Read first, so the arrival stamp excludes the cost of wrapping the sample.
            var arrivalTicks = Stopwatch.GetElapsedTime(0).Ticks;
            // Always returns 0, including for unusable samples, so the graph keeps streaming.
            if (pSample == IntPtr.Zero)
                return 0;

            var sample = (DirectShowInterop.IMediaSample)Marshal.GetObjectForIUnknown(pSample);
            try
            {
                if (sample.GetPointer(out var buffer) != 0 || buffer == IntPtr.Zero)
                    return 0;

                var length = sample.GetActualDataLength();

                long? ticks = null;
                // The sample time is kept only when GetTime succeeds and start is non-negative.
                // Otherwise sinks get null and must rely on the arrival tick.
                if (sample.GetTime(out var start, out var end) >= 0 && start >= 0)
                    ticks = start;

                _owner.Deliver(buffer, length, ticks, arrivalTicks);
                return 0;
            }
            finally
            {
                // Releases the wrapper created for this sample, so wrappers don't build up once
                // per frame.
                Marshal.ReleaseComObject(sample);
            }
        }

        // Not used: the callback is registered for SampleCB.
        public int BufferCB(double sampleTime, nint pBuffer, int bufferLen) => 0;
    }
}
