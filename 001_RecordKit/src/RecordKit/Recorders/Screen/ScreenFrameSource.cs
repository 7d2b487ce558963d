using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using RecordKit.Internal;
using RecordKit.Internal.Interop;
using RecordKit.Sources;
using RecordKit.Sources.Internal;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;
using static RecordKit.Internal.Interop.Direct3D11Interop;

namespace RecordKit.Recorders.Screen;

/// <summary>
/// Captures a display or a window with Windows.Graphics.Capture on a Direct3D 11 device that the
/// encoder shares, and delivers rate-capped frames as BGRA bytes or NV12 samples.
/// </summary>
internal sealed class ScreenFrameSource : IDisposable
{
    private const int FramePoolBuffers = 2;
    private const DirectXPixelFormat CapturePixelFormat = DirectXPixelFormat.B8G8R8A8UIntNormalized;
    // Consecutive frame-processing failures after which the capture is reported as failed.
    private const int MaxConsecutiveProcessingFailures = 5;
    // Window frames narrower or lower than this (minimize/restore transitions) are dropped.
    private const int MinWindowFrameEdge = 16;
    // Adapters with at most this much dedicated video memory are taken for integrated GPUs.
    private const ulong IntegratedGpuMaxDedicatedMemory = 512UL * 1024 * 1024;
    // YCbCr_Matrix = BT.709 (bit 2), Nominal_Range = 16-235 (bits 4-5): what the encoders signal.
    private const uint Nv12OutputColorSpace = (1u << 2) | (1u << 4);

    private readonly ILogger _logger;

    // Serializes frame processing with StopCapture/Dispose; every GPU resource below is used under it.
    private readonly object _frameLock = new();

    private nint _devicePtr;
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private ID3D11VideoDevice? _videoDevice;
    private ID3D11VideoContext? _videoContext;
    private ID3D10Multithread? _multithread;
    private IDirect3DDevice? _winrtDevice;

    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _framePool;
    private GraphicsCaptureSession? _session;
    private bool _isWindow;
    private SizeInt32 _sourceSize;
    private SizeInt32 _poolSize;
    private CaptureRegion? _crop;
    private (int X, int Y, int Width, int Height)? _cropPixels;

    private readonly CachedTexture _region = new(DXGI_FORMAT_B8G8R8A8_UNORM, D3D11_USAGE_DEFAULT, D3D11_BIND_RENDER_TARGET | D3D11_BIND_SHADER_RESOURCE, 0);
    private readonly CachedTexture _bgraTarget = new(DXGI_FORMAT_B8G8R8A8_UNORM, D3D11_USAGE_DEFAULT, D3D11_BIND_RENDER_TARGET, 0);
    private readonly CachedTexture _bgraStaging = new(DXGI_FORMAT_B8G8R8A8_UNORM, D3D11_USAGE_STAGING, 0, D3D11_CPU_ACCESS_READ);
    private readonly CachedTexture _nv12Target = new(DXGI_FORMAT_NV12, D3D11_USAGE_DEFAULT, D3D11_BIND_RENDER_TARGET, 0);
    private readonly CachedTexture _nv12Staging = new(DXGI_FORMAT_NV12, D3D11_USAGE_STAGING, 0, D3D11_CPU_ACCESS_READ);
    private ID3D11VideoProcessorEnumerator? _vpEnumerator;
    private ID3D11VideoProcessor? _videoProcessor;
    private (int InW, int InH, int OutW, int OutH) _vpSize;

    private volatile bool _paused;
    private volatile bool _failFrameProcessingForTest;
    private int _stopped;
    private int _disposed;
    private int _captureFailed;
    private int _consecutiveFailures;
    private long _framesDelivered;
    private int _windowPoolResizes;
    private int _windowTinyFrameDrops;

    public event EventHandler<ScreenFrameData>? FrameCaptured;
    public event EventHandler<Exception>? CaptureFailed;
    public event EventHandler<SizeInt32>? SourceSizeChanged;

