using System.Runtime.InteropServices;
using RecordKit.Internal.Interop;

using static RecordKit.Internal.Interop.MediaFoundationInterop;
using Microsoft.Extensions.Logging;

namespace RecordKit.Internal;

/// <summary>
/// Direct MFT audio encoder: PCM → AAC-LC using MFTEnumEx.
/// </summary>
public sealed class DirectMftAudioEncoder : IDisposable
{
    private readonly ILogger _logger;
    private readonly uint _sampleRate;
    private readonly uint _channels;
    private readonly uint _blockAlign;
    private readonly System.Threading.Thread _workerThread;
    private volatile bool _disposed;

    // Queue for work items (audio frames)
    private readonly System.Collections.Concurrent.BlockingCollection<AudioWorkItem> _sampleQueue = new(20);

    // Queue for control actions (Initialize/Finalize)
    private readonly System.Collections.Concurrent.BlockingCollection<Action> _actionQueue = new(5);

    private IMFTransform? _encoder;
    private uint _inputStreamId;
    private uint _outputStreamId;
    private bool _outputProvidesSamples;
    private uint _outputBufferSize;
    private int _frameCount;
    private int _droppedFrames;
    private int _outputFrameCount;

    // AAC-LC frame duration: 1024 samples per channel per frame.
    const long AacFrameSamples = 1024;

    // PTS bookkeeping: PCM source discontinuities (device underruns, audio-thread
    // stalls) are surfaced in the logs — see the gap handling in
    // WriteAudioDataInternal.
    long _originTicks = -1;          // source PTS of the first frame written
    long _lastSubmittedPtsTicks = -1; // output PTS of the last buffer fed in
    long _expectedPtsTicks = -1;      // PTS the next buffer should carry if contiguous
    long _inputFramesSubmitted;       // total PCM frames fed in
    long _inputGapTicks;              // total input discontinuity time at finalize
    int _inputGapCount;
    long _largestInputGapTicks;

    /// <summary>Frames dropped by the internal encoder queue (backpressure).</summary>
    public int DroppedFrames => Volatile.Read(ref _droppedFrames);

    /// <summary>Input discontinuities (source PTS jumps beyond one buffer) observed so far.</summary>
    public int InputGapCount => _inputGapCount;

