using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Microsoft.Extensions.Logging;
using RecordKit.Internal.Interop;
using WAVEFORMATEX = RecordKit.Internal.Interop.WAVEFORMATEX;

namespace RecordKit.Recorders.SystemAudio;

/// <summary>
/// System audio loopback capture using WASAPI.
/// Captures what the speakers are playing.
/// </summary>
internal sealed class SystemAudioSource : IDisposable
{
    /// <summary>
    /// Packets that arrive during the sleep wait up to this long and take the next poll's time as
    /// their arrival.
    /// </summary>
    private const int PollIntervalMs = 10;

    private readonly ILogger<SystemAudioSource> _logger;

    private IAudioClient? _loopbackClient;
    private IAudioCaptureClient? _loopbackCaptureClient;
    private Thread? _captureThread;
    private CancellationTokenSource? _cts;

    private uint _sampleRate;
    private uint _srcChannels;       // source mix-format channels (e.g. 6 for 5.1)
    private uint _srcBytesPerSample; // source mix-format bytes/sample (2=Int16, 4=Float32)
    private uint _channels;          // captured output channels (capped at 2)
    private int _isCapturing;        // 0 = not capturing, 1 = capturing
    private int _failed;             // 0 = healthy, 1 = permanently failed; capture threads must exit and the source is dead
    private Internal.Interop.WasapiCaptureGapTracker? _gapTracker;
    // One-shot: guarded by _stopGate so whichever caller reaches it first
    // creates the task and both callers await it. The Interlocked.Exchange on
    // _isCapturing stays as the fast-path condition; _stopTask makes the
    // teardown itself single-flight, so an overlapping Marshal.ReleaseComObject
    // can no longer race.
    private Task? _stopTask;
    private readonly object _stopGate = new();