    public ScreenFrameSource(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>Size of the captured item in pixels when the capture was opened.</summary>
    public SizeInt32 SourceSize => _sourceSize;

    /// <summary>When set, every frame is scaled to this size (windows are letterboxed into it).</summary>
    public (uint Width, uint Height)? DownscaleTo { get; set; }

    public ScreenOutputFormat OutputFormat { get; set; }

    public int TargetFps { get; set; }

    public FrameRateGate RateGate { get; } = new();

    /// <summary>The raw ID3D11Device* the frames live on; the encoders AddRef it.</summary>
    public nint D3DDevice => _devicePtr;

    public bool IsLikelyIntegratedGpu { get; private set; }

    public int WindowPoolResizes => Volatile.Read(ref _windowPoolResizes);

    public int WindowTinyFrameDrops => Volatile.Read(ref _windowTinyFrameDrops);

    internal bool FailFrameProcessingForTest
    {
        set => _failFrameProcessingForTest = value;
    }

    // The COM objects are created on a thread-pool (MTA) thread: the apartment in which the
    // free-threaded frame pool raises FrameArrived, so the RCWs are never marshalled.
    public Task StartCaptureAsync(RKDisplay display, CaptureRegion? crop, bool showCursor) => Task.Run(() =>
    {
        CreateDevice();
        nint monitor = Win32Interop.GetMonitorFromDisplayId(display.Id.ToMicrosoftUi());
        var item = CreateItem(interop =>
        {
            var iid = GraphicsCaptureInterop.IID_IGraphicsCaptureItem;
            return interop.CreateForMonitor(monitor, ref iid);
        });
        var size = item.Size;
        _crop = crop;
        if (crop is not null)
        {
            double scaleX = (double)size.Width / display.Bounds.Width;
            double scaleY = (double)size.Height / display.Bounds.Height;
            _cropPixels = ((int)(crop.X * scaleX), (int)(crop.Y * scaleY), (int)(crop.Width * scaleX), (int)(crop.Height * scaleY));
        }

        OpenSession(item, isWindow: false, showCursor);
        _session!.StartCapture();
        _logger.LogInformation(
            "ScreenFrameSource: display {DisplayId} capture started, {W}x{H} px, crop={Crop}, cursor={Cursor}",
            display.Id, size.Width, size.Height, _cropPixels?.ToString() ?? "none", showCursor);
    });

    public Task PrepareWindowCaptureAsync(WindowInfo window, bool showCursor) => Task.Run(() =>
    {
        CreateDevice();
        var item = CreateItem(interop =>
        {
            var iid = GraphicsCaptureInterop.IID_IGraphicsCaptureItem;
            return interop.CreateForWindow(window.Handle, ref iid);
        });
        OpenSession(item, isWindow: true, showCursor);
        _logger.LogInformation("ScreenFrameSource: window capture prepared for {Process}, {W}x{H} px, cursor={Cursor}",
            window.ProcessName, item.Size.Width, item.Size.Height, showCursor);
    });

    public void BeginPreparedCapture()
    {
        var session = _session ?? throw new InvalidOperationException("PrepareWindowCaptureAsync must complete first");
        session.StartCapture();
        _logger.LogInformation("ScreenFrameSource: window capture started");
    }

    public void PauseProcessing() => _paused = true;

    public void ResumeProcessing() => _paused = false;

    public void ReturnFrameBuffer(byte[] buffer) => FrameConverter.FramePool.Return(buffer);

    public void StopCapture()
    {
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;

        // Taking the lock waits out a frame in flight; later frames see _stopped. The pool is
        // closed outside the lock so that no FrameArrived waiting on it can block the close.
        GraphicsCaptureItem? item;
        Direct3D11CaptureFramePool? pool;
        GraphicsCaptureSession? session;
        lock (_frameLock)
        {
            (item, pool, session) = (_item, _framePool, _session);
            (_item, _framePool, _session) = (null, null, null);
        }
        if (pool is not null) pool.FrameArrived -= OnFrameArrived;
        if (item is not null) item.Closed -= OnItemClosed;
        session?.Dispose();
        pool?.Dispose();
        _logger.LogInformation("ScreenFrameSource: capture stopped after {Frames} delivered frames",
            Interlocked.Read(ref _framesDelivered));
    }

    public void Dispose()
    {
        StopCapture();
        lock (_frameLock)
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            ReleaseVideoProcessor();
            _region.Release();
            _bgraTarget.Release();
            _bgraStaging.Release();
            _nv12Target.Release();
            _nv12Staging.Release();

            // The video device, video context and multithread lock are the same two RCWs.
            if (_context is not null) Marshal.ReleaseComObject(_context);
            if (_device is not null) Marshal.ReleaseComObject(_device);
            _context = null;
            _device = null;
            _videoContext = null;
            _videoDevice = null;
            _multithread = null;
            _winrtDevice?.Dispose();
            _winrtDevice = null;
            if (_devicePtr != 0)
            {
                Marshal.Release(_devicePtr);
                _devicePtr = 0;
            }
        }
    }

