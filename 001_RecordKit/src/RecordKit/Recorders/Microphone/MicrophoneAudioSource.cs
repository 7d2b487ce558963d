using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using RecordKit.Internal.Interop;
using RecordKit.Sources;

namespace RecordKit.Recorders.Microphone;

/// <summary>
/// Microphone capture using shared-mode WASAPI on the chosen capture endpoint.
/// The capture-endpoint twin of the system-audio loopback source.
/// </summary>
internal sealed class MicrophoneAudioSource : IAsyncDisposable
{
    private const int PollIntervalMs = 10;

    private readonly ILogger<MicrophoneAudioSource> _logger;
    private readonly TaskCompletionSource _firstSample = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private IAudioClient? _audioClient;
    private IAudioCaptureClient? _captureClient;
    private Thread? _captureThread;
    private CancellationTokenSource? _cts;

    private uint _srcChannels;       // source mix-format channels
    private uint _srcBytesPerSample; // source mix-format bytes/sample (2=Int16, 4=Float32)
    private int _isCapturing;        // 0 = not capturing, 1 = capturing
    private int _failed;             // 0 = healthy, 1 = permanently failed; capture threads must exit and the source is dead
    private WasapiCaptureGapTracker? _gapTracker;
    private bool _degraded;
    // Single-flight teardown, as in the loopback source.
    private Task? _stopTask;
    private readonly object _stopGate = new();

    public MicrophoneAudioSource(ILogger<MicrophoneAudioSource> logger)
    {
        _logger = logger;
    }

    /// <summary>The endpoint's mix rate, which the delivered PCM keeps.</summary>
    public uint ActualSampleRate { get; private set; }

    /// <summary>Channels of the delivered int16 PCM: 1 for left only, otherwise at most 2.</summary>
    public uint ActualChannels { get; private set; }

    public event EventHandler<MicrophoneAudioData>? DataCaptured;
    /// <summary>Peak of each packet, 0..1.</summary>
    public event EventHandler<double>? AudioLevelChanged;
    /// <summary>Fires when the gap tracker finds the capture falling short.</summary>
    public event EventHandler? Degraded;
    /// <summary>Fires when a degraded capture comes back up.</summary>
    public event EventHandler? Recovered;
    /// <summary>
    /// Fires once when the capture can no longer deliver audio (device lost, thread or loop
    /// death). After this the instance is permanently failed.
    /// </summary>
    public event EventHandler<Exception>? CaptureFailed;

    public Task StartCaptureAsync(RKMicrophone mic, bool leftChannelOnly)
    {
        if (Volatile.Read(ref _failed) != 0)
            throw new InvalidOperationException("Source is permanently failed; construct a new instance.");
        if (Interlocked.CompareExchange(ref _isCapturing, 1, 0) != 0)
            throw new InvalidOperationException("Capture is already active.");
        lock (_stopGate)
            _stopTask = null;

        _logger.LogInformation("Starting microphone capture: {Mic}", mic.Name);

        try
        {
            // The recorder knows the microphone by its DeviceInformation id; Core Audio by the
            // endpoint id inside it.
            var endpointId = EndpointNameReader.EndpointIdOf(mic.Id);
            var deviceEnumerator = (IMMDeviceEnumerator)new RecordKit.Sources.Internal.MMDeviceEnumeratorComObject();
            deviceEnumerator.GetDevice(endpointId, out var captureDevice);

            var audioClientId = typeof(IAudioClient).GUID;
            captureDevice.Activate(ref audioClientId,
                CLSCTX.CLSCTX_ALL, IntPtr.Zero, out var audioClientObj);
            _audioClient = (IAudioClient)audioClientObj;

            (ActualSampleRate, _srcChannels, _srcBytesPerSample) = WasapiSharedCapture.Initialize(
                _audioClient, AUDCLNT_STREAMFLAGS.None, _logger);
            ActualChannels = leftChannelOnly ? 1u : Math.Min(2u, _srcChannels);

            var captureClientId = typeof(IAudioCaptureClient).GUID;
            _audioClient.GetService(ref captureClientId, out var captureClientObj);
            _captureClient = (IAudioCaptureClient)captureClientObj;

            _gapTracker = new WasapiCaptureGapTracker(_logger, ActualSampleRate, gapsAreLoss: true);

            _cts = new CancellationTokenSource();
            _captureThread = new Thread(CaptureLoop)
            {
                Name = "MicrophoneCaptureThread",
                IsBackground = true,
            };
            _captureThread.Start();

            _audioClient.Start();
            _logger.LogInformation("Microphone capture started: {Rate}Hz, {Ch}ch from {SrcCh}ch",
                ActualSampleRate, ActualChannels, _srcChannels);
        }
        catch
        {
            // Avoid leaving the source stuck in "capturing" if init fails.
            Interlocked.Exchange(ref _isCapturing, 0);
            _cts?.Cancel();
            bool cleanExit = _captureThread?.Join(TimeSpan.FromSeconds(2)) ?? true;
            if (cleanExit) Teardown();
            else
            {
                _logger.LogWarning("Microphone capture thread did not exit within 2s during init failure; deferring to GC");
                Volatile.Write(ref _failed, 1);
            }
            throw;
        }

        return Task.CompletedTask;
    }

    /// <summary>Completes once the first packet has arrived; throws <see cref="TimeoutException"/> if none does in time.</summary>
    public Task WaitForFirstSampleAsync(TimeSpan timeout) => _firstSample.Task.WaitAsync(timeout);

