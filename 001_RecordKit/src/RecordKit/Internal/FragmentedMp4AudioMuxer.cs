using Microsoft.Extensions.Logging;
using static RecordKit.Internal.FragmentedMp4Muxer;

namespace RecordKit.Internal;

/// <summary>
/// Fragmented MP4 muxer for one AAC track: the audio twin of <see cref="FragmentedMp4Muxer"/>,
/// built from its box writers. ftyp + moov (one mp4a/esds track, timescale = sample rate) are
/// written before the first fragment; then raw AAC frames are grouped into moof+mdat fragments
/// of about one second. Sample durations come from the PTS deltas through a
/// <see cref="TrackTimeline"/>; every AAC frame is a sync sample.
/// </summary>
internal sealed class FragmentedMp4AudioMuxer : IDisposable
{
    private const long FragmentDuration100ns = 10_000_000; // 1 second in 100ns units
    private const uint AacFrameSamples = 1024; // AAC-LC samples per frame

    private static readonly uint[] AacSampleRates =
        [96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350];

    private readonly ILogger _logger;
    private readonly Stream _output;
    private readonly uint _sampleRate;
    private readonly uint _channels;
    private readonly byte[] _audioSpecificConfig;
    private readonly TrackTimeline _timeline;
    private readonly List<Sample> _currentFragmentSamples = new();

    private bool _initWritten;
    private bool _stopped;
    private long _baseMediaDecodeTime; // in sample-rate units
    private uint _fragmentSequenceNumber;
    private long _totalSampleCount;

    public FragmentedMp4AudioMuxer(ILogger logger, Stream output, uint sampleRate, uint channels, byte[]? audioSpecificConfig)
    {
        _logger = logger;
        _output = output;
        _sampleRate = sampleRate;
        _channels = channels;
        _audioSpecificConfig = audioSpecificConfig ?? BuildAacLcAudioSpecificConfig(sampleRate, channels);
        _timeline = new TrackTimeline(logger, nameof(FragmentedMp4AudioMuxer), sampleRate);
    }

    /// <summary>
    /// Accumulates one raw AAC frame at <paramref name="ptsTicks"/> (100ns). A frame at least one
    /// second after the current fragment's first frame flushes that fragment first.
    /// </summary>
    public void WriteSample(byte[] aacFrame, long ptsTicks)
    {
        if (_stopped)
            throw new ObjectDisposedException(nameof(FragmentedMp4AudioMuxer));

        if (!_initWritten)
        {
            WriteFtyp(_output);
            WriteMoov(_output);
            _initWritten = true;
        }

        if (_currentFragmentSamples.Count > 0 && ptsTicks - _currentFragmentSamples[0].PtsTicks >= FragmentDuration100ns)
            FlushCurrentFragment(ptsTicks);

        _timeline.Anchor(ptsTicks);
        _currentFragmentSamples.Add(new Sample(aacFrame.AsSpan().ToArray(), ptsTicks, true));
        _totalSampleCount++;
    }

    /// <summary>Flushes the last fragment.</summary>
    public void Stop()
    {
        if (_stopped) return;
        _stopped = true;

        FlushCurrentFragment();

        _logger.LogInformation("FragmentedMp4AudioMuxer: wrote {Frags} fragments, {N} samples",
            _fragmentSequenceNumber, _totalSampleCount);
    }

    public void Dispose() => Stop();

    /// <param name="nextFragmentFirstPts">First pts of the next fragment, when known; it ends the
    /// last frame exactly. Otherwise the last frame lasts one AAC frame.</param>
    private void FlushCurrentFragment(long? nextFragmentFirstPts = null)
    {
        var count = _currentFragmentSamples.Count;
        if (count == 0)
            return;

        var durations = new uint[count];
        var decodeTime = _baseMediaDecodeTime;
        for (int i = 0; i < count - 1; i++)
            durations[i] = _timeline.Advance(ref decodeTime, _currentFragmentSamples[i + 1].PtsTicks);

        if (nextFragmentFirstPts is long tailBoundary && tailBoundary > _currentFragmentSamples[count - 1].PtsTicks)
        {
            durations[count - 1] = _timeline.Advance(ref decodeTime, tailBoundary);
        }
        else
        {
            durations[count - 1] = AacFrameSamples;
            decodeTime += AacFrameSamples;
        }

        _fragmentSequenceNumber++;
        WriteFragment(_output, _fragmentSequenceNumber, _baseMediaDecodeTime, _currentFragmentSamples, durations);

        _baseMediaDecodeTime = decodeTime;
        _currentFragmentSamples.Clear();
    }

    // ----- Init segment -----