    public SystemAudioSource(ILogger<SystemAudioSource> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Holds this default until StartCaptureAsync replaces it with the endpoint's rate and channel
    /// count.
    /// </summary>
    public AudioFormat Format { get; private set; } = new()
    {
        SampleRate = 48000,
        BitsPerSample = 16,
        Channels = 2,
    };

    // Gap-filling needs to know how much time passed since the last packet even
    // when none arrive. The loopback stops delivering packets during silence,
    // so Polled reports the time on every poll of the capture thread.
    public event EventHandler<SystemAudioData>? DataCaptured;
    public event EventHandler<long>? Polled;
    /// <summary>
    /// Fires when the capture source can no longer deliver audio (thread or
    /// loop death). After this the instance is permanently failed — the owner
    /// must finalize the recording and construct a new source to retry.
    /// </summary>
    public event EventHandler<Exception>? CaptureFailed;

    public bool IsCapturing => Volatile.Read(ref _isCapturing) != 0;

    /// <summary>
    /// Completes synchronously. It throws if the source has failed or if capture is already
    /// running. The compare-exchange lets only one concurrent caller through.
    /// </summary>
    public Task StartCaptureAsync()
    {
        if (Volatile.Read(ref _failed) != 0)
            throw new InvalidOperationException("Source is permanently failed; construct a new instance.");
        if (Interlocked.CompareExchange(ref _isCapturing, 1, 0) != 0)
            throw new InvalidOperationException("Capture is already active.");
        lock (_stopGate)
            _stopTask = null; // fresh instance per recording; no rebinding needed

        _logger.LogInformation("Starting system audio capture (loopback)");

        try
        {
            // Get default render device for loopback capture
            var deviceEnumerator = (IMMDeviceEnumerator)new RecordKit.Sources.Internal.MMDeviceEnumeratorComObject();
            // The endpoint is chosen once, here, at start.
            deviceEnumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out var renderDevice);

            // Activate ONE IAudioClient for loopback capture
            var audioClientId = typeof(IAudioClient).GUID;
            renderDevice.Activate(ref audioClientId,
                CLSCTX.CLSCTX_ALL, IntPtr.Zero, out var loopbackClientObj);
            _loopbackClient = (IAudioClient)loopbackClientObj;

            // Loopback MUST use the mix format; let WASAPI choose it.
            (_sampleRate, _srcChannels, _srcBytesPerSample) = WasapiSharedCapture.Initialize(
                _loopbackClient, AUDCLNT_STREAMFLAGS.AUDCLNT_STREAMFLAGS_LOOPBACK, _logger);
            // Capped at 2: the rest of the pipeline (WAV/fMP4 writer, 2ch AAC
            // encoder, player) assumes stereo interleave. We keep the first 2
            // source channels as-is (e.g. L/R of 5.1) — NO downmix/remix, so
            // dialog/centre channels are dropped silently rather than mixed in.
            _channels = Math.Min(2u, _srcChannels);
            if (_channels != _srcChannels)
                _logger.LogWarning(
                    "System audio endpoint has {SourceChannels} channels; output is capped at 2 (keeping the first 2, e.g. front L/R — extra/centre channels are dropped).",
                    _srcChannels);

            // Always 16-bit: consumers treat Data as int16 PCM whatever the source sample width
            // is.
            Format = new AudioFormat
            {
                SampleRate = (int)_sampleRate,
                BitsPerSample = 16,
                Channels = (int)_channels,
            };

            // Get capture client for loopback
            var captureClientId = typeof(IAudioCaptureClient).GUID;
            _loopbackClient.GetService(ref captureClientId, out var captureClientObj);
            _loopbackCaptureClient = (IAudioCaptureClient)captureClientObj;

            _gapTracker = new Internal.Interop.WasapiCaptureGapTracker(_logger, _sampleRate, false);

            // Start capture thread
            _cts = new CancellationTokenSource();
            _captureThread = new Thread(CaptureLoop)
            {
                Name = "SystemAudioCaptureThread",
                IsBackground = true,
            };
            // The thread starts before the client does, so early polls simply find no packets. If
            // Start throws, the catch below cancels and joins this thread.
            _captureThread.Start();

            _loopbackClient.Start();
            _logger.LogInformation("System audio capture started");
        }
        catch
        {
            // Avoid leaving the source stuck in "capturing" if init fails.
            Interlocked.Exchange(ref _isCapturing, 0);
            _cts?.Cancel();
            // Only free WASAPI resources once the capture thread has actually exited;
            // a thread still running must not race teardown.
            bool cleanExit = _captureThread?.Join(TimeSpan.FromSeconds(2)) ?? true;
            // Without a clean join the instance is latched as failed and cannot be started again.
            if (cleanExit) Teardown();
            else
            {
                _logger.LogWarning("System audio capture thread did not exit within 2s during init failure; deferring to GC");
                Volatile.Write(ref _failed, 1);
            }
            throw;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Every caller gets the same task. Before any start, or after a completed stop, the core
    /// returns immediately because _isCapturing is already 0.
    /// </summary>
    public Task StopCaptureAsync()
    {
        lock (_stopGate)
            return _stopTask ??= Task.Run(StopCaptureCore);
    }

    // Joins the capture thread and tears down COM. Runs on the thread pool, NOT
    // the caller's: StopCaptureAsync may be reached from the UI thread, and the
    // capture thread can itself be blocked publishing to that same UI thread.
    // Off the UI thread the capture thread can make progress, observe
    // _isCapturing == 0 and exit. Single-flight via _stopTask, so a second
    // caller awaits the same task rather than racing a second
    // Marshal.ReleaseComObject.
    private void StopCaptureCore()
    {
        // Flipping to 0 is what ends the capture loop.
        if (Interlocked.Exchange(ref _isCapturing, 0) == 0)
            return;

        _logger.LogInformation("Stopping system audio capture");

        try
        {
            _cts?.Cancel();

            // Wait for the capture thread to actually exit before releasing any COM
            // resources. A timeout here means a WASAPI call has wedged; releasing
            // while that thread is still inside WASAPI could crash the process.
            bool cleanExit = _captureThread?.Join(TimeSpan.FromSeconds(2)) ?? true;
            if (cleanExit)
            {
                // The summary is read only after the join, because the capture thread writes to
                // the tracker.
                _gapTracker?.LogSummary();
                Teardown();
            }
            else
            {
                _logger.LogWarning(
                    "System audio capture thread did not exit within 2s; deferring teardown to GC");
                Volatile.Write(ref _failed, 1);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error during system audio stop; forcing teardown");
            // COM is released even when the stop itself throws.
            Teardown();
        }

        _logger.LogInformation("System audio capture stopped");
    }

    // Release COM and dispose the CancellationTokenSource.
    private void Teardown()
    {
        // Each step swallows its own error so the rest of the teardown still runs. Fields are
        // nulled, so a second call does nothing.
        try { _loopbackClient?.Stop(); } catch { }

        if (_loopbackCaptureClient != null)
        {
            try { Marshal.ReleaseComObject(_loopbackCaptureClient); } catch { }
            _loopbackCaptureClient = null;
        }
        if (_loopbackClient != null)
        {
            try { Marshal.ReleaseComObject(_loopbackClient); } catch { }
            _loopbackClient = null;
        }
        _cts?.Dispose();
        _cts = null;
    }

    // Permanent-failure latch. First caller wins: flips _failed so the capture
    // thread exits, raises CaptureFailed. Idempotent — safe to call from
    // multiple death paths racing in parallel.
    private void MarkFailed(string reason, Exception? cause = null)
    {
        if (Interlocked.Exchange(ref _failed, 1) != 0) return;
        _logger.LogError(cause, "System audio capture failed: {Reason}", reason);
        var ex = cause is null ? new InvalidOperationException(reason) : new InvalidOperationException(reason, cause);
        // Raised synchronously on the failing thread, usually the capture thread. The stop below
        // is left unawaited because it joins that same thread.
        CaptureFailed?.Invoke(this, ex);
        // Single-flight teardown so the capture thread can exit and release WASAPI.
        _ = StopCaptureAsync();
    }

    /// <summary>Test hook: simulates an audio-capture thread death so tests can exercise the rollback path against a real WASAPI client.</summary>
    internal void SimulateFailureForTest() => MarkFailed("test-injected system-audio failure");

    // ------------------------------------------------------------------
    //  Capture Loop
    // ------------------------------------------------------------------

    private void CaptureLoop()
    {
        // The loop ends on any of three conditions: the stop flag, the failure latch, or
        // cancellation.
        while (Volatile.Read(ref _isCapturing) != 0 && Volatile.Read(ref _failed) == 0 &&
               _cts is { IsCancellationRequested: false })
        {
            // One timestamp per pass. Every packet drained in this pass, and the Polled event,
            // share it.
            var pollTicks = Stopwatch.GetElapsedTime(0).Ticks;

            try
            {
                if (_loopbackCaptureClient != null)
                    ProcessCaptureClient(_loopbackCaptureClient, pollTicks);
            }
            catch (Exception ex)
            {
                MarkFailed("Capture loop error", ex);
                break;
            }

            // ProcessCaptureClient can mark the source failed and return without throwing.
            if (Volatile.Read(ref _failed) != 0)
                break;

            // Gap detection can't ride on DataCaptured alone: the loopback stops
            // delivering packets during silence, so lost audio is only noticed
            // when nothing arrives at all.
            try
            {
                Polled?.Invoke(this, pollTicks);
            }
            catch (Exception ex)
            {
                MarkFailed("Polled handler threw", ex);
                break;
            }

            Thread.Sleep(PollIntervalMs);
        }
    }

    /// <summary>
    /// Drains every queued packet before returning.
    /// </summary>
    private void ProcessCaptureClient(IAudioCaptureClient captureClient, long pollTicks)
    {
        captureClient.GetNextPacketSize(out var packetLength);

        while (packetLength != 0)
        {
            // AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY = 0x00000001
            // AUDCLNT_BUFFERFLAGS_SILENT = 0x00000002
            captureClient.GetBuffer(out var buffer, out var numFramesRead, out var flags,
                out var devicePosition, out var qpcPosition);

            // A zero-frame packet is still released below.
            if (numFramesRead > 0)
            {
                // The tracker compares packet timestamps to spot audio missing
                // between packets.
                _gapTracker?.Record((long)qpcPosition, numFramesRead, flags);

                // SILENT = the driver flag that lets a capture client skip writing
                // a zeroed buffer.
                bool silent = (flags & (uint)AUDCLNT_BUFFERFLAGS.AUDCLNT_BUFFERFLAGS_SILENT) != 0;
                byte[] outputData = WasapiSharedCapture.ReadPacket(
                    buffer, numFramesRead, silent, _srcChannels, _srcBytesPerSample, _channels);

                var audioData = new SystemAudioData
                {
                    Data = outputData,
                    FrameCount = numFramesRead,
                    TimestampTicks = (long)qpcPosition,
                    ArrivalTicks = pollTicks,
                    IsSilence = silent,
                    TimestampError = (flags & (uint)AUDCLNT_BUFFERFLAGS.AUDCLNT_BUFFERFLAGS_TIMESTAMP_ERROR) != 0,
                };

                try
                {
                    DataCaptured?.Invoke(this, audioData);
                }
                catch (Exception ex)
                {
                    MarkFailed("DataCaptured handler threw", ex);
                    // WASAPI requires each GetBuffer to be matched by a ReleaseBuffer before the
                    // next GetBuffer, so the buffer is released before leaving.
                    captureClient.ReleaseBuffer(numFramesRead);
                    return;
                }
            }

            captureClient.ReleaseBuffer(numFramesRead);
            captureClient.GetNextPacketSize(out packetLength);
        }
    }

    /// <summary>
    /// Blocks the caller until the stop task completes. The join inside it waits at most 2 s.
    /// </summary>
    public void Dispose()
    {
        // StopCaptureAsync handles all thread joining and COM cleanup.
        StopCaptureAsync().GetAwaiter().GetResult();
    }
}

/// <summary>
/// TimestampTicks is the packet's QPC position from WASAPI. ArrivalTicks is the poll time of the
/// pass that drained it.
/// </summary>
internal sealed class SystemAudioData
{
    public required byte[] Data { get; init; }
    public uint FrameCount { get; init; }
    public long TimestampTicks { get; init; }
    /// <summary>Host-clock time at which the capture thread retrieved this packet from WASAPI.</summary>
    public long ArrivalTicks { get; init; }

    // SILENT lets the capture client skip writing a zeroed buffer, and a
    // timestamp error means the packet's position cannot be trusted.
    public bool IsSilence { get; init; }
    public bool TimestampError { get; init; }
}

internal sealed class AudioFormat
{
    public int SampleRate { get; init; }
    public int BitsPerSample { get; init; }
    public int Channels { get; init; }
    /// <summary>
    /// For example, 48000 × 16 / 8 × 2 = 192000, and 44100 Hz stereo gives 176400.
    /// </summary>
    public int BytesPerSecond => SampleRate * BitsPerSample / 8 * Channels;
}