    // Audio MFT message constants
    private const uint MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
    private const uint MFT_MESSAGE_NOTIFY_END_STREAMING = 0x10000001;
    private const uint MFT_MESSAGE_NOTIFY_END_OF_STREAM = 0x10000002;
    private const uint MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;
    private const uint MFT_MESSAGE_COMMAND_DRAIN = 1;
    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);

    /// <summary>AudioSpecificConfig for the encoded AAC stream.</summary>
    public byte[]? AudioSpecificConfig { get; private set; }

    /// <summary>Callback for each encoded audio sample.</summary>
    public Action<byte[], long>? OnEncodedSample { get; set; }

    public DirectMftAudioEncoder(ILogger logger, uint sampleRate, uint channels)
    {
        _logger = logger;
        _sampleRate = sampleRate;
        _channels = channels;
        _blockAlign = channels * 2;

        _workerThread = new System.Threading.Thread(WorkerLoop)
        {
            Name = "DirectMftAudioEncoderWorker",
            IsBackground = true
        };

        // Set as MTA
        _workerThread.SetApartmentState(ApartmentState.MTA);
        _workerThread.Start();
    }

    public Task InitializeAsync(uint bitrate = 160000)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        _actionQueue.Add(() =>
        {
            try
            {
                InitializeInternal(bitrate);
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    /// <summary>Feed raw PCM audio data (PCM 16-bit interleaved, fire-and-forget).</summary>
    public void WriteAudioData(byte[] pcmData, long timestampTicks)
    {
        if (_disposed || _sampleQueue.IsAddingCompleted)
            return;

        // Non-blocking enqueue: drop the audio chunk if the worker queue is full to prevent blocking the audio thread
        if (!_sampleQueue.TryAdd(new AudioWorkItem(pcmData, timestampTicks)))
        {
            var newTotal = Interlocked.Increment(ref _droppedFrames);
            if ((newTotal & 63) == 1)
                _logger.LogWarning("Audio encoder queue full, dropping frame (total dropped: {N})", newTotal);
        }
    }

    /// <summary>Complete the stream and flush remaining encoder data.</summary>
    public Task FinalizeAsync()
    {
        // Signal completion of the input samples so the worker can stop adding
        try
        {
            _sampleQueue.CompleteAdding();
        }
        catch { /* Already completed */ }

        // Add finalize action
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        _actionQueue.Add(() =>
        {
            try
            {
                FinalizeInternal();
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    private void WorkerLoop()
    {
        // Initialize MF on this thread (MTA)
        MFStartup(MF_VERSION, MFSTARTUP_FULL);

        try
        {
            while (!_disposed)
            {
                try
                {
                    // Check for actions first (Prioritize Control)
                    while (_actionQueue.TryTake(out var action))
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "DirectMftAudioEncoder action error");
                        }
                    }

                    // Check for audio frames (use small timeout to keep responsive to actions)
                    if (_sampleQueue.TryTake(out var frame, 10))
                    {
                        try
                        {
                            WriteAudioDataInternal(frame);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "DirectMftAudioEncoder frame error");
                        }
                    }
                    else if (_sampleQueue.IsCompleted && _actionQueue.IsCompleted)
                    {
                        break; // Both queues empty and marked completed
                    }
                }
                catch (ObjectDisposedException)
                {
                    break; // Collection disposed
                }
            }
        }
        finally
        {
            // Disposed without FinalizeAsync: release the encoder before MFShutdown.
            if (_encoder != null) { try { Marshal.ReleaseComObject(_encoder); } catch { } _encoder = null; }
            try { MFShutdown(); } catch { }
        }
    }

    /// <summary>
    /// Initializes the encoder using MFTEnumEx.
    /// </summary>
    private void InitializeInternal(uint bitrate)
    {
        var outputTypeInfo = new MftInteropHelpers.MFT_REGISTER_TYPE_INFO
        {
            guidMajorType = MediaFoundationGuids.MFMediaType_Audio,
            guidSubtype = MediaFoundationGuids.MFAudioFormat_AAC
        };

        IntPtr pOutputTypeInfo = Marshal.AllocHGlobal(Marshal.SizeOf<MftInteropHelpers.MFT_REGISTER_TYPE_INFO>());
        Marshal.StructureToPtr(outputTypeInfo, pOutputTypeInfo, false);

        try
        {
            const uint flags = MFT_ENUM_FLAG_SYNCMFT | MFT_ENUM_FLAG_SORTANDFILTER;
            int hr = MFTEnumEx(
                MediaFoundationGuids.MFT_CATEGORY_AUDIO_ENCODER,
                flags,
                IntPtr.Zero,
                pOutputTypeInfo,
                out IntPtr pActivate,
                out uint count);

            if (hr != 0)
                throw new InvalidOperationException($"MFTEnumEx (audio) failed: 0x{(uint)hr:X8}");

            if (count == 0)
                throw new InvalidOperationException("No AAC encoder MFT found");

            // Activate the first encoder
            IntPtr activatePtr = Marshal.ReadIntPtr(pActivate);
            var activate = (IMFActivate)Marshal.GetObjectForIUnknown(activatePtr);
            Marshal.Release(activatePtr);

            // Release remaining activates
            for (uint i = 1; i < count; i++)
                Marshal.Release(Marshal.ReadIntPtr(pActivate, (int)i * IntPtr.Size));

            CoTaskMemFree(pActivate);

            var iidTransform = MftInteropHelpers.IID_IMFTransform;
            activate.ActivateObject(ref iidTransform, out IntPtr transformPtr);
            _encoder = (IMFTransform)Marshal.GetObjectForIUnknown(transformPtr);
            Marshal.Release(transformPtr);
            Marshal.ReleaseComObject(activate);
        }
        finally
        {
            Marshal.FreeHGlobal(pOutputTypeInfo);
        }

        // Stream IDs
        _encoder!.GetStreamIDs(1, new uint[1], 1, new uint[1]);
        _inputStreamId = 0;
        _outputStreamId = 0;
        
        // Set output type (AAC)
        MFCreateMediaType(out var outputType);
        outputType.SetGUID(MediaFoundationGuids.MF_MT_MAJOR_TYPE, MediaFoundationGuids.MFMediaType_Audio);
        outputType.SetGUID(MediaFoundationGuids.MF_MT_SUBTYPE, MediaFoundationGuids.MFAudioFormat_AAC);
        outputType.SetUINT32(MediaFoundationGuids.MF_MT_AUDIO_SAMPLES_PER_SECOND, _sampleRate);
        outputType.SetUINT32(MediaFoundationGuids.MF_MT_AUDIO_NUM_CHANNELS, _channels);
        outputType.SetUINT32(MediaFoundationGuids.MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
        outputType.SetUINT32(MediaFoundationGuids.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, bitrate / 8);

        int hrOut = _encoder.SetOutputType(_outputStreamId, outputType, 0);
        Marshal.ReleaseComObject(outputType);
        if (hrOut != 0)
            throw new InvalidOperationException($"AAC SetOutputType failed: 0x{(uint)hrOut:X8}");

        // Set input type (PCM)
        MFCreateMediaType(out var inputMediaType);
        inputMediaType.SetGUID(MediaFoundationGuids.MF_MT_MAJOR_TYPE, MediaFoundationGuids.MFMediaType_Audio);
        inputMediaType.SetGUID(MediaFoundationGuids.MF_MT_SUBTYPE, MediaFoundationGuids.MFAudioFormat_PCM);
        inputMediaType.SetUINT32(MediaFoundationGuids.MF_MT_AUDIO_SAMPLES_PER_SECOND, _sampleRate);
        inputMediaType.SetUINT32(MediaFoundationGuids.MF_MT_AUDIO_NUM_CHANNELS, _channels);
        inputMediaType.SetUINT32(MediaFoundationGuids.MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
        inputMediaType.SetUINT32(MediaFoundationGuids.MF_MT_AUDIO_BLOCK_ALIGNMENT, _blockAlign);
        inputMediaType.SetUINT32(MediaFoundationGuids.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, _sampleRate * _blockAlign);

        int hrIn = _encoder.SetInputType(_inputStreamId, inputMediaType, 0);
        Marshal.ReleaseComObject(inputMediaType);
        if (hrIn != 0)
            throw new InvalidOperationException($"AAC SetInputType failed: 0x{(uint)hrIn:X8}");

        // Extract AudioSpecificConfig from the actual output type (must happen
        // after SetInputType/SetOutputType so MF populates MF_MT_USER_DATA).
        _encoder.GetOutputCurrentType(_outputStreamId, out var actualOutputType);
        ExtractAudioSpecificConfig(actualOutputType);
        Marshal.ReleaseComObject(actualOutputType);

        _encoder.ProcessMessage(MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, UIntPtr.Zero);
        _encoder.ProcessMessage(MFT_MESSAGE_NOTIFY_START_OF_STREAM, UIntPtr.Zero);

        // Cache output buffer size from stream info (for caller-allocated output samples)
        _encoder.GetOutputStreamInfo(_outputStreamId, out var outputStreamInfo);
        _outputBufferSize = Math.Max(outputStreamInfo.cbSize, 8192);
        
        _outputProvidesSamples = (outputStreamInfo.dwFlags & 0x00000100) != 0;

        _logger.LogInformation("DirectMftAudioEncoder initialized: PCM {Rate}Hz {Ch}ch 16-bit → AAC-LC {Bitrate}kbps",
            _sampleRate, _channels, bitrate / 1000);
    }

    /// <summary>
    /// Extract AudioSpecificConfig from the MFT output type.
    /// </summary>
    private void ExtractAudioSpecificConfig(IMFMediaType outputType)
    {
        var fallback = BuildAacLcAudioSpecificConfig(_sampleRate, _channels);

        try
        {
            var userData = MediaFoundationGuids.MF_MT_USER_DATA;
            outputType.GetBlobSize(ref userData, out uint size);

            if (size == 0)
            {
                _logger.LogWarning("AAC MFT output type has empty MF_MT_USER_DATA, using fallback");
                AudioSpecificConfig = fallback;
                return;
            }

            IntPtr pBlob = Marshal.AllocCoTaskMem((int)size);
            try
            {
                outputType.GetBlob(ref userData, pBlob, size, out uint actualSize);

                byte[] blob = new byte[actualSize];
                Marshal.Copy(pBlob, blob, 0, (int)actualSize);
                _logger.LogInformation("AAC MF_MT_USER_DATA ({Size} bytes): {Hex}",
                    blob.Length, BitConverter.ToString(blob));

                // The MF_MT_USER_DATA blob is a 12-byte HEAACWAVEINFO tail followed by the config:
                // [0-1]   wPayloadType
                // [2-3]   wAudioProfileLevelIndication
                // [4-5]   wStructType
                // [6-7]   wReserved1
                // [8-11]  dwReserved2
                // [12+]   AudioSpecificConfig
                const int prefixSize = 12; // wPayloadType + wAudioProfileLevelIndication + wStructType + wReserved1 + dwReserved2
                if (blob.Length > prefixSize)
                {
                    AudioSpecificConfig = blob[prefixSize..];
                    _logger.LogInformation("AudioSpecificConfig ({Size} bytes): {Hex}",
                        AudioSpecificConfig.Length, BitConverter.ToString(AudioSpecificConfig));
                }
                else
                {
                    _logger.LogWarning("MF_MT_USER_DATA blob too short ({Size} bytes, expected >{Prefix}) for AudioSpecificConfig, using fallback",
                        blob.Length, prefixSize);
                    AudioSpecificConfig = fallback;
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(pBlob);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to extract AudioSpecificConfig, using fallback");
            AudioSpecificConfig = fallback;
        }
    }

    /// <summary>
    /// Build a default AAC-LC AudioSpecificConfig for the given sample rate and channel count.
    /// Format: 5 bits audioObjectType + 4 bits sampleRateIndex + 4 bits channelConfiguration
    /// </summary>
    private static byte[] BuildAacLcAudioSpecificConfig(uint sampleRate, uint channels)
    {
        int sampleRateIndex = sampleRate switch
        {
            96000 => 0x0,
            88200 => 0x1,
            64000 => 0x2,
            48000 => 0x3,
            44100 => 0x4,
            32000 => 0x5,
            24000 => 0x6,
            22050 => 0x7,
            16000 => 0x8,
            12000 => 0x9,
            11025 => 0xA,
            8000 => 0xB,
            7350 => 0xC,
            _ => throw new ArgumentOutOfRangeException(nameof(sampleRate),
                    $"Unsupported AAC sample rate {sampleRate}; AAC-LC supports 8 kHz–96 kHz")
        };

        // AAC channel_configuration is a 4-bit field; only 1–7 are valid.
        // (8 would need the "carried in the payload" escape, which RecordKit doesn't use.)
        if (channels < 1 || channels > 7)
            throw new ArgumentOutOfRangeException(nameof(channels),
                $"Unsupported AAC channel configuration {channels}; valid range is 1–7");

        int config = (2 << 11) | (sampleRateIndex << 7) | ((int)channels << 3); // audioObjectType 2 = AAC-LC
        return new byte[] { (byte)(config >> 8), (byte)(config & 0xFF) };
    }

    private void WriteAudioDataInternal(AudioWorkItem item)
    {
        if (_encoder == null) return;

        // Session-relative timestamps: the first buffer's source PTS becomes t=0.
        if (_originTicks < 0)
            _originTicks = item.TimestampTicks;

        long pts = item.TimestampTicks - _originTicks;
        if (pts < 0)
            pts = 0; // buffer stamped before the origin

        if (pts <= _lastSubmittedPtsTicks && _lastSubmittedPtsTicks >= 0)
        {
            Interlocked.Increment(ref _droppedFrames);
            return;
        }
        _lastSubmittedPtsTicks = pts;

        long frameCount = item.PcmData.Length / _blockAlign;
        long frameDuration = frameCount * TimeSpan.TicksPerSecond / _sampleRate;

        // Discontinuity tracking: a missing stretch of PCM arrives as a PTS gap,
        // which the encoder splices across as if contiguous. The gap itself is
        // unrecoverable (the audio device already dropped those samples); it is
        // counted and logged so it is always visible.
        if (_expectedPtsTicks >= 0)
        {
            long gap = pts - _expectedPtsTicks;
            if (gap > TimeSpan.TicksPerMillisecond) // > 1ms: more than could plausibly be WASAPI timestamp rounding
            {
                _inputGapCount++;
                _inputGapTicks += gap;
                if (gap > _largestInputGapTicks) _largestInputGapTicks = gap;
                
                if (_inputGapCount <= 5 || _inputGapCount % 500 == 0)
                    _logger.LogWarning(
                        "AAC input gap #{N}: {GapMs:F1}ms missing at pts {Pts:F3}s — encoder will splice across it (no silence is inserted)",
                        _inputGapCount, gap / 10_000.0, pts / 1e7);
            }
        }
        _expectedPtsTicks = pts + frameDuration;
        
        _inputFramesSubmitted += frameCount;

        // Create input sample
        uint bufferSize = (uint)item.PcmData.Length;
        MFCreateMemoryBuffer(bufferSize, out var buffer);
        buffer.Lock(out var dataPtr, out _, out _);
        Marshal.Copy(item.PcmData, 0, dataPtr, item.PcmData.Length);
        buffer.Unlock();
        buffer.SetCurrentLength(bufferSize);

        MFCreateSample(out var sample);
        sample.AddBuffer(buffer);
        sample.SetSampleTime(pts);
        sample.SetSampleDuration(frameDuration);

        int hr = _encoder.ProcessInput(_inputStreamId, sample, 0);
        Marshal.ReleaseComObject(sample);
        Marshal.ReleaseComObject(buffer);

        if (hr != 0)
        {
            _logger.LogWarning("AAC ProcessInput failed: 0x{HR:X8}", (uint)hr);
            return;
        }

        _frameCount++;

        // Drain available output
        DrainOutput();
    }

    private void DrainOutput()
    {
        if (_encoder == null) return;

        while (true)
        {
            var outputBuffer = new MftInteropHelpers.MFT_OUTPUT_DATA_BUFFER
            {
                dwStreamID = _outputStreamId
            };

            // When the MFT does not provide its own output samples,
            // we must allocate the output buffer ourselves.
            IMFSample? outputSample = null;
            if (!_outputProvidesSamples)
            {
                // Allocate output sample with our own buffer
                MFCreateSample(out outputSample);
                MFCreateMemoryBuffer(_outputBufferSize, out var outputBuf);
                outputSample.AddBuffer(outputBuf);
                outputBuffer.pSample = Marshal.GetIUnknownForObject(outputSample);
                Marshal.ReleaseComObject(outputBuf);    // AddBuffer AddRefs internally
                Marshal.ReleaseComObject(outputSample);
            }

            var outputBuffers = new[] { outputBuffer };
            int hr = _encoder.ProcessOutput(0, 1, outputBuffers, out uint status);

            IMFSample? sample = null;
            if (outputBuffers[0].pSample != IntPtr.Zero)
            {
                sample = (IMFSample)Marshal.GetObjectForIUnknown(outputBuffers[0].pSample);
                Marshal.Release(outputBuffers[0].pSample);
            }
            if (outputBuffers[0].pEvents != IntPtr.Zero)
                Marshal.Release(outputBuffers[0].pEvents);

            if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT)
            {
                if (sample != null) Marshal.ReleaseComObject(sample);
                break;
            }

            if (hr != 0)
            {
                _logger.LogWarning("AAC ProcessOutput failed: 0x{HR:X8}", (uint)hr);
                if (sample != null) Marshal.ReleaseComObject(sample);
                break;
            }

            if (sample != null)
            {
                sample.GetSampleTime(out long pts);

                sample.ConvertToContiguousBuffer(out var outBuffer);
                outBuffer.Lock(out var outPtr, out _, out uint outCurrentLength);
                var encodedData = new byte[outCurrentLength];
                Marshal.Copy(outPtr, encodedData, 0, (int)outCurrentLength);
                outBuffer.Unlock();
                Marshal.ReleaseComObject(outBuffer);
                Marshal.ReleaseComObject(sample);

                _outputFrameCount++;
                OnEncodedSample?.Invoke(encodedData, pts);
            }
        }
    }

    private void FinalizeInternal()
    {
        try
        {
            _sampleQueue.CompleteAdding();
        }
        catch { /* Already completed */ }

        // PCM still queued is the stream's tail: encode it before the drain.
        while (_sampleQueue.TryTake(out var pending))
            WriteAudioDataInternal(pending);

        if (_encoder != null)
        {
            // Send drain command to flush buffered frames
            try
            {
                _encoder.ProcessMessage(MFT_MESSAGE_COMMAND_DRAIN, UIntPtr.Zero);
            }
            catch { }

            DrainOutput();

            try
            {
                _encoder.ProcessMessage(MFT_MESSAGE_NOTIFY_END_OF_STREAM, UIntPtr.Zero);
            }
            catch { }

            try
            {
                _encoder.ProcessMessage(MFT_MESSAGE_NOTIFY_END_STREAMING, UIntPtr.Zero);
            }
            catch { }

            Marshal.ReleaseComObject(_encoder);
            _encoder = null;
        }

        // The summary (and any dropped input) is logged even from the normal
        // path — at Warning when something was off.
        var summaryLevel = _inputGapCount > 0 || _droppedFrames > 0
            ? LogLevel.Warning
            : LogLevel.Information;
        _logger.Log(
            summaryLevel,
            "DirectMftAudioEncoder finalized: {In} buffers ({PcmSec:F2}s) in, {Out} AAC frames ({AacSec:F2}s) out, {Drop} dropped, {Gaps} input gaps totalling {GapSec:F2}s (largest {Largest:F1}ms)",
            _frameCount,
            (double)_inputFramesSubmitted / _sampleRate,
            _outputFrameCount,
            (double)_outputFrameCount * AacFrameSamples / _sampleRate,
            _droppedFrames,
            _inputGapCount,
            _inputGapTicks / 1e7,
            _largestInputGapTicks / 10_000.0);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        try
        {
            _sampleQueue.CompleteAdding();
        }
        catch { /* Already completed */ }

        try
        {
            _actionQueue.CompleteAdding();
        }
        catch { /* Already completed */ }
        _workerThread.Join(TimeSpan.FromSeconds(3));

        _sampleQueue.Dispose();
        _actionQueue.Dispose();
    }

    private readonly record struct AudioWorkItem(byte[] PcmData, long TimestampTicks);
}
