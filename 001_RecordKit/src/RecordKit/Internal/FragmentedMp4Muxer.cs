using System.Buffers.Binary;
using System.Text;
using Microsoft.Extensions.Logging;

namespace RecordKit.Internal;

/// <summary>
/// Fragmented MP4 muxer for H.264 or HEVC video. Samples are grouped into moof+mdat fragments that
/// each start at a keyframe and span at least 1.5 seconds.
///
/// Per-sample durations are derived from the deltas between consecutive PTS values (100ns ticks)
/// converted to the 90 kHz timescale. The final sample of a fragment takes its duration from the
/// next fragment's first PTS when that is known; otherwise it is estimated from the median of the
/// preceding durations in the same fragment, so <c>baseMediaDecodeTime</c> follows the cumulative
/// sum of the written durations.
/// </summary>
public sealed class FragmentedMp4Muxer : IDisposable
{
    private readonly ILogger _logger;
    private readonly Stream _output;
    private readonly int _width;
    private readonly int _height;
    private readonly uint _bitrate;
    private readonly VideoCodec _codec;
    private const uint VideoTimescale = 90000;
    private const long MinFragmentDuration100ns = 15_000_000; // 1.5 seconds in 100ns units
    private const uint MaxEstimatedTailDuration = 90000; // 1 second in 90kHz ticks

    public byte[]? Sps { get; set; }
    public byte[]? Pps { get; set; }
    public byte[]? Vps { get; set; }  // HEVC only

    private bool _started;
    private bool _initWritten;
    private bool _disposed;

    private long _baseMediaDecodeTime; // in 90kHz units
    private readonly TrackTimeline _timeline;
    private uint _fragmentSequenceNumber;
    private long _totalSampleCount;
    private long _totalMdatSize;

    // Per-sample trun flags
    private const uint SampleFlagsKeyframe = 0x02000000u; // sample_depends_on = 2, sample_is_non_sync_sample = 0
    private const uint SampleFlagsNonKeyframe = 0x01010000u; // sample_depends_on = 1, sample_is_non_sync_sample = 1

    // Accumulate one fragment's samples before flushing
    private readonly List<Sample> _currentFragmentSamples = new();

    public long MdatSize => _totalMdatSize;
    public int SampleCount => (int)_totalSampleCount;

    public FragmentedMp4Muxer(ILogger logger, Stream output, int width, int height, uint bitrate = 18_000_000, VideoCodec codec = VideoCodec.H264)
    {
        _logger = logger;
        _output = output;
        _width = width;
        _height = height;
        _bitrate = bitrate;
        _codec = codec;
        _timeline = new TrackTimeline(logger, nameof(FragmentedMp4Muxer), VideoTimescale);
    }

    /// <summary>
    /// Marks the muxer as started. The fMP4 header (ftyp + moov) is written with the first sample.
    /// THROWS if called twice.
    /// </summary>
    public void Start()
    {
        if (_started)
            throw new InvalidOperationException(nameof(FragmentedMp4Muxer) + ".Start already called");
        _started = true;
        // Header written lazily on first sample so SPS/PPS are available
    }