    private void WriteMoov(Stream fs)
    {
        var trakMs = new MemoryStream();
        WriteTkhd(trakMs, 0x0100, 0, 0); // volume 1.0
        WriteMdia(trakMs);

        var bodyMs = new MemoryStream();
        WriteMvhd(bodyMs, _sampleRate);
        WriteBox(bodyMs, "trak", trakMs.ToArray());
        WriteMvex(bodyMs);

        var moovMs = new MemoryStream();
        WriteBox(moovMs, "moov", bodyMs.ToArray());
        var moovBytes = moovMs.ToArray();
        fs.Write(moovBytes, 0, moovBytes.Length);
    }

    private void WriteMdia(Stream parent)
    {
        var smhdBody = new MemoryStream();
        WriteUInt32(smhdBody, 0); // version + flags
        WriteUInt16(smhdBody, 0); // balance
        WriteUInt16(smhdBody, 0); // reserved

        var stblMs = new MemoryStream();
        WriteStsd(stblMs);
        WriteEmpty(stblMs, "stts");
        WriteEmpty(stblMs, "stsc");
        WriteEmptyStsz(stblMs);
        WriteEmpty(stblMs, "stco");

        var minfMs = new MemoryStream();
        WriteBox(minfMs, "smhd", smhdBody.ToArray());
        WriteDinf(minfMs);
        WriteBox(minfMs, "stbl", stblMs.ToArray());

        var mdiaMs = new MemoryStream();
        WriteMdhd(mdiaMs, _sampleRate);
        WriteHdlr(mdiaMs, "soun", "SoundHandler\0");
        WriteBox(mdiaMs, "minf", minfMs.ToArray());

        WriteBox(parent, "mdia", mdiaMs.ToArray());
    }

    private void WriteStsd(Stream parent)
    {
        var stsdBody = new MemoryStream();
        WriteUInt32(stsdBody, 0); // version + flags
        WriteUInt32(stsdBody, 1); // entry_count

        var mp4aBody = new MemoryStream();
        WriteUInt32(mp4aBody, 0); // reserved: first 4 bytes of SampleEntry
        WriteUInt16(mp4aBody, 0); // reserved
        WriteUInt16(mp4aBody, 1); // data_reference_index
        WriteUInt32(mp4aBody, 0); // reserved[0]
        WriteUInt32(mp4aBody, 0); // reserved[1]
        WriteUInt16(mp4aBody, (ushort)_channels); // channelcount
        WriteUInt16(mp4aBody, 16); // samplesize
        WriteUInt16(mp4aBody, 0); // pre_defined
        WriteUInt16(mp4aBody, 0); // reserved
        WriteUInt32(mp4aBody, _sampleRate << 16); // samplerate 16.16 fixed-point
        WriteEsds(mp4aBody);

        WriteBox(stsdBody, "mp4a", mp4aBody.ToArray());
        WriteBox(parent, "stsd", stsdBody.ToArray());
    }

    /// <summary>esds (ISO 14496-14): ES_Descriptor → DecoderConfigDescriptor → DecoderSpecificInfo (the AudioSpecificConfig), SLConfigDescriptor.</summary>
    private void WriteEsds(Stream parent)
    {
        var asc = _audioSpecificConfig;

        var decoderConfig = new MemoryStream();
        decoderConfig.WriteByte(0x40); // objectTypeIndication: MPEG-4 Audio
        decoderConfig.WriteByte(0x15); // streamType = 5 (audio) << 2 | reserved 1
        decoderConfig.Write([0, 0, 0]); // bufferSizeDB
        WriteUInt32(decoderConfig, 0); // maxBitrate
        WriteUInt32(decoderConfig, 0); // avgBitrate (0 = variable)
        WriteDescriptor(decoderConfig, 0x05, asc);

        var esDescriptor = new MemoryStream();
        WriteUInt16(esDescriptor, 0); // ES_ID
        esDescriptor.WriteByte(0); // flags
        WriteDescriptor(esDescriptor, 0x04, decoderConfig.ToArray());
        WriteDescriptor(esDescriptor, 0x06, [0x02]); // SLConfigDescriptor: predefined = MP4

        var body = new MemoryStream();
        WriteUInt32(body, 0); // version + flags
        WriteDescriptor(body, 0x03, esDescriptor.ToArray());
        WriteBox(parent, "esds", body.ToArray());
    }

    private static void WriteDescriptor(Stream parent, byte tag, byte[] payload)
    {
        parent.WriteByte(tag);
        parent.WriteByte((byte)payload.Length); // every descriptor here is under 128 bytes
        parent.Write(payload, 0, payload.Length);
    }

    /// <summary>AudioSpecificConfig for AAC-LC: object type 2, sampling frequency index, channel configuration.</summary>
    private static byte[] BuildAacLcAudioSpecificConfig(uint sampleRate, uint channels)
    {
        int frequencyIndex = Array.IndexOf(AacSampleRates, sampleRate);
        if (frequencyIndex < 0) frequencyIndex = 3; // 48 kHz
        return [(byte)((2 << 3) | (frequencyIndex >> 1)), (byte)(((frequencyIndex & 1) << 7) | ((int)channels << 3))];
    }
}