    public Task StopCaptureAsync()
    {
        lock (_stopGate)
            return _stopTask ??= Task.Run(StopCaptureCore);
    }

    // Joins the capture thread and tears down COM, off the caller's thread (see the
    // loopback source for why).
    private void StopCaptureCore()
    {
        if (Interlocked.Exchange(ref _isCapturing, 0) == 0)
            return;

        _logger.LogInformation("Stopping microphone capture");

        try
        {
            _cts?.Cancel();

            // Releasing COM while the capture thread is still inside WASAPI could crash the process.
            bool cleanExit = _captureThread?.Join(TimeSpan.FromSeconds(2)) ?? true;
            if (cleanExit)
            {
                _gapTracker?.LogSummary();
                Teardown();
            }
            else
            {
                _logger.LogWarning("Microphone capture thread did not exit within 2s; deferring teardown to GC");
                Volatile.Write(ref _failed, 1);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error during microphone stop; forcing teardown");
            Teardown();
        }

        _logger.LogInformation("Microphone capture stopped");
    }

    private void Teardown()
    {
        try { _audioClient?.Stop(); } catch { }

        if (_captureClient != null)
        {
            try { Marshal.ReleaseComObject(_captureClient); } catch { }
            _captureClient = null;
        }
        if (_audioClient != null)
        {
            try { Marshal.ReleaseComObject(_audioClient); } catch { }
            _audioClient = null;
        }
        _cts?.Dispose();
        _cts = null;
    }

    // Permanent-failure latch. First caller wins: raises CaptureFailed once.
    private void MarkFailed(string reason, Exception? cause = null)
    {
        if (Interlocked.Exchange(ref _failed, 1) != 0) return;
        _logger.LogError(cause, "Microphone capture failed: {Reason}", reason);
        var ex = cause is null ? new InvalidOperationException(reason) : new InvalidOperationException(reason, cause);
        _firstSample.TrySetException(ex);
        CaptureFailed?.Invoke(this, ex);
        _ = StopCaptureAsync();
    }

    /// <summary>Test hook: simulates an audio-capture thread death.</summary>
    internal void SimulateFailureForTest() => MarkFailed("test-injected microphone failure");

    private void CaptureLoop()
    {
        while (Volatile.Read(ref _isCapturing) != 0 && Volatile.Read(ref _failed) == 0 &&
               _cts is { IsCancellationRequested: false })
        {
            try
            {
                // A lost device (AUDCLNT_E_DEVICE_INVALIDATED) surfaces here as an exception.
                if (_captureClient != null)
                    ProcessCaptureClient(_captureClient);
            }
            catch (Exception ex)
            {
                MarkFailed("Capture loop error", ex);
                break;
            }

            if (Volatile.Read(ref _failed) != 0)
                break;

            Thread.Sleep(PollIntervalMs);
        }
    }

    private void ProcessCaptureClient(IAudioCaptureClient captureClient)
    {
        captureClient.GetNextPacketSize(out var packetLength);

        while (packetLength != 0)
        {
            captureClient.GetBuffer(out var buffer, out var numFramesRead, out var flags,
                out _, out var qpcPosition);

            if (numFramesRead > 0)
            {
                _gapTracker?.Record((long)qpcPosition, numFramesRead, flags);

                bool silent = (flags & (uint)AUDCLNT_BUFFERFLAGS.AUDCLNT_BUFFERFLAGS_SILENT) != 0;
                byte[] data = WasapiSharedCapture.ReadPacket(
                    buffer, numFramesRead, silent, _srcChannels, _srcBytesPerSample, ActualChannels);

                var audioData = new MicrophoneAudioData
                {
                    Data = data,
                    Channels = ActualChannels,
                    TimestampTicks = (long)qpcPosition,
                };
                _firstSample.TrySetResult();

                try
                {
                    DataCaptured?.Invoke(this, audioData);
                    AudioLevelChanged?.Invoke(this, Peak(data));
                    RaiseHealthChange();
                }
                catch (Exception ex)
                {
                    MarkFailed("Microphone event handler threw", ex);
                    captureClient.ReleaseBuffer(numFramesRead);
                    return;
                }
            }

            captureClient.ReleaseBuffer(numFramesRead);
            captureClient.GetNextPacketSize(out packetLength);
        }
    }

    // Gaps in a microphone's positions are lost audio, so the tracker's verdict is passed on.
    private void RaiseHealthChange()
    {
        bool degraded = _gapTracker?.IsDegraded ?? false;
        if (degraded == _degraded) return;
        _degraded = degraded;

        if (degraded)
        {
            _logger.LogWarning("Microphone capture degraded: window coverage {Coverage:P1}", _gapTracker!.WindowCoverage);
            Degraded?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            _logger.LogInformation("Microphone capture recovered: window coverage {Coverage:P1}", _gapTracker!.WindowCoverage);
            Recovered?.Invoke(this, EventArgs.Empty);
        }
    }

    private static double Peak(byte[] pcm16)
    {
        int peak = 0;
        foreach (short sample in MemoryMarshal.Cast<byte, short>(pcm16))
            peak = Math.Max(peak, Math.Abs((int)sample));
        return peak / 32768.0;
    }

    public async ValueTask DisposeAsync()
    {
        // StopCaptureAsync handles all thread joining and COM cleanup.
        await StopCaptureAsync();
    }
}

internal sealed class MicrophoneAudioData
{
    public required byte[] Data { get; init; }
    public uint Channels { get; init; }
    /// <summary>QPC position of the packet's first frame, in 100-ns units.</summary>
    public long TimestampTicks { get; init; }
}