    /// <summary>
    /// Accumulates one NAL sample. A keyframe that arrives at least 1.5 seconds after the current
    /// fragment's first sample flushes that fragment first, so every fragment starts at a keyframe.
    /// </summary>
    public void WriteSample(byte[] nalData, long ptsTicks, bool isKeyframe)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(FragmentedMp4Muxer));
        if (!_started)
            throw new InvalidOperationException(nameof(FragmentedMp4Muxer) + ".Start must be called before WriteSample");

        // Write header lazily on first sample (when SPS/PPS are available)
        if (!_initWritten)
        {
            if (Sps == null || Pps == null || (_codec == VideoCodec.Hevc && Vps == null))
                throw new InvalidOperationException("Parameter sets (SPS/PPS, plus VPS for HEVC) must be set before the first WriteSample call.");

            WriteFtyp(_output);
            WriteMoov(_output);

            _initWritten = true;
        }

        // Flush the previous fragment BEFORE adding the incoming keyframe, once it holds at least
        // the minimum fragment duration. The keyframe's pts gives the exact duration of the
        // previous fragment's last sample.
        if (isKeyframe && _currentFragmentSamples.Count > 0)
        {
            var prevFirstPts = _currentFragmentSamples[0].PtsTicks;
            var durationSinceFirstSample = ptsTicks - prevFirstPts;
            if (durationSinceFirstSample >= MinFragmentDuration100ns)
                FlushCurrentFragment(ptsTicks);
        }

        // Must start with keyframe (safety net)
        if (_currentFragmentSamples.Count == 0 && !isKeyframe)
            throw new InvalidOperationException(
                $"FragmentedMp4Muxer: first sample must be a keyframe (got non-keyframe at pts={ptsTicks}). " +
                "The encoder MFT must emit an IDR/IRAP as its first output sample.");

        // Anchor the timeline at the first video sample
        _timeline.Anchor(ptsTicks);

        // Copy the NAL data; the caller may reuse its buffer
        var sampleData = new byte[nalData.Length];
        Buffer.BlockCopy(nalData, 0, sampleData, 0, nalData.Length);

        _currentFragmentSamples.Add(new Sample(sampleData, ptsTicks, isKeyframe));
        _totalMdatSize += nalData.Length;
        _totalSampleCount++;
    }

    /// <summary>
    /// Flushes the last fragment. No mfra is written; every fragment is self-describing.
    /// </summary>
    public void Stop()
    {
        if (_disposed) return;

        _disposed = true;

        if (!_started)
        {
            _logger.LogWarning(nameof(FragmentedMp4Muxer) + ".Stop: Start was never called");
            return;
        }

        // The next fragment's pts is unknown here, so the final sample's duration is estimated.
        FlushCurrentFragment();

        _logger.LogInformation("FragmentedMp4Muxer: wrote {Frags} fragments, {N} samples, {Bytes:N0} mdat bytes",
            _fragmentSequenceNumber, _totalSampleCount, _totalMdatSize);
    }

    public void Dispose() => Stop();

    // ----- Fragment flushing & box writing -----

    /// <param name="nextFragmentFirstPts">First pts of the next fragment, when known. Used to
    /// derive the final sample's duration exactly; when <c>null</c>, the duration is estimated.</param>
    private void FlushCurrentFragment(long? nextFragmentFirstPts = null)
    {
        if (!_started || _currentFragmentSamples.Count == 0)
            return;

        var count = _currentFragmentSamples.Count;
        var durations = new uint[count];

        // Use a working copy of baseMediaDecodeTime so subsequent estimations see the correct cumulative timeline.
        var workingBmdt = _baseMediaDecodeTime;

        // Per-sample durations come from the deltas between consecutive pts values.
        for (int i = 0; i < count - 1; i++)
            durations[i] = _timeline.Advance(ref workingBmdt, _currentFragmentSamples[i + 1].PtsTicks);

        // Last sample duration: exact from the next fragment's first pts when known; otherwise the
        // median of the preceding durations (clamped to at most 1 s), or 3000 (1/30 s at 90 kHz)
        // for a single-sample fragment.
        if (nextFragmentFirstPts is long tailBoundary && tailBoundary > _currentFragmentSamples[count - 1].PtsTicks)
        {
            durations[count - 1] = _timeline.Advance(ref workingBmdt, tailBoundary);
        }
        else if (count >= 2)
        {
            durations[count - 1] = Math.Clamp(MedianDuration(durations, count - 1), 1u, MaxEstimatedTailDuration);
        }
        else
        {
            durations[count - 1] = 3000;
        }

        // Fragment bookkeeping.
        _fragmentSequenceNumber++;
        WriteFragment(_output, _fragmentSequenceNumber, _baseMediaDecodeTime, _currentFragmentSamples, durations);

        // Advance _baseMediaDecodeTime by the sum of the sample durations just written, so the
        // next fragment's tfdt follows on exactly.
        ulong totalDuration = 0;
        for (int i = 0; i < count; i++)
            totalDuration += durations[i];

        _baseMediaDecodeTime += (long)totalDuration;

        _currentFragmentSamples.Clear();
    }

    /// <summary>Writes one moof + mdat in a single Write, so the segmenter always sees the moof whole.</summary>
    internal static void WriteFragment(Stream output, uint sequenceNumber, long baseMediaDecodeTime, IReadOnlyList<Sample> samples, uint[] durations)
    {
        var count = samples.Count;
        var moof = BuildMoof(sequenceNumber, baseMediaDecodeTime, samples, durations);
        var mdatPayloadSize = 0L;
        for (int i = 0; i < count; i++)
            mdatPayloadSize += samples[i].NalData.Length;
        var mdatSize = 8L + mdatPayloadSize;

        // Write out moof + mdat.
        using var ms = new MemoryStream(moof.Length + (int)mdatSize);
        ms.Write(moof);
        WriteUInt32(ms, (uint)mdatSize);
        WriteFourcc(ms, "mdat");
        for (int i = 0; i < count; i++)
        {
            var nal = samples[i].NalData;
            ms.Write(nal, 0, nal.Length);
        }

        var bytes = ms.ToArray();
        output.Write(bytes, 0, bytes.Length);
    }

    private static byte[] BuildMoof(uint sequenceNumber, long baseMediaDecodeTime, IReadOnlyList<Sample> samples, uint[] durations)
    {
        using var fragmentMs = new MemoryStream();

        var moofStart = fragmentMs.Position;
        WriteUInt32(fragmentMs, 0);
        WriteFourcc(fragmentMs, "moof");

        WriteMfhd(fragmentMs, sequenceNumber);

        var trafStart = fragmentMs.Position;
        WriteUInt32(fragmentMs, 0);
        WriteFourcc(fragmentMs, "traf");

        WriteTfhd(fragmentMs);
        WriteTfdt(fragmentMs, baseMediaDecodeTime);
        var trunOffsetPos = WriteTrun(fragmentMs, samples, durations);

        var trafEnd = fragmentMs.Position;
        fragmentMs.Position = trafStart;
        WriteUInt32(fragmentMs, (uint)(trafEnd - trafStart));
        fragmentMs.Position = trafEnd;

        var moofEnd = fragmentMs.Position;
        fragmentMs.Position = moofStart;
        WriteUInt32(fragmentMs, (uint)moofEnd);
        fragmentMs.Position = moofEnd;

        // ISO BMFF: data_offset must point from the start of moof to the first mdat payload byte.
        // mdat layout within our fragment buffer: [moof][mdat_size:4][mdat][nals...]
        // So data_offset = moofSize + 8 (mdat header: 4B size + 4B "mdat").
        var dataOffset = checked((int)(moofEnd + 8));
        fragmentMs.Position = trunOffsetPos;
        WriteUInt32(fragmentMs, (uint)dataOffset);

        return fragmentMs.ToArray();
    }

    private static void WriteMfhd(Stream parent, uint sequenceNumber)
    {
        var body = new MemoryStream();
        WriteUInt32(body, 0); // version + flags
        WriteUInt32(body, sequenceNumber);
        WriteBox(parent, "mfhd", body.ToArray());
    }

    private static void WriteTfhd(Stream parent)
    {
        // version=0, flags: default-base-is-moof(0x020000)
        // track_id=1
        var body = new MemoryStream();
        WriteUInt32(body, 0x00020000u);
        WriteUInt32(body, 1);
        WriteBox(parent, "tfhd", body.ToArray());
    }

    private static void WriteTfdt(Stream parent, long baseMediaDecodeTime)
    {
        var body = new MemoryStream();
        WriteUInt32(body, 0x01000000); // version=1
        WriteUInt64(body, (ulong)baseMediaDecodeTime);
        WriteBox(parent, "tfdt", body.ToArray());
    }

    private static long WriteTrun(Stream parent, IReadOnlyList<Sample> samples, uint[] durations)
    {
        var body = new MemoryStream();
        // version=0, flags = data_offset(0x000001) + sample_duration(0x000100) + sample_size(0x000200) + sample_flags(0x000400) = 0x701
        WriteUInt32(body, 0x00000701u);
        WriteUInt32(body, (uint)samples.Count);
        var dataOffsetPos = body.Position;
        WriteUInt32(body, 0); // placeholder — caller patches once moof size is known

        for (int i = 0; i < samples.Count; i++)
        {
            var sample = samples[i];
            WriteUInt32(body, durations[i]);
            WriteUInt32(body, (uint)sample.NalData.Length);
            WriteUInt32(body, sample.IsKeyframe ? SampleFlagsKeyframe : SampleFlagsNonKeyframe);
        }

        var dataOffsetFilePos = parent.Position + 8 + dataOffsetPos; // +8 for box header
        WriteBox(parent, "trun", body.ToArray());
        return dataOffsetFilePos;
    }

    // ----- Init segment builder -----

    internal static void WriteFtyp(Stream fs)
    {
        var body = new MemoryStream();
        WriteFourcc(body, "isom");       // major brand
        WriteUInt32(body, 0x00000200);   // minor version
        WriteFourcc(body, "isom");       // compatible brands
        WriteFourcc(body, "iso6");
        WriteFourcc(body, "cmfc");
        WriteFourcc(body, "mp42");

        var ms = new MemoryStream();
        WriteBox(ms, "ftyp", body.ToArray());
        var ftypBytes = ms.ToArray();
        fs.Write(ftypBytes, 0, ftypBytes.Length);
    }

    private void WriteMoov(Stream fs)
    {
        var bodyMs = new MemoryStream();
        WriteMvhd(bodyMs, VideoTimescale);
        WriteTrak(bodyMs);
        WriteMvex(bodyMs);
        WriteUdta(bodyMs);

        var moovMs = new MemoryStream();
        WriteBox(moovMs, "moov", bodyMs.ToArray());
        var moovBytes = moovMs.ToArray();
        fs.Write(moovBytes, 0, moovBytes.Length);
    }

    // Writes iTunes-style udta/meta/ilst carrying the encoder name under the `©too` tag.
    private static void WriteUdta(Stream parent)
    {
        var udtaBody = new MemoryStream();

        var metaBody = new MemoryStream();
        WriteUInt32(metaBody, 0); // version + flags

        var hdlrBody = new MemoryStream();
        WriteUInt32(hdlrBody, 0); // version + flags
        WriteUInt32(hdlrBody, 0); // pre_defined
        WriteFourcc(hdlrBody, "mdir"); // handler type (Apple metadata)
        WriteFourcc(hdlrBody, "appl"); // manufacturer
        WriteUInt32(hdlrBody, 0); // reserved1
        WriteUInt32(hdlrBody, 0); // reserved2
        hdlrBody.WriteByte(0); // empty name
        WriteBox(metaBody, "hdlr", hdlrBody.ToArray());

        var ilstPayload = new MemoryStream();

        var dataBox = new MemoryStream();
        var dataPayload = new MemoryStream();
        WriteUInt32(dataPayload, 0x00000001); // version=0, flags=1 (UTF-8)
        WriteUInt32(dataPayload, 0x00000000); // reserved
        var valueBytes = Encoding.UTF8.GetBytes(Mp4MuxerInfo.EncoderName);
        dataPayload.Write(valueBytes, 0, valueBytes.Length);
        WriteBox(dataBox, "data", dataPayload.ToArray());

        // `©too` with the raw 0xA9 byte
        var tooKeyBytes = new byte[] { 0xA9, (byte)'t', (byte)'o', (byte)'o' };
        WriteUInt32(ilstPayload, (uint)(8L + dataBox.Length)); // total tag size
        ilstPayload.Write(tooKeyBytes, 0, 4);
        var dataBoxBuf = dataBox.ToArray();
        ilstPayload.Write(dataBoxBuf, 0, dataBoxBuf.Length);

        WriteBox(metaBody, "ilst", ilstPayload.ToArray());
        WriteBox(udtaBody, "meta", metaBody.ToArray());
        WriteBox(parent, "udta", udtaBody.ToArray());
    }

    internal static void WriteMvhd(Stream parent, uint timescale)
    {
        var nowMp4 = Mp4Now();
        var body = new MemoryStream();
        WriteUInt32(body, 0); // version + flags
        WriteUInt32(body, nowMp4);
        WriteUInt32(body, nowMp4);
        WriteUInt32(body, timescale);
        WriteUInt32(body, 0); // duration — fragmented content reads duration via mvex/trex
        WriteUInt32(body, 0x00010000); // rate 1.0
        WriteUInt16(body, 0x0100); // volume 1.0
        WriteUInt16(body, 0); // reserved
        WriteUInt32(body, 0); // reserved
        WriteUInt32(body, 0); // reserved
        WriteMatrix(body);
        for (int i = 0; i < 6; i++) WriteUInt32(body, 0); // pre_defined
        WriteUInt32(body, 2); // next_track_ID
        WriteBox(parent, "mvhd", body.ToArray());
    }

    private void WriteTrak(Stream parent)
    {
        var bodyMs = new MemoryStream();

        WriteTkhd(bodyMs, 0, _width, _height);
        WriteMdia(bodyMs);

        WriteBox(parent, "trak", bodyMs.ToArray());
    }

    internal static void WriteTkhd(Stream parent, ushort volume, int width, int height)
    {
        var nowMp4 = Mp4Now();
        var body = new MemoryStream();
        WriteUInt32(body, 0x00000007); // version=0, flags=track_enabled|in_movie|in_preview
        WriteUInt32(body, nowMp4);
        WriteUInt32(body, nowMp4);
        WriteUInt32(body, 1); // track_ID
        WriteUInt32(body, 0); // reserved
        WriteUInt32(body, 0); // duration
        WriteUInt32(body, 0); // reserved
        WriteUInt32(body, 0); // reserved
        WriteUInt16(body, 0); // layer
        WriteUInt16(body, 0); // alternate_group
        WriteUInt16(body, volume); // volume
        WriteUInt16(body, 0); // reserved
        WriteMatrix(body);
        WriteUInt32(body, (uint)(width << 16)); // width fixed-point
        WriteUInt32(body, (uint)(height << 16)); // height fixed-point
        WriteBox(parent, "tkhd", body.ToArray());
    }

    private void WriteMdia(Stream parent)
    {
        var bodyMs = new MemoryStream();

        WriteMdhd(bodyMs, VideoTimescale);
        WriteHdlr(bodyMs, "vide", "VideoHandler\0");
        WriteMinf(bodyMs);

        WriteBox(parent, "mdia", bodyMs.ToArray());
    }

    internal static void WriteMdhd(Stream parent, uint timescale)
    {
        var nowMp4 = Mp4Now();
        var body = new MemoryStream();
        WriteUInt32(body, 0); // version + flags
        WriteUInt32(body, nowMp4);
        WriteUInt32(body, nowMp4);
        WriteUInt32(body, timescale);
        WriteUInt32(body, 0); // duration
        WriteUInt16(body, 0x55C4); // language='und'
        WriteUInt16(body, 0); // reserved
        WriteBox(parent, "mdhd", body.ToArray());
    }

    internal static void WriteHdlr(Stream parent, string handlerType, string name)
    {
        var body = new MemoryStream();
        WriteUInt32(body, 0); // version + flags
        WriteUInt32(body, 0); // pre_defined
        WriteFourcc(body, handlerType); // handler type
        WriteUInt32(body, 0); // reserved[0]
        WriteUInt32(body, 0); // reserved[1]
        WriteUInt32(body, 0); // reserved[2]
        var nameBytes = Encoding.UTF8.GetBytes(name);
        body.Write(nameBytes, 0, nameBytes.Length);
        WriteBox(parent, "hdlr", body.ToArray());
    }

    private void WriteMinf(Stream parent)
    {
        var bodyMs = new MemoryStream();

        WriteVmhd(bodyMs);
        WriteDinf(bodyMs);
        WriteStbl(bodyMs);

        WriteBox(parent, "minf", bodyMs.ToArray());
    }

    private static void WriteVmhd(Stream parent)
    {
        var body = new MemoryStream();
        WriteUInt32(body, 0x00000001); // version=0, flags=1
        WriteUInt16(body, 0); // graphicsmode
        WriteUInt16(body, 0); // opcolor.red
        WriteUInt16(body, 0); // opcolor.green
        WriteUInt16(body, 0); // opcolor.blue
        WriteBox(parent, "vmhd", body.ToArray());
    }

    internal static void WriteDinf(Stream parent)
    {
        var bodyMs = new MemoryStream();
        var drefBody = new MemoryStream();
        WriteUInt32(drefBody, 0); // version + flags
        WriteUInt32(drefBody, 1); // entry_count

        var urlBody = new MemoryStream();
        WriteUInt32(urlBody, 0x00000001); // version=0, flags=1 (self-contained)
        WriteBox(drefBody, "url ", urlBody.ToArray());

        WriteBox(bodyMs, "dref", drefBody.ToArray());
        WriteBox(parent, "dinf", bodyMs.ToArray());
    }

    private void WriteStbl(Stream parent)
    {
        var stblMs = new MemoryStream();

        WriteStsd(stblMs);
        WriteEmpty(stblMs, "stts");
        WriteEmpty(stblMs, "stsc");
        WriteEmptyStsz(stblMs);
        WriteEmpty(stblMs, "stco");

        WriteBox(parent, "stbl", stblMs.ToArray());
    }

    private void WriteStsd(Stream parent)
    {
        var stsdBody = new MemoryStream();
        WriteUInt32(stsdBody, 0); // version + flags
        WriteUInt32(stsdBody, 1); // entry_count

        var isHevc = _codec == VideoCodec.Hevc;
        var sampleEntryBody = new MemoryStream();
        WriteUInt32(sampleEntryBody, 0); // reserved: first 4 bytes of SampleEntry
        WriteUInt16(sampleEntryBody, 0); // reserved
        WriteUInt16(sampleEntryBody, 1); // data_reference_index
        WriteUInt32(sampleEntryBody, 0); // pre_defined
        WriteUInt32(sampleEntryBody, 0); // reserved[0]
        WriteUInt32(sampleEntryBody, 0); // reserved[1]
        WriteUInt32(sampleEntryBody, 0); // reserved[2]
        WriteUInt16(sampleEntryBody, (ushort)_width);
        WriteUInt16(sampleEntryBody, (ushort)_height);
        WriteUInt32(sampleEntryBody, 0x00480000); // horiz_resolution 72 dpi
        WriteUInt32(sampleEntryBody, 0x00480000); // vert_resolution 72 dpi
        WriteUInt32(sampleEntryBody, 0); // reserved
        WriteUInt16(sampleEntryBody, 1); // frame_count
        var compressorNameBuf = new byte[32]; // zeros (empty compressor name)
        sampleEntryBody.Write(compressorNameBuf, 0, 32);
        WriteUInt16(sampleEntryBody, 0x0018); // depth = 24
        WriteUInt16(sampleEntryBody, 0xFFFF); // pre_defined = -1

        if (isHevc)
        {
            WriteHvcC(sampleEntryBody);
        }
        else
        {
            WriteAvcC(sampleEntryBody);
        }
        WriteColr(sampleEntryBody);
        WritePasp(sampleEntryBody);
        WriteBtrt(sampleEntryBody, _bitrate);

        var sampleEntryTag = isHevc ? "hvc1" : "avc1";
        WriteBox(stsdBody, sampleEntryTag, sampleEntryBody.ToArray());
        WriteBox(parent, "stsd", stsdBody.ToArray());
    }

    private void WriteAvcC(Stream parent)
    {
        var body = new MemoryStream();
        body.WriteByte(1); // configurationVersion
        body.WriteByte(Sps![1]); // AVCProfileIndication
        body.WriteByte(Sps[2]); // profile_compatibility
        body.WriteByte(Sps[3]); // AVCLevelIndication
        body.WriteByte(0xFF); // 6 bits reserved(111111) + 2 bits lengthSizeMinusOne (3)
        body.WriteByte(0xE1); // 3 bits reserved(111) + 5 bits numOfSequenceParameterSets (1)
        WriteUInt16(body, (ushort)Sps.Length);
        body.Write(Sps, 0, Sps.Length);
        body.WriteByte(1); // numOfPictureParameterSets
        WriteUInt16(body, (ushort)Pps!.Length);
        body.Write(Pps, 0, Pps.Length);
        WriteBox(parent, "avcC", body.ToArray());
    }

    private void WriteHvcC(Stream parent)
    {
        var spsRbsp = HevcBitstreamUtil.StripEmulationPrevention(Sps!);

        var ptl = new byte[12];
        System.Array.Copy(spsRbsp, 3, ptl, 0, Math.Min(12, spsRbsp.Length - 3));

        int maxSubLayersMinus1 = (spsRbsp[2] >> 1) & 0x07;
        int temporalIdNestingFlag = spsRbsp[2] & 0x01;

        var body = new MemoryStream();
        body.WriteByte(1); // configurationVersion
        body.Write(ptl, 0, 12);

        WriteUInt16(body, 0xF000); // min_spatial_segmentation_idc = 0
        body.WriteByte(0xFC); // parallelismType
        body.WriteByte(0xFD); // chromaFormat = 1 (4:2:0)
        body.WriteByte(0xF8); // bitDepthLuma - 8 = 0
        body.WriteByte(0xF8); // bitDepthChroma - 8 = 0
        WriteUInt16(body, 0); // avgFrameRate = 0 (unspecified)

        body.WriteByte((byte)(((maxSubLayersMinus1 + 1) << 3) | (temporalIdNestingFlag << 2) | 3));

        body.WriteByte(3); // numOfArrays

        WriteHvcCArray(body, 32, Vps!); // VPS
        WriteHvcCArray(body, 33, Sps!); // SPS
        WriteHvcCArray(body, 34, Pps!); // PPS

        WriteBox(parent, "hvcC", body.ToArray());
    }

    private static void WriteHvcCArray(Stream parent, int nalType, byte[] nal)
    {
        parent.WriteByte((byte)(0x80 | nalType));
        WriteUInt16(parent, 0x0001); // numNalus = 1
        WriteUInt16(parent, (ushort)nal.Length);
        parent.Write(nal, 0, nal.Length);
    }

    private static void WriteColr(Stream parent)
    {
        var body = new MemoryStream();
        WriteFourcc(body, "nclx"); // colour_type
        WriteUInt16(body, 1); // colour_primaries = BT.709
        WriteUInt16(body, 1); // transfer_characteristics = BT.709
        WriteUInt16(body, 1); // matrix_coefficients = BT.709
        body.WriteByte(0); // full_range_flag = 0 (limited range)
        WriteBox(parent, "colr", body.ToArray());
    }

    private static void WritePasp(Stream parent)
    {
        var body = new MemoryStream();
        WriteUInt32(body, 1); // hSpacing
        WriteUInt32(body, 1); // vSpacing
        WriteBox(parent, "pasp", body.ToArray());
    }

    private static void WriteBtrt(Stream parent, uint bitrate)
    {
        var body = new MemoryStream();
        WriteUInt32(body, 0); // bufferSizeDB
        WriteUInt32(body, bitrate * 3 / 2); // maxBitrate
        WriteUInt32(body, bitrate); // avgBitrate
        WriteBox(parent, "btrt", body.ToArray());
    }

    internal static void WriteEmpty(Stream parent, string fourcc)
    {
        var body = new MemoryStream();
        WriteUInt32(body, 0);
        WriteUInt32(body, 0);
        WriteBox(parent, fourcc, body.ToArray());
    }

    internal static void WriteEmptyStsz(Stream parent)
    {
        var body = new MemoryStream();
        WriteUInt32(body, 0);
        WriteUInt32(body, 0);
        WriteUInt32(body, 0);
        WriteBox(parent, "stsz", body.ToArray());
    }

    internal static void WriteMvex(Stream parent)
    {
        var bodyMs = new MemoryStream();
        WriteTrex(bodyMs);
        WriteBox(parent, "mvex", bodyMs.ToArray());
    }

    private static void WriteTrex(Stream parent)
    {
        var body = new MemoryStream();
        WriteUInt32(body, 0); // version + flags
        WriteUInt32(body, 1); // track_ID
        WriteUInt32(body, 1); // default_sample_description_index
        WriteUInt32(body, 0); // default_sample_duration
        WriteUInt32(body, 0); // default_sample_size
        WriteUInt32(body, 0); // default_sample_flags
        WriteBox(parent, "trex", body.ToArray());
    }

    // ----- Helpers -----

    private static uint Mp4Now()
    {
        var epoch = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var sec = (long)(DateTime.UtcNow - epoch).TotalSeconds;
        return (uint)sec;
    }

    internal static void WriteBox(Stream parent, string fourcc, byte[] body)
    {
        WriteUInt32(parent, (uint)(8 + body.Length));
        WriteFourcc(parent, fourcc);
        parent.Write(body, 0, body.Length);
    }

    internal static void WriteFourcc(Stream s, string fourcc)
    {
        var data = Encoding.ASCII.GetBytes(fourcc);
        s.Write(data, 0, 4);
    }

    internal static void WriteUInt16(Stream s, ushort v)
    {
        Span<byte> buf = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(buf, v);
        s.Write(buf);
    }

    private static uint MedianDuration(uint[] durations, int count)
    {
        var sorted = new uint[count];
        Array.Copy(durations, sorted, count);
        Array.Sort(sorted);
        return sorted[(count - 1) / 2];
    }

    internal static void WriteUInt32(Stream s, uint v)
    {
        Span<byte> buf = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(buf, v);
        s.Write(buf);
    }

    private static void WriteUInt64(Stream s, ulong v)
    {
        Span<byte> buf = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(buf, v);
        s.Write(buf);
    }

    private static void WriteMatrix(Stream s)
    {
        WriteUInt32(s, 0x00010000); WriteUInt32(s, 0); WriteUInt32(s, 0);
        WriteUInt32(s, 0); WriteUInt32(s, 0x00010000); WriteUInt32(s, 0);
        WriteUInt32(s, 0); WriteUInt32(s, 0); WriteUInt32(s, 0x40000000);
    }

    /// <summary>A single sample: NAL data + capture PTS in 100ns ticks.</summary>
    internal readonly struct Sample
    {
        public byte[] NalData { get; }
        public long PtsTicks { get; }
        public bool IsKeyframe { get; }

        public Sample(byte[] data, long pts, bool key)
        {
            NalData = data;
            PtsTicks = pts;
            IsKeyframe = key;
        }
    }
}
