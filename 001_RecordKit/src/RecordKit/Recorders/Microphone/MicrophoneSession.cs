/*
 * Records one microphone into fragmented MP4 audio segments plus an HLS playlist. StartAsync
 * builds the pipeline: captured PCM enters OnAudioDataCaptured, is optionally resampled, passes
 * through the optional gap filler and delay line into a timeline-bounded stream, whose emit
 * callback feeds the AAC encoder, whose output the muxer writes into the segmenter's intercept
 * stream. Segmenter events queue init and media segments on a lazily created background writer and
 * record each media segment for the playlist. StopAsync drains the pipeline in that same order and
 * then writes the playlist. Source and writer events are re-raised as this session's own events.
 */
using Microsoft.Extensions.Logging;
using RecordKit.Internal;
using RecordKit.Sources;

namespace RecordKit.Recorders.Microphone;

/// <summary>
/// Internal session state for microphone recording. Manages the microphone capture,
/// AAC encoding, fMP4 muxing, and segment writing.
/// </summary>
internal sealed class MicrophoneSession : IDisposable
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    /// <summary>
    /// Media segment file names and durations in the order the segmenter reports them; cleared on
    /// each start and used to build the playlist.
    /// </summary>
    private readonly List<(string FileName, double Duration)> _audioSegments = [];
    private readonly StableRecordingTimeline? _timeline;
    /// <summary>
    /// Encoder rate divided by device rate, or zero when no resampling is needed; a 32000 Hz device
    /// gives 48000 / 32000 = 1.5.
    /// </summary>
    private double _resampleRatio;
    private MicrophoneAudioSource? _audioSource;
    private DirectMftAudioEncoder? _audioEncoder;
    private FragmentedMp4AudioMuxer? _audioMuxer;
    private StreamSegmenter? _audioSegmenter;
    private BackgroundFileWriter? _audioSegmentWriter;
    private AudioFormat? _audioFormat;
    private RecordingTimelineBoundedAudioStream? _audioStream;
    private AudioGapFiller? _gapFiller;
    private AudioDelayLine? _delayLine;
    /// <summary>
    /// Level throttle state: when a level event was last raised and the highest level seen since
    /// then.
    /// </summary>
    private DateTime _lastLevelRaisedUtc = DateTime.MinValue;
    private double _loudestSinceRaise;

    public event EventHandler<string>? FileWritten;
    public event EventHandler<WriteFailedEventArgs>? WriteFailed;
    public event EventHandler<Exception>? CaptureFailed;
    public event EventHandler<double>? AudioLevelChanged;
    public event EventHandler? Degraded;
    public event EventHandler? Recovered;

    public string? OutputDirectory { get; private set; }

    public string FilePrefix { get; set; } = "audio";

    public bool FillCaptureGaps { get; set; } = true;
    public int SegmentCount => _audioSegmenter?.SegmentCount ?? 0;
    public IReadOnlyList<(string FileName, double Duration)> Segments => _audioSegments;

    public bool LeftChannelOnly { get; set; }
    public TimeSpan AudioDelay { get; set; }

    /// <summary>
    /// When true, the written playlist's path is also reported through FileWritten, like the
    /// segment files.
    /// </summary>
    public bool MovePlaylistViaFileWritten { get; set; }

    public MicrophoneSession(
        ILoggerFactory loggerFactory,
        StableRecordingTimeline? timeline)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<MicrophoneSession>().WithRole("mic");
        _timeline = timeline;
    }

    /// <summary>
    /// Does nothing if StartAsync has not created the source yet.
    /// </summary>
    public async Task WaitForFirstSampleAsync(TimeSpan timeout)
    {
        if (_audioSource != null)
        {
            await _audioSource.WaitForFirstSampleAsync(timeout);
        }
    }

    public async Task StartAsync(
        string outputDirectory,
        RKMicrophone mic)
    {
        OutputDirectory = outputDirectory;
        Directory.CreateDirectory(outputDirectory);
        _audioSegments.Clear();

        // Create microphone audio source
        _audioSource = new MicrophoneAudioSource(_loggerFactory.CreateLogger<MicrophoneAudioSource>().WithRole("mic"));
        // Subscribed before capture starts so that failures raised once capture runs are
        // forwarded.
        _audioSource.CaptureFailed += OnSourceCaptureFailed;

        // Start capture with the specified microphone device
        await _audioSource.StartCaptureAsync(mic, LeftChannelOnly);

        uint sourceSampleRate = _audioSource.ActualSampleRate;
        uint channels = _audioSource.ActualChannels;

        // Encoder requires 44100 or 48000 Hz. If the device uses another rate,
        // resample to 48000 Hz.
        const uint SupportedRate48 = 48000;
        const uint SupportedRate441 = 44100;
        uint encoderSampleRate;
        // Reset on every start so a ratio from an earlier run is not reused.
        _resampleRatio = 0;

        // A 44100 or 48000 Hz device is encoded at its own rate; a 16000 Hz device is encoded at
        // 48000 Hz with ratio 3.
        if (sourceSampleRate == SupportedRate441 || sourceSampleRate == SupportedRate48)
        {
            encoderSampleRate = sourceSampleRate;
        }
        else
        {
            encoderSampleRate = SupportedRate48;
            _resampleRatio = (double)encoderSampleRate / sourceSampleRate;
            _logger.LogInformation(
                "Audio resampling enabled: {Source}Hz → {Target}Hz (ratio {Ratio:F3})",
                sourceSampleRate, encoderSampleRate, _resampleRatio);
        }

        // Create audio stream segmenter
        _audioSegmenter = new StreamSegmenter(_loggerFactory.CreateLogger<StreamSegmenter>().WithRole("mic"), 2d, true, null);
        _audioSegmenter.InitSegmentReady += OnInitSegmentReady;
        _audioSegmenter.MediaSegmentReady += OnMediaSegmentReady;

        // The muxer writes into this stream, and the segmenter cuts what it receives into the init
        // and media segments reported by the two events above.
        Stream muxerOutput = _audioSegmenter.CreateInterceptStream();

        // Initialize Direct MFT AAC encoder
        _audioEncoder = new DirectMftAudioEncoder(
            _loggerFactory.CreateLogger<DirectMftAudioEncoder>().WithRole("mic"),
            encoderSampleRate, channels);

        const uint AudioBitrate = 160_000;
        await _audioEncoder.InitializeAsync(AudioBitrate);

        // Read only after InitializeAsync, because the muxer needs this config from the
        // initialized encoder.
        byte[] audioSpecificConfig = _audioEncoder.AudioSpecificConfig;

        _audioMuxer = new FragmentedMp4AudioMuxer(
            _loggerFactory.CreateLogger<FragmentedMp4AudioMuxer>().WithRole("mic"),
            muxerOutput, encoderSampleRate, channels, audioSpecificConfig);

        // Wire encoder output to muxer
        _audioEncoder.OnEncodedSample = (aacData, pts) => _audioMuxer.WriteSample(aacData, pts);

        // Describes the PCM after resampling: the encoder's rate and 16-bit samples.
        _audioFormat = new AudioFormat((int)encoderSampleRate, (int)channels, 16);
        // Expects the timeline passed to the constructor to be non-null; the emit callback hands
        // each buffer to the encoder.
        _audioStream = new RecordingTimelineBoundedAudioStream(
            _timeline!.Value, 3, OnAudioStreamEmit);

        _gapFiller = FillCaptureGaps
            ? new AudioGapFiller(_loggerFactory.CreateLogger<AudioGapFiller>().WithRole("mic"), null, LogLevel.Warning, null, null)
            : null;

        if (!FillCaptureGaps)
        {
            _logger.LogInformation("Audio gap filling is disabled. Lost capture will be spliced together and the track's sample durations stretched over it, which players resolve differently.");
        }

        // Only a positive delay creates a delay line, and it releases buffers into the stream's
        // Append.
        _delayLine = AudioDelay > TimeSpan.Zero
            ? new AudioDelayLine(
                AudioDelay,
                () => System.Diagnostics.Stopwatch.GetElapsedTime(0),
                _audioStream.Append)
            : null;

        if (_delayLine != null)
            _logger.LogInformation("Audio delay configured: {DelayMs} ms", AudioDelay.TotalMilliseconds);

        // Data handlers are attached last, so buffers arriving before the pipeline exists are not
        // received.
        _audioSource.DataCaptured += OnAudioDataCaptured;
        _audioSource.AudioLevelChanged += OnSourceAudioLevelChanged;
        _audioSource.Degraded += (_, e) => Degraded?.Invoke(this, e);
        _audioSource.Recovered += (_, e) => Recovered?.Invoke(this, e);

        _logger.LogInformation(
            "MicrophoneSession started: mic={Mic}, source={SrcRate}Hz encoder={EncRate}Hz {Ch}ch",
            mic.Name, sourceSampleRate, encoderSampleRate, channels);
    }

    public async Task StopAsync()
    {
        _logger.LogInformation("MicrophoneSession stopping...");

        // Handlers are detached before capture stops so no further buffers or levels reach a
        // pipeline that is being torn down.
        if (_audioSource != null)
        {
            _audioSource.CaptureFailed -= OnSourceCaptureFailed;
            _audioSource.DataCaptured -= OnAudioDataCaptured;
            _audioSource.AudioLevelChanged -= OnSourceAudioLevelChanged;
            await _audioSource.StopCaptureAsync();
        }

        // The delay line is flushed before the stream is finished, so held-back audio still
        // reaches the encoder.
        _gapFiller?.LogSummary();
        _gapFiller = null;
        _delayLine?.Flush();
        _delayLine = null;

        if (_audioStream != null)
        {
            try
            {
                // Finish throws FinishedWithoutFramesException when nothing was captured; it is
                // caught so shutdown and playlist writing still run.
                _audioStream.Finish();
            }
            catch (FinishedWithoutFramesException)
            {
                // Zero frames captured — fall through.
            }

            _audioStream = null;
        }
        // Order matters: the encoder flushes its last AAC samples into the muxer, the muxer stops,
        // the segmenter emits its final segment, the writer drains its queue, and only then is the
        // playlist written with every segment.
        if (_audioEncoder != null) await _audioEncoder.FinalizeAsync();
        _audioMuxer?.Stop();
        _audioSegmenter?.Flush();
        _audioSegmentWriter?.DrainAndStop();
        WritePlaylist();

        _logger.LogInformation("MicrophoneSession stopped: {Count} segments", _audioSegments.Count);
    }

    private void OnSourceAudioLevelChanged(object? sender, double level)
    {
        // Keep the LOUDEST instantaneous peak since the last raised sample,
        // so a transient peak between 100 ms ticks is not dropped.
        if (level > _loudestSinceRaise) _loudestSinceRaise = level;

        // Every call records its level, but an event is raised at most once per 100 ms; the first
        // call always raises because the last time starts at DateTime.MinValue. With 0.3 at 20 ms,
        // 0.7 at 50 ms and 0.4 at 110 ms after a raise, the event at 110 ms carries 0.7.
        var now = DateTime.UtcNow;
        if ((now - _lastLevelRaisedUtc).TotalMilliseconds < 100) return;
        _lastLevelRaisedUtc = now;

        var peak = _loudestSinceRaise;
        _loudestSinceRaise = 0;
        AudioLevelChanged?.Invoke(this, peak);
    }

    private void OnAudioDataCaptured(object? sender, MicrophoneAudioData e)
    {
        // Fields are copied to locals because StopAsync sets them to null, and a buffer already in
        // flight must keep using one consistent instance.
        RecordingTimelineBoundedAudioStream? stream = _audioStream;
        AudioFormat? audioFormat = _audioFormat;

        if (stream == null || audioFormat == null)
        {
            return;
        }

        // Resample incoming PCM to 48000 Hz when the device reports an
        // unsupported rate.
        byte[] processedPcm = _resampleRatio > 0
            ? RecordKit.Internal.Pcm16Resampler.Resample(e.Data, e.Channels, _resampleRatio)
            : e.Data;

        AudioBuffer pcmBuffer = new(
            processedPcm,
            new TimeSpan(e.TimestampTicks),
            audioFormat);

        AudioDelayLine? delayLine = _delayLine;
        // Buffers pass through the gap filler when one exists, then through the delay line when
        // one exists, and end in the timeline-bounded stream.
        Action<AudioBuffer> downstream = delayLine is not null
            ? delayLine.Append
            : stream.Append;

        AudioGapFiller? gapFiller = _gapFiller;
        if (gapFiller is not null)
        {
            gapFiller.Process(pcmBuffer, downstream, false);
        }
        else
        {
            downstream(pcmBuffer);
        }
    }

    /// <summary>
    /// The position argument is not used; only the PCM and its presentation time in ticks go to the
    /// encoder.
    /// </summary>
    private void OnAudioStreamEmit(AudioItemPosition position, AudioBuffer buffer)
    {
        _audioEncoder?.WriteAudioData(buffer.Pcm, buffer.PresentationTime.Ticks);
    }

    private void OnInitSegmentReady(object? sender, SegmentDataEventArgs e)
    {
        // Segments produced when no output directory is set are dropped.
        if (OutputDirectory == null)
        {
            return;
        }

        string initPath = Path.Combine(OutputDirectory, FilePrefix + "-init.mp4");
        EnsureSegmentWriter();
        _audioSegmentWriter!.Enqueue(initPath, e.Data);
    }

    private void OnMediaSegmentReady(object? sender, SegmentDataEventArgs e)
    {
        if (OutputDirectory == null)
        {
            return;
        }

        // The index is padded to four digits, so index 7 with the default prefix becomes
        // audio-0007.m4s.
        string fileName = $"{FilePrefix}-{e.Index:D4}.m4s";
        string segmentPath = Path.Combine(OutputDirectory, fileName);

        // The segment is listed before its write is queued, so the playlist includes it whether or
        // not the background write succeeds.
        _audioSegments.Add((fileName, e.Duration));
        EnsureSegmentWriter();
        _audioSegmentWriter!.Enqueue(segmentPath, e.Data);
    }

    /// <summary>
    /// Lazy-create the audio segment disk writer on first use.
    /// </summary>
    private void EnsureSegmentWriter()
    {
        // Created on the first segment; its callbacks re-raise write results as FileWritten and
        // WriteFailed.
        _audioSegmentWriter ??= new RecordKit.Internal.BackgroundFileWriter(
            _logger,
            path => FileWritten?.Invoke(this, path),
            f => WriteFailed?.Invoke(this, new WriteFailedEventArgs(f.Path, f.Exception, f.IsDiskFull)),
            null);
    }

    /// <summary>
    /// Returns without writing when no directory is set or no media segment was recorded. The
    /// playlist is written synchronously rather than through the background writer, replacing any
    /// earlier playlist.
    /// </summary>
    public void WritePlaylist()
    {
        if (OutputDirectory == null || _audioSegments.Count == 0)
        {
            return;
        }

        string initName = FilePrefix + "-init.mp4";
        string content = Internal.HlsPlaylistWriter.Generate(_audioSegments, initName, _logger);
        string playlistPath = Path.Combine(OutputDirectory, FilePrefix + ".m3u8");
        File.WriteAllText(playlistPath, content);
        if (MovePlaylistViaFileWritten)
        {
            FileWritten?.Invoke(this, playlistPath);
        }
        _logger.LogInformation("Audio playlist: {Count} segments", _audioSegments.Count);
    }

    private void OnSourceCaptureFailed(object? sender, Exception ex)
    {
        CaptureFailed?.Invoke(this, ex);
    }

    /// <summary>
    /// Hook that lets tests trigger the source's failure path and the CaptureFailed forwarding.
    /// </summary>
    internal void InjectSourceFailureForTest() => _audioSource?.SimulateFailureForTest();

    /// <summary>
    /// Disposes the source by blocking on its asynchronous dispose, then the encoder, muxer,
    /// segmenter and writer.
    /// </summary>
    public void Dispose()
    {
        if (_audioSource != null)
        {
            _audioSource.CaptureFailed -= OnSourceCaptureFailed;
            _audioSource.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _audioSource = null;
        }

        _audioEncoder?.Dispose();
        _audioMuxer?.Dispose();
        _audioSegmenter?.Dispose();
        _audioSegmentWriter?.Dispose();
    }
}