    internal void SimulateSizeChangedForTest(SizeInt32 s) => OnDisplaySizeChanged(s);

    internal void SimulateSourceFailureForTest() => OnItemClosed(null, null);

    internal void SimulateProcessingFailureForTest()
    {
        Exception? failure = null;
        lock (_frameLock)
        {
            for (int i = 0; i < MaxConsecutiveProcessingFailures; i++)
                failure = CountProcessingFailure(new CaptureProcessingException("Frame processing failure injected by a test"));
        }
        if (failure is not null) RaiseCaptureFailed(failure);
    }

    private void CreateDevice()
    {
        int hr = D3D11CreateDevice(0, D3D_DRIVER_TYPE.D3D_DRIVER_TYPE_HARDWARE, 0,
            D3D11_CREATE_DEVICE_FLAG.D3D11_CREATE_DEVICE_BGRA_SUPPORT | D3D11_CREATE_DEVICE_FLAG.D3D11_CREATE_DEVICE_VIDEO_SUPPORT,
            0, 0, D3D11_SDK_VERSION, out var devicePtr, out var featureLevel, out var contextPtr);
        Marshal.ThrowExceptionForHR(hr);

        _devicePtr = devicePtr;
        _device = (ID3D11Device)Marshal.GetObjectForIUnknown(devicePtr);
        _context = (ID3D11DeviceContext)Marshal.GetObjectForIUnknown(contextPtr);
        Marshal.Release(contextPtr);
        _videoDevice = (ID3D11VideoDevice)_device;
        _videoContext = (ID3D11VideoContext)_context;
        // The encoder's MFT uses the device from its own threads.
        _multithread = (ID3D10Multithread)_device;
        _multithread.SetMultithreadProtected(1);

        var iidDxgiDevice = typeof(IDXGIDevice).GUID;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(devicePtr, in iidDxgiDevice, out var dxgiPtr));
        try
        {
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiPtr, out var inspectable));
            _winrtDevice = MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
            Marshal.Release(inspectable);
        }
        finally
        {
            Marshal.Release(dxgiPtr);
        }

        var dxgiDevice = (IDXGIDevice)_device;
        dxgiDevice.GetAdapter(out var adapterPtr);
        var adapter = (IDXGIAdapter)Marshal.GetObjectForIUnknown(adapterPtr);
        try
        {
            adapter.GetDesc(out var desc);
            IsLikelyIntegratedGpu = (ulong)desc.DedicatedVideoMemory <= IntegratedGpuMaxDedicatedMemory;
            _logger.LogInformation(
                "ScreenFrameSource: D3D11 device feature level 0x{Level:X} on {Adapter} (vendor 0x{Vendor:X4}), {Memory} MB dedicated, likely integrated={Integrated}",
                featureLevel, desc.Description, desc.VendorId, (ulong)desc.DedicatedVideoMemory / (1024 * 1024), IsLikelyIntegratedGpu);
        }
        finally
        {
            Marshal.ReleaseComObject(adapter);
            Marshal.Release(adapterPtr);
        }
    }

    private static GraphicsCaptureItem CreateItem(Func<IGraphicsCaptureItemInterop, nint> create)
    {
        var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
        try
        {
            nint itemPtr = create(interop);
            try
            {
                return GraphicsCaptureItem.FromAbi(itemPtr);
            }
            finally
            {
                Marshal.Release(itemPtr);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(interop);
        }
    }

    private void OpenSession(GraphicsCaptureItem item, bool isWindow, bool showCursor)
    {
        _item = item;
        _isWindow = isWindow;
        _sourceSize = item.Size;
        _poolSize = item.Size;
        _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(_winrtDevice!, CapturePixelFormat, FramePoolBuffers, item.Size);
        _session = _framePool.CreateCaptureSession(item);
        _session.IsCursorCaptureEnabled = showCursor;
        item.Closed += OnItemClosed;
        _framePool.FrameArrived += OnFrameArrived;
    }

    private void OnItemClosed(GraphicsCaptureItem? sender, object? args)
    {
        _logger.LogWarning("ScreenFrameSource: the captured {Kind} went away", _isWindow ? "window" : "display");
        RaiseCaptureFailed(new InvalidOperationException(_isWindow
            ? "The captured window was closed"
            : "The captured display was disconnected"));
    }

    private void OnDisplaySizeChanged(SizeInt32 size)
    {
        _logger.LogWarning("ScreenFrameSource: display size changed from {W}x{H} to {NW}x{NH} px",
            _sourceSize.Width, _sourceSize.Height, size.Width, size.Height);
        SourceSizeChanged?.Invoke(this, size);
    }

    private void RaiseCaptureFailed(Exception ex)
    {
        if (Interlocked.Exchange(ref _captureFailed, 1) != 0) return;
        CaptureFailed?.Invoke(this, ex);
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        (ScreenFrameData? Frame, SizeInt32? Resized, Exception? Failure) outcome;
        lock (_frameLock)
        {
            outcome = ReceiveFrame(sender);
        }

        // Raised outside the lock: the handlers may stop the capture.
        if (outcome.Resized is { } size) OnDisplaySizeChanged(size);
        if (outcome.Failure is not null) RaiseCaptureFailed(outcome.Failure);
        if (outcome.Frame is not null) Deliver(outcome.Frame);
    }

    private (ScreenFrameData? Frame, SizeInt32? Resized, Exception? Failure) ReceiveFrame(Direct3D11CaptureFramePool pool)
    {
        if (Volatile.Read(ref _stopped) != 0 || Volatile.Read(ref _captureFailed) != 0) return default;

        using var frame = pool.TryGetNextFrame();
        if (frame is null) return default;

        var content = frame.ContentSize;
        if (_isWindow && (content.Width < MinWindowFrameEdge || content.Height < MinWindowFrameEdge))
        {
            Interlocked.Increment(ref _windowTinyFrameDrops);
            return default;
        }

        bool poolResized = false;
        if (!SameSize(content, _poolSize))
        {
            pool.Recreate(_winrtDevice!, CapturePixelFormat, FramePoolBuffers, content);
            _poolSize = content;
            poolResized = true;
        }

        if (_isWindow)
        {
            if (poolResized)
            {
                int resizes = Interlocked.Increment(ref _windowPoolResizes);
                _logger.LogInformation("ScreenFrameSource: window content now {W}x{H} px, frame pool recreated ({Count} so far)",
                    content.Width, content.Height, resizes);
            }
        }
        else if (!SameSize(content, _sourceSize))
        {
            // The encoder cannot follow a display mode change: report each new size once and
            // drop frames until the display is back at the size the capture opened with.
            return (null, poolResized ? content : null, null);
        }

        if (_paused) return default;
        if (!RateGate.ShouldForward(TargetFps, frame.SystemRelativeTime)) return default;

        try
        {
            var data = ProcessFrame(frame, content);
            _consecutiveFailures = 0;
            return (data, null, null);
        }
        catch (Exception ex)
        {
            return (null, null, CountProcessingFailure(ex));
        }
    }

    // Returns the exception to report once the failures are no longer isolated.
    private Exception? CountProcessingFailure(Exception ex)
    {
        int failures = ++_consecutiveFailures;
        _logger.LogWarning(ex, "ScreenFrameSource: frame processing failed ({Count} in a row)", failures);
        if (failures < MaxConsecutiveProcessingFailures) return null;
        return ex as CaptureProcessingException
            ?? new CaptureProcessingException($"Frame processing failed {failures} times in a row", ex);
    }

    private void Deliver(ScreenFrameData data)
    {
        if (Interlocked.Increment(ref _framesDelivered) == 1)
            _logger.LogInformation("ScreenFrameSource: first frame delivered ({Format}, content {W}x{H} px)",
                OutputFormat, data.ContentSize.Width, data.ContentSize.Height);

        var handler = FrameCaptured;
        if (handler is not null)
        {
            handler(this, data);
            return;
        }
        if (data.Sample is not null) data.SampleRelease?.Invoke(data.Sample);
        else ReturnFrameBuffer(data.FrameData);
    }

    private ScreenFrameData ProcessFrame(Direct3D11CaptureFrame frame, SizeInt32 content)
    {
        if (_failFrameProcessingForTest)
            throw new CaptureProcessingException("Frame processing failure injected by a test");

        var device = _device!;
        var context = _context!;
        nint frameTexture = GetTexture(frame.Surface);
        _multithread!.Enter();
        try
        {
            var (x, y, w, h) = SourceRegion(frameTexture, content);
            var (outW, outH) = DownscaleTo is { } d ? ((int)d.Width, (int)d.Height) : (w, h);
            var format = OutputFormat;
            var box = new D3D11_BOX { Left = (uint)x, Top = (uint)y, Front = 0, Right = (uint)(x + w), Bottom = (uint)(y + h), Back = 1 };

            if (format == ScreenOutputFormat.Bgra && outW == w && outH == h)
            {
                // No scaling and no conversion: crop straight into the readback texture.
                var readback = _bgraStaging.Ensure(device, w, h);
                context.CopySubresourceRegion(readback, 0, 0, 0, 0, frameTexture, 0, ref box);
                return BgraFrame(readback, w, h, frame, content);
            }

            var region = _region.Ensure(device, w, h);
            context.CopySubresourceRegion(region, 0, 0, 0, 0, frameTexture, 0, ref box);
            EnsureVideoProcessor(w, h, outW, outH);
            if (_region.View == 0) _region.View = InputView(region);

            var dest = new RECT { Left = 0, Top = 0, Right = outW, Bottom = outH };
            if (_isWindow)
            {
                var (fitW, fitH, fitX, fitY) = WindowLetterbox.Fit(w, h, outW, outH);
                dest = new RECT { Left = fitX, Top = fitY, Right = fitX + fitW, Bottom = fitY + fitH };
            }

            switch (format)
            {
                case ScreenOutputFormat.Bgra:
                {
                    var target = _bgraTarget.Ensure(device, outW, outH);
                    if (_bgraTarget.View == 0) _bgraTarget.View = OutputView(target);
                    Blt(_bgraTarget.View, dest, w, h, outW, outH, nv12: false);
                    var readback = _bgraStaging.Ensure(device, outW, outH);
                    context.CopyResource(readback, target);
                    return BgraFrame(readback, outW, outH, frame, content);
                }
                case ScreenOutputFormat.Nv12Cpu:
                {
                    var target = _nv12Target.Ensure(device, outW, outH);
                    if (_nv12Target.View == 0) _nv12Target.View = OutputView(target);
                    Blt(_nv12Target.View, dest, w, h, outW, outH, nv12: true);
                    var readback = _nv12Staging.Ensure(device, outW, outH);
                    context.CopyResource(readback, target);
                    return SampleFrame(ReadNv12Sample(readback, outW, outH), frame, content);
                }
                default:
                    return SampleFrame(Nv12SurfaceSample(dest, w, h, outW, outH), frame, content);
            }
        }
        finally
        {
            _multithread.Leave();
            Marshal.Release(frameTexture);
        }
    }

    private static nint GetTexture(IDirect3DSurface surface)
    {
        var access = surface.As<IDirect3DDxgiInterfaceAccess>();
        try
        {
            var iid = typeof(ID3D11Texture2D).GUID;
            return access.GetInterface(ref iid);
        }
        finally
        {
            Marshal.ReleaseComObject(access);
        }
    }

    // The part of the frame texture to record, in texture pixels: the crop of a display,
    // otherwise the content (a window's content can be smaller than the pool's surface).
    private (int X, int Y, int Width, int Height) SourceRegion(nint frameTexture, SizeInt32 content)
    {
        var texture = (ID3D11Texture2D)Marshal.GetObjectForIUnknown(frameTexture);
        D3D11_TEXTURE2D_DESC desc;
        try
        {
            texture.GetDesc(out desc);
        }
        finally
        {
            Marshal.ReleaseComObject(texture);
        }

        int texW = (int)desc.Width, texH = (int)desc.Height;
        if (_cropPixels is { } c)
        {
            int x = Math.Clamp(c.X, 0, texW), y = Math.Clamp(c.Y, 0, texH);
            return (x, y, Math.Min(c.Width, texW - x), Math.Min(c.Height, texH - y));
        }
        return (0, 0, Math.Min(content.Width, texW), Math.Min(content.Height, texH));
    }

    private void EnsureVideoProcessor(int inW, int inH, int outW, int outH)
    {
        if (_videoProcessor is not null && _vpSize == (inW, inH, outW, outH)) return;
        ReleaseVideoProcessor();

        var rate = new DXGI_RATIONAL { Numerator = (uint)(TargetFps > 0 ? TargetFps : 60), Denominator = 1 };
        var desc = new D3D11_VIDEO_PROCESSOR_CONTENT_DESC
        {
            InputFrameFormat = D3D11_VIDEO_FRAME_FORMAT_PROGRESSIVE,
            InputFrameRate = rate,
            InputWidth = (uint)inW,
            InputHeight = (uint)inH,
            OutputFrameRate = rate,
            OutputWidth = (uint)outW,
            OutputHeight = (uint)outH,
            Usage = D3D11_VIDEO_USAGE_PLAYBACK_NORMAL,
        };
        _videoDevice!.CreateVideoProcessorEnumerator(ref desc, out var enumerator);
        _vpEnumerator = enumerator;
        _videoDevice.CreateVideoProcessor(enumerator, 0, out var processor);
        _videoProcessor = processor;
        _vpSize = (inW, inH, outW, outH);
        _logger.LogInformation("ScreenFrameSource: video processor {InW}x{InH} -> {OutW}x{OutH} px", inW, inH, outW, outH);
    }

    // Views belong to the enumerator they were created with, so they go with it.
    private void ReleaseVideoProcessor()
    {
        _region.ReleaseView();
        _bgraTarget.ReleaseView();
        _nv12Target.ReleaseView();
        if (_videoProcessor is not null) Marshal.ReleaseComObject(_videoProcessor);
        if (_vpEnumerator is not null) Marshal.ReleaseComObject(_vpEnumerator);
        _videoProcessor = null;
        _vpEnumerator = null;
    }

    private nint InputView(nint texture)
    {
        var desc = new D3D11_VIDEO_PROCESSOR_INPUT_VIEW_DESC { FourCC = 0, ViewDimension = D3D11_VPIV_DIMENSION_TEXTURE2D };
        _videoDevice!.CreateVideoProcessorInputView(texture, _vpEnumerator!, ref desc, out var view);
        return view;
    }

    private nint OutputView(nint texture)
    {
        var desc = new D3D11_VIDEO_PROCESSOR_OUTPUT_VIEW_DESC { ViewDimension = D3D11_VPOV_DIMENSION_TEXTURE2D };
        _videoDevice!.CreateVideoProcessorOutputView(texture, _vpEnumerator!, ref desc, out var view);
        return view;
    }

    // Scales the region texture into the output view; what dest leaves uncovered is black.
    private void Blt(nint outputView, RECT dest, int inW, int inH, int outW, int outH, bool nv12)
    {
        var vp = _videoProcessor!;
        var videoContext = _videoContext!;
        var source = new RECT { Left = 0, Top = 0, Right = inW, Bottom = inH };
        var target = new RECT { Left = 0, Top = 0, Right = outW, Bottom = outH };
        var black = new D3D11_VIDEO_COLOR { R = 0, G = 0, B = 0, A = 1 };
        var outputSpace = new D3D11_VIDEO_PROCESSOR_COLOR_SPACE { Bits = nv12 ? Nv12OutputColorSpace : 0 };

        videoContext.VideoProcessorSetStreamFrameFormat(vp, 0, D3D11_VIDEO_FRAME_FORMAT_PROGRESSIVE);
        videoContext.VideoProcessorSetStreamSourceRect(vp, 0, 1, ref source);
        videoContext.VideoProcessorSetStreamDestRect(vp, 0, 1, ref dest);
        videoContext.VideoProcessorSetOutputTargetRect(vp, 1, ref target);
        videoContext.VideoProcessorSetOutputBackgroundColor(vp, 0, ref black);
        videoContext.VideoProcessorSetOutputColorSpace(vp, ref outputSpace);

        var stream = new D3D11_VIDEO_PROCESSOR_STREAM { Enable = 1, pInputSurface = _region.View };
        Check(videoContext.VideoProcessorBlt(vp, outputView, 0, 1, ref stream), "VideoProcessorBlt");
    }

    private ScreenFrameData BgraFrame(nint readback, int width, int height, Direct3D11CaptureFrame frame, SizeInt32 content)
    {
        int rowBytes = width * 4;
        int length = rowBytes * height;
        var buffer = FrameConverter.FramePool.Rent(length);
        try
        {
            var mapped = Map(readback);
            try
            {
                for (int row = 0; row < height; row++)
                    Marshal.Copy(mapped.pData + row * (nint)mapped.RowPitch, buffer, row * rowBytes, rowBytes);
            }
            finally
            {
                _context!.Unmap(readback, 0);
            }
        }
        catch
        {
            ReturnFrameBuffer(buffer);
            throw;
        }

        return new ScreenFrameData
        {
            FrameData = buffer,
            FrameDataLength = length,
            ContentSize = content,
            SystemRelativeTime = frame.SystemRelativeTime,
            CropRegion = _crop,
        };
    }

    private ScreenFrameData SampleFrame(IMFSample sample, Direct3D11CaptureFrame frame, SizeInt32 content) => new()
    {
        Sample = sample,
        SampleRelease = s => Marshal.ReleaseComObject(s),
        ContentSize = content,
        SystemRelativeTime = frame.SystemRelativeTime,
        CropRegion = _crop,
    };

    // A new NV12 texture per frame: the encoder holds it until it has encoded it.
    private IMFSample Nv12SurfaceSample(RECT dest, int inW, int inH, int outW, int outH)
    {
        nint texture = CreateTexture(_device!, outW, outH, DXGI_FORMAT_NV12, D3D11_USAGE_DEFAULT,
            D3D11_BIND_RENDER_TARGET | D3D11_BIND_SHADER_RESOURCE, 0);
        try
        {
            nint view = OutputView(texture);
            try
            {
                Blt(view, dest, inW, inH, outW, outH, nv12: true);
            }
            finally
            {
                Marshal.Release(view);
            }

            var iid = typeof(ID3D11Texture2D).GUID;
            Check(MediaFoundationInterop.MFCreateDXGISurfaceBuffer(ref iid, texture, 0, false, out var buffer), "MFCreateDXGISurfaceBuffer");
            try
            {
                buffer.SetCurrentLength((uint)(outW * outH * 3 / 2));
                return WrapInSample(buffer);
            }
            finally
            {
                Marshal.ReleaseComObject(buffer);
            }
        }
        finally
        {
            Marshal.Release(texture);
        }
    }

    private unsafe IMFSample ReadNv12Sample(nint readback, int width, int height)
    {
        int ySize = width * height;
        int length = ySize * 3 / 2;
        Check(MediaFoundationInterop.MFCreateMemoryBuffer((uint)length, out var buffer), "MFCreateMemoryBuffer");
        try
        {
            var mapped = Map(readback);
            try
            {
                buffer.Lock(out var dst, out _, out _);
                try
                {
                    byte* src = (byte*)mapped.pData;
                    byte* dstBytes = (byte*)dst;
                    long pitch = mapped.RowPitch;
                    for (int row = 0; row < height; row++)
                        Buffer.MemoryCopy(src + row * pitch, dstBytes + (long)row * width, width, width);
                    // The interleaved UV plane follows the Y plane's rows in the mapped texture.
                    byte* srcUv = src + pitch * height;
                    byte* dstUv = dstBytes + ySize;
                    for (int row = 0; row < height / 2; row++)
                        Buffer.MemoryCopy(srcUv + row * pitch, dstUv + (long)row * width, width, width);
                }
                finally
                {
                    buffer.Unlock();
                }
            }
            finally
            {
                _context!.Unmap(readback, 0);
            }

            buffer.SetCurrentLength((uint)length);
            return WrapInSample(buffer);
        }
        finally
        {
            Marshal.ReleaseComObject(buffer);
        }
    }

    private static IMFSample WrapInSample(IMFMediaBuffer buffer)
    {
        Check(MediaFoundationInterop.MFCreateSample(out var sample), "MFCreateSample");
        sample.AddBuffer(buffer);
        return sample;
    }

    private D3D11_MAPPED_SUBRESOURCE Map(nint readback)
    {
        Check(_context!.Map(readback, 0, D3D11_MAP_READ, 0, out var mapped), "Map");
        return mapped;
    }

    private static void Check(int hr, string call)
    {
        if (hr < 0)
            throw new CaptureProcessingException($"{call} failed: 0x{hr:X8}", Marshal.GetExceptionForHR(hr));
    }

    private static nint CreateTexture(ID3D11Device device, int width, int height, uint format, uint usage, uint bindFlags, uint cpuAccessFlags)
    {
        var desc = new D3D11_TEXTURE2D_DESC
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = format,
            SampleDesc = new DXGI_SAMPLE_DESC { Count = 1, Quality = 0 },
            Usage = usage,
            BindFlags = bindFlags,
            CPUAccessFlags = cpuAccessFlags,
        };
        device.CreateTexture2D(ref desc, 0, out var texture);
        return texture;
    }

    private static bool SameSize(SizeInt32 a, SizeInt32 b) => a.Width == b.Width && a.Height == b.Height;

    /// <summary>A texture kept across frames and recreated when the size changes, with its video-processor view.</summary>
    private sealed class CachedTexture(uint format, uint usage, uint bindFlags, uint cpuAccessFlags)
    {
        private int _width;
        private int _height;

        public nint Texture { get; private set; }

        public nint View { get; set; }

        public nint Ensure(ID3D11Device device, int width, int height)
        {
            if (Texture != 0 && _width == width && _height == height) return Texture;
            Release();
            Texture = CreateTexture(device, width, height, format, usage, bindFlags, cpuAccessFlags);
            _width = width;
            _height = height;
            return Texture;
        }

        public void ReleaseView()
        {
            if (View == 0) return;
            Marshal.Release(View);
            View = 0;
        }

        public void Release()
        {
            ReleaseView();
            if (Texture == 0) return;
            Marshal.Release(Texture);
            Texture = 0;
        }
    }
}
