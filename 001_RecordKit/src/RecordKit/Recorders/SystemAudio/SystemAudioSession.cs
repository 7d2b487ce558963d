using System.Diagnostics;
using Microsoft.Extensions.Logging;
using RecordKit.Internal;
using RecordKit.Sources.Internal;

namespace RecordKit.Recorders.SystemAudio;

/// <summary>
/// One-shot system-audio recording session:
/// loopback capture → direct-MFT AAC encoding → fMP4 muxing → segmenting.
/// A session is single-use — construct a new instance to record again.
/// </summary>
internal sealed partial class SystemAudioSession : IDisposable
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    private SystemAudioSource? _audioSource;
    private DirectMftAudioEncoder? _audioEncoder;
    private FragmentedMp4AudioMuxer? _audioMuxer;
    private StreamSegmenter? _audioSegmenter;
    private BackgroundFileWriter? _audioSegmentWriter;
    private double _resampleRatio;  // 0 = no resample, >0 = target/source ratio
    private Internal.AudioFormat? _audioFormat;
    private RecordingTimelineBoundedAudioStream? _audioStream;

    // Injected so the session shares the video pipeline's clock.
    private readonly StableRecordingTimeline _timeline;

    // Replaces audio lost while the loopback delivered nothing; without it the
    // muxer writes the packets back-to-back and plays them as a continuous
    // span. Null when gap-filling is disabled.
    private AudioGapFiller? _gapFiller;
    private TimeSpan _lastArrival;   // arrival time of the previous packet, for the quiet check

    // Packets whose device position is implausible are placed at their arrival
    // time instead. Counted so the log shows how often that fallback is taken.
    private int _unreliablePositions;

    // Running extent of stream-vs-device drift in both directions. A packet's
    // signed lead (expected stream position minus device position) is measured
    // whenever audio was arriving. The maxima are reported at stop and show how
    // far the muxed audio strayed from the device's positions.
    private TimeSpan _maxLead;
    private TimeSpan _maxLag;

    public string? OutputDirectory { get; private set; }
    public string FilePrefix { get; set; } = "system-audio";
    public int SegmentCount => _audioSegmenter?.SegmentCount ?? 0;
    public IReadOnlyList<(string Name, double Duration)> Segments => _audioSegments;
    public bool FillCaptureGaps { get; set; } = true;
    private readonly List<(string Name, double Duration)> _audioSegments = [];

    public event EventHandler<string>? FileWritten;
    public event EventHandler<WriteFailedEventArgs>? WriteFailed;
    /// <summary>
    /// Fires if the underlying capture source dies after Start.
    /// </summary>
    public event EventHandler<Exception>? CaptureFailed;

    /// <summary>
    /// When true, WritePlaylist also raises FileWritten for the playlist file
    /// it writes. Default false: only segment files are reported.
    /// </summary>
    public bool MovePlaylistViaFileWritten { get; set; }

    public SystemAudioSession(ILoggerFactory loggerFactory, StableRecordingTimeline timeline)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<SystemAudioSession>().WithRole("sysaudio");
        _timeline = timeline;
    }

    /// <summary>
    /// Single use per instance. The source is started first because its start replaces Format with
    /// the endpoint's rate and channel count, which the steps below read.
    /// </summary>
    public async Task StartAsync(string outputDirectory)
    {
        OutputDirectory = outputDirectory;
        Directory.CreateDirectory(outputDirectory);
        _audioSegments.Clear();

        // WASAPI loopback capture
        _audioSource = new SystemAudioSource(_loggerFactory.CreateLogger<SystemAudioSource>().WithRole("sysaudio"));
        _audioSource.CaptureFailed += OnSourceCaptureFailed;
        await _audioSource.StartCaptureAsync();

        // StreamSegmenter + SegmentingStream for AAC fMP4 segments
        _audioSegmenter = new StreamSegmenter(
            _loggerFactory.CreateLogger<StreamSegmenter>().WithRole("sysaudio"),
            2.0,
            true);
        _audioSegmenter.InitSegmentReady += OnInitSegmentReady;
        _audioSegmenter.MediaSegmentReady += OnMediaSegmentReady;

        var muxerOutput = _audioSegmenter.CreateInterceptStream();

        // The source already delivers int16 PCM for the AAC encoder
        var sourceSampleRate = (uint)_audioSource.Format.SampleRate;
        var channels = (uint)_audioSource.Format.Channels;

        // Resample to 48kHz if needed (MF AAC encoder requires standard rates)
        uint encoderSampleRate;
        // Only 48000 and 44100 Hz pass through unchanged with ratio 0. For example, a 96000 Hz mix
        // format gives ratio 48000 / 96000 = 0.5, and 32000 Hz gives 1.5.
        if (sourceSampleRate == 48000 || sourceSampleRate == 44100)
        {
            encoderSampleRate = sourceSampleRate;
            _resampleRatio = 0;  // no resample
        }
        else
        {
            encoderSampleRate = 48000;
            _resampleRatio = (double)encoderSampleRate / sourceSampleRate;
            _logger.LogInformation("System audio resampling enabled: {Source}Hz → {Target}Hz (ratio {Ratio:F3})",
                sourceSampleRate, encoderSampleRate, _resampleRatio);
        }

        // Create encoder/muxer with the encoder's sample rate (not the source's)
        _audioEncoder = new DirectMftAudioEncoder(
            _loggerFactory.CreateLogger<DirectMftAudioEncoder>().WithRole("sysaudio"),
            encoderSampleRate, channels);
        await _audioEncoder.InitializeAsync(160_000);

        var asc = _audioEncoder.AudioSpecificConfig;
        _audioMuxer = new FragmentedMp4AudioMuxer(
            _loggerFactory.CreateLogger<FragmentedMp4AudioMuxer>().WithRole("sysaudio"),
            muxerOutput, encoderSampleRate, channels, asc);

        // Set only after the muxer exists, so every encoded sample has somewhere to go. The muxer
        // writes into the segmenter's intercept stream.
        _audioEncoder.OnEncodedSample = (aacData, pts) => _audioMuxer.WriteSample(aacData, pts);

        // Use the same timeline as video to avoid offset issues.
        _audioFormat = new Internal.AudioFormat((int)encoderSampleRate, (int)channels, 16);
        _audioStream = new RecordingTimelineBoundedAudioStream(_timeline, capacity: 3,
            handler: OnAudioStreamEmit);
        // This is the same Stopwatch clock the capture thread uses for ArrivalTicks, so the first
        // quiet check and the filler's start compare like with like.
        _lastArrival = Stopwatch.GetElapsedTime(0);
        _gapFiller = FillCaptureGaps
            ? new AudioGapFiller(_loggerFactory.CreateLogger<AudioGapFiller>().WithRole("sysaudio"),
                startTime: _lastArrival)
            : null;

        // WASAPI loopback: capture events don't fire during silence, need
        // polling timer to drain the stream so the muxer advances audio PTS
        // to match wall clock.
        _audioSource.DataCaptured += OnSystemAudioCaptured;
        _audioSource.Polled += OnSourcePolled;

        _logger.LogInformation("SystemAudioSession started: {Rate}Hz {Ch}ch",
            encoderSampleRate, channels);
    }

    /// <summary>
    /// Teardown follows the data flow. Capture is unhooked first so nothing is appended after the
    /// stream finishes. Each stage is then drained before the one it feeds is closed: stream,
    /// encoder, muxer, segmenter, writer.
    /// </summary>
    public async Task StopAsync()
    {
        _logger.LogInformation("SystemAudioSession stopping...");

        if (_audioSource != null)
        {
            _audioSource.CaptureFailed -= OnSourceCaptureFailed;
            _audioSource.DataCaptured -= OnSystemAudioCaptured;
            _audioSource.Polled -= OnSourcePolled;
            await _audioSource.StopCaptureAsync();
        }

        _gapFiller?.LogSummary();
        // Cleared so any callback still in flight returns early.
        _gapFiller = null;

        if (_unreliablePositions > 0)
            _logger.LogInformation("{Count} loopback packets had an unreliable position and were placed at their arrival",
                _unreliablePositions);
        LogDrift();
        if (_audioStream != null)
        {
            try { _audioStream.Finish(); }
            catch (FinishedWithoutFramesException) { /* contributed nothing — expected for short recordings */ }
            _audioStream = null;
        }

        if (_audioEncoder != null)
            await _audioEncoder.FinalizeAsync();

        _audioMuxer?.Stop();
        _audioSegmenter?.Flush();
        _audioSegmentWriter?.DrainAndStop();

        // Runs after the segmenter flush, so the final segment is already in the list.
        WritePlaylist();
        _logger.LogInformation("SystemAudioSession stopped: {Count} segments", _audioSegments.Count);
    }

    // ------------------------------------------------------------------
    //  System audio: WASAPI loopback → resample → AAC → muxer
    // ------------------------------------------------------------------

    // A packet counts as arriving after a quiet stretch once more than this
    // has passed since the previous one.
    private static readonly TimeSpan QuietAfter = TimeSpan.FromMilliseconds(100);
    // How far behind the arrival time the stream is filled up to between packets.
    private static readonly TimeSpan QuietFillMargin = TimeSpan.FromSeconds(1);
    // How much new arrival time is needed before another fill pass.
    private static readonly TimeSpan QuietFillStep = TimeSpan.FromMilliseconds(100);
    // A packet whose start lies further ahead of its own arrival than this is
    // treated as carrying a wrong position.
    private static readonly TimeSpan FutureSlack = TimeSpan.FromMilliseconds(500);
    // A packet whose start lies further behind its own arrival than this is
    // treated as stale. Equal to the quiet fill margin.
    private static readonly TimeSpan MaxLateness = QuietFillMargin;

    /// <summary>
    /// Runs on the capture thread. An exception here makes the source mark itself permanently
    /// failed. The fields are copied to locals so a concurrent stop cannot null them partway
    /// through.
    /// </summary>
    private void OnSystemAudioCaptured(object? sender, SystemAudioData e)
    {
        var stream = _audioStream;
        var format = _audioFormat;
        if (stream == null || format == null) return;

        var data = _resampleRatio > 0
            ? Internal.Pcm16Resampler.Resample(e.Data, (uint)format.Channels, _resampleRatio)
            : e.Data;
        var buffer = new AudioBuffer(data, new TimeSpan(e.TimestampTicks), format);

        var filler = _gapFiller;
        if (filler == null)
        {
            stream.Append(buffer);
            return;
        }

        // While the filler has no expected time, the packet is dropped rather than appended.
        if (filler.NextTime is not { } expected) return;

        // The device position can be wrong; arrival time stays on the real
        // timeline, so an implausible position is replaced by the arrival.
        var arrivedAt = new TimeSpan(e.ArrivalTicks);
        if (!IsPlausiblePosition(buffer.PresentationTime, arrivedAt, e.TimestampError))
        {
            _unreliablePositions++;
            // The packet is placed so that it ends at its arrival. For example, a 10 ms packet
            // arriving at 5.000 s starts at 4.990 s.
            buffer = buffer.WithPresentationTime(arrivedAt - buffer.Duration);
        }

        // For example, if the previous arrival was at 2.00 s and this one is at 2.25 s, the 250 ms
        // gap exceeds 100 ms, so this packet follows a quiet stretch.
        var arriving = arrivedAt - _lastArrival <= QuietAfter;
        _lastArrival = arrivedAt;

        // Drift is only meaningful when audio was arriving around this packet
        // or the packet lies before the expected position.
        var continuesStream = arriving || buffer.PresentationTime < expected;
        if (continuesStream)
        {
            // A positive value means the stream is ahead of the device position, and a negative
            // value means it is behind.
            TrackDrift(expected - buffer.PresentationTime);
        }

        filler.Process(buffer, stream.Append, continuesStream);
    }

    /// <summary>
    /// This accepts positions from arrival − 1 s through arrival + 0.5 s, inclusive. For example,
    /// with arrival at 10 s, 9.0 to 10.5 s is kept. A flagged timestamp error is always rejected.
    /// </summary>
    private static bool IsPlausiblePosition(TimeSpan position, TimeSpan arrival, bool timestampError)
        => !timestampError && position <= arrival + FutureSlack && position >= arrival - MaxLateness;

    // Tracks the largest lead and the largest lag seen so far.
    private void TrackDrift(TimeSpan lead)
    {
        // Both maxima start at zero, so a run that only ever leads reports a 0 ms lag.
        if (lead > _maxLead) _maxLead = lead;
        var lag = -lead;
        if (lag > _maxLag) _maxLag = lag;
    }

    private void LogDrift()
        => _logger.LogInformation(
            "System audio drift while playing: stream up to {LeadMs:F1}ms ahead of and {LagMs:F1}ms behind the device's positions",
            _maxLead.TotalMilliseconds, _maxLag.TotalMilliseconds);

    /// <summary>
    /// Called about every 10 ms from the capture thread. It does nothing while packets keep
    /// arriving.
    /// </summary>
    private void OnSourcePolled(object? sender, long nowTicks)
    {
        var stream = _audioStream;
        var format = _audioFormat;
        var filler = _gapFiller;
        if (stream == null || format == null || filler == null) return;

        var now = new TimeSpan(nowTicks);
        if (now - _lastArrival <= QuietAfter) return;

        // Filling stops 1 s behind now, the same margin as MaxLateness. So fill never covers the
        // span where a packet still judged plausible could start.
        var until = now - QuietFillMargin;
        // For example, at now = 5.0 s the target is 4.0 s. If NextTime is 3.95 s, only 50 ms is
        // missing, so the fill waits until the gap reaches 100 ms.
        if (until - filler.NextTime < QuietFillStep) return;

        filler.FillUntil(until, format, stream.Append);
    }

    private void OnAudioStreamEmit(AudioItemPosition position, AudioBuffer buffer)
    {
        _audioEncoder?.WriteAudioData(buffer.Pcm, buffer.PresentationTime.Ticks);
    }

    // ------------------------------------------------------------------
    //  Segment callbacks
    // ------------------------------------------------------------------

    private void OnInitSegmentReady(object? sender, SegmentDataEventArgs e)
    {
        if (OutputDirectory == null) return;
        var initPath = Path.Combine(OutputDirectory, $"{FilePrefix}-init.mp4");
        EnsureSegmentWriter();
        _audioSegmentWriter!.Enqueue(initPath, e.Data);
    }

    private void OnMediaSegmentReady(object? sender, SegmentDataEventArgs e)
    {
        if (OutputDirectory == null) return;
        var segName = $"{FilePrefix}-{e.Index:D4}.m4s";
        var segPath = Path.Combine(OutputDirectory, segName);
        // The segment is listed when it is produced, not when its file is written. The playlist is
        // built from this list.
        _audioSegments.Add((segName, e.Duration));
        EnsureSegmentWriter();
        _audioSegmentWriter!.Enqueue(segPath, e.Data);
    }

    private void EnsureSegmentWriter()
    {
        // Created on the first segment. Write outcomes surface through FileWritten and
        // WriteFailed.
        _audioSegmentWriter ??= new BackgroundFileWriter(
            _logger,
            onFileWritten: path => FileWritten?.Invoke(this, path),
            onWriteFailed: f => WriteFailed?.Invoke(this, new WriteFailedEventArgs(f.Path, f.Exception, f.IsDiskFull)));
    }

    /// <summary>
    /// With no segments, no playlist file is written. The file is written directly, not through the
    /// background writer, and a later call overwrites it.
    /// </summary>
    public void WritePlaylist()
    {
        if (OutputDirectory == null || _audioSegments.Count == 0) return;

        var initFileName = $"{FilePrefix}-init.mp4";
        var content = HlsPlaylistWriter.Generate(_audioSegments, initFileName, _logger);
        var playlistPath = Path.Combine(OutputDirectory, $"{FilePrefix}.m3u8");
        File.WriteAllText(playlistPath, content);
        if (MovePlaylistViaFileWritten)
            FileWritten?.Invoke(this, playlistPath);

        _logger.LogInformation("System audio playlist: {Count} segments", _audioSegments.Count);
    }

    private void OnSourceCaptureFailed(object? sender, Exception ex)
    {
        CaptureFailed?.Invoke(this, ex);
    }

    // Test hook: simulates a source failure.
    internal void InjectSourceFailureForTest()
        => _audioSource?.SimulateFailureForTest();

    public void Dispose()
    {
        if (_audioSource is not null)
            _audioSource.CaptureFailed -= OnSourceCaptureFailed;
        // The source is disposed first: its Dispose joins the capture thread, so callbacks stop
        // feeding the encoder and muxer disposed after it.
        _audioSource?.Dispose();
        _audioEncoder?.Dispose();
        _audioMuxer?.Dispose();
        _audioSegmenter?.Dispose();
        _audioSegmentWriter?.Dispose();
    }
}
