/*
 * Turns a fragmented MP4 byte stream, delivered through the stream from CreateInterceptStream,
 * into one CMAF initialization segment and a series of media segments raised as events. Each Write
 * becomes one ProcessData call, which walks top-level boxes, gathers ftyp and moov into the init
 * segment, and pairs each moof with the mdat after it, collecting mdat bytes across writes until
 * its declared size is reached. Each completed pair is rewritten by FixMoof and appended to an
 * aggregation buffer. FixMoof sets new tfhd flags, adds a fresh tfdt from per-track running decode
 * time, patches trun data offsets and can correct durations against a wall clock. FlushSegment
 * emits the buffer with a styp box in front once the duration and keyframe rules in
 * CompleteMoofMdat are met. Track timescales and the video track ID come from the moov, so
 * fragments parsed before it use the default timescale.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace RecordKit.Internal;

/// <summary>
/// Reads a fragmented MP4 byte stream (written by FragmentedMp4Writer) and segments
/// it into individual CMAF chunks suitable for DASH/CMAF playback.
///
/// Architecture:
///   1. Receives raw bytes via Write() (from FragmentedMp4Writer.Stream via sub-stream)
///   2. Reassembles byte stream into full boxes
///   3. First emission: ftyp + moov (initialization segment)
///   4. Aggregates moof+mdat into media segments (~2s each), flushes at the 
/// keyframe boundary after target duration has elapsed, or force-flushes at the 3 * duration to prevent exploding.
///   5. Each media segment gets an 'styp' box prepended (CMAF WD §7.3.6.1)
/// </summary>
public sealed class StreamSegmenter : IDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// Accumulates ftyp and then moov bytes; rewritten and emitted once, when the first moov after
    /// an ftyp arrives.
    /// </summary>
    private readonly MemoryStream _initBuffer = new();
    /// <summary>
    /// Holds rewritten moof+mdat pairs for the segment being built; emptied by FlushSegment.
    /// </summary>
    private readonly MemoryStream _aggregationBuffer = new();
    private readonly double _targetSegmentSeconds;
    private readonly bool _forceSegmentOnDuration;
    /// <summary>
    /// When set, its elapsed ticks at each completed fragment drive CorrectTrunDurations; when
    /// null, trun durations pass through unchanged.
    /// </summary>
    private readonly Stopwatch? _wallClock;
    /// <summary>
    /// -1 until the first fragment completes; the gap to _wallClockCurrentTick is the wall-clock
    /// time that corrected durations aim to match.
    /// </summary>
    private long _wallClockFirstFragmentTick = -1;
    private long _wallClockCurrentTick;
    /// <summary>
    /// Per track, the sum of trun ticks as received, before correction; the denominator of the
    /// correction ratio.
    /// </summary>
    private readonly Dictionary<uint, ulong> _cumulativeOriginalTrunTicks = new();
    private ulong _cumulativeCorrectedTrunTicks;
    /// <summary>
    /// Fractional part, in 1/65536 ticks, left over from rounding each corrected sample duration
    /// and carried into the next sample.
    /// </summary>
    private long _durationRoundingRemainder;
    /// <summary>
    /// Timescale of the video track or of the fallback chosen from moov; used for any track with no
    /// entry in _trackTimescale.
    /// </summary>
    private uint _timescale = DefaultTimescale;
    private const uint DefaultTimescale = 10_000;
    /// <summary>
    /// 0 until moov is parsed or when no track ID was found; CalculateFragmentDuration then treats
    /// no track as video.
    /// </summary>
    private uint _videoTrackId;
    private readonly Dictionary<uint, uint> _trackTimescale = new();
    /// <summary>
    /// Running decode time per track in its own timescale; written into each new tfdt and advanced
    /// by each trun's duration.
    /// </summary>
    private readonly Dictionary<uint, ulong> _trackCumulativeDecodeTime = new();
    private bool _hasFtyp, _initEmitted;
    /// <summary>
    /// A moof waiting for its mdat; replaced if another moof arrives first.
    /// </summary>
    private byte[]? _pendingMoof;
    /// <summary>
    /// Bytes of the current mdat collected so far, possibly across several writes; while non-null,
    /// later writes continue this mdat before any box parsing.
    /// </summary>
    private MemoryStream? _pendingMdat;
    private long _pendingMdatExpectedSize;
    /// <summary>
    /// Total bytes received so far, giving each moof an absolute position used when patching data
    /// offsets.
    /// </summary>
    private long _streamPosition;
    private long _currentMoofStreamPosition;
    private bool _pendingMoofHasKeyframe;
    /// <summary>
    /// Sum of fragment durations, in seconds, held in the aggregation buffer.
    /// </summary>
    private double _aggregatedDurationSec;
    /// <summary>
    /// Whether the first fragment in the aggregation buffer held a keyframe; decides between
    /// keyframe-aligned flushing and the forced flush at three times the target.
    /// </summary>
    private bool _aggregationStartsWithKeyframe;
    private int _segmentIndex;
    /// <summary>
    /// Count of ProcessData calls; the first-frame task completes once this reaches 2.
    /// </summary>
    private int _writeCount;
    private TaskCompletionSource? _firstFrameTcs;
    private readonly object _firstFrameLock = new();
    /// <summary>
    /// Serializes ProcessData, Flush and Dispose; segment events are raised while it is held, on
    /// the writing thread.
    /// </summary>
    private readonly object _processLock = new();
    private bool _disposed;

    public event EventHandler<SegmentDataEventArgs>? InitSegmentReady;
    /// <summary>
    /// Raised with styp+moof+mdat bytes, a zero-based index and the summed fragment duration in
    /// seconds.
    /// </summary>
    public event EventHandler<SegmentDataEventArgs>? MediaSegmentReady;
    public int SegmentCount => _segmentIndex;

    /// <summary>
    /// targetSegmentSeconds sets the flush point; forceSegmentOnDuration cuts segments on duration
    /// alone, ignoring keyframes; a wallClock turns on trun duration correction.
    /// </summary>
    public StreamSegmenter(ILogger logger, double targetSegmentSeconds = 2.0, bool forceSegmentOnDuration = false, Stopwatch? wallClock = null)
    {
        _logger = logger;
        _targetSegmentSeconds = targetSegmentSeconds;
        _forceSegmentOnDuration = forceSegmentOnDuration;
        _wallClock = wallClock;
    }

    /// <summary>
    /// Each Write on the returned stream is copied and parsed synchronously; every such stream
    /// feeds this same segmenter state.
    /// </summary>
    public Stream CreateInterceptStream() => new InterceptingStream(this);

    internal void ProcessData(byte[] data)
    {
        // Disposal is checked under the same lock Dispose takes, so data never reaches disposed
        // buffers.
        lock (_processLock)
        {
            if (_disposed) return;
            ProcessDataLocked(data);
        }
    }

    private void ProcessDataLocked(byte[] data)
    {
        // Stream offset of this chunk's first byte; advanced below when leading bytes go to a
        // pending mdat, so moof positions found later in the chunk stay absolute.
        long dataStreamPos = _streamPosition;
        _streamPosition += data.Length;
        // Completes the first-frame task here if WaitForFirstFrameAsync was called before the
        // second write; otherwise that method checks the count itself.
        lock (_firstFrameLock)
        {
            _writeCount++;
            if (_firstFrameTcs != null && _writeCount >= 2)
                _firstFrameTcs.TrySetResult();
        }

        // A pending mdat owns the start of this chunk: with a known size only the missing bytes
        // are taken, and the rest of the chunk is parsed as new boxes.
        if (_pendingMdat != null)
        {
            if (_pendingMdatExpectedSize > 0)
            {
                long remaining = _pendingMdatExpectedSize - _pendingMdat.Length;
                // Example: expected 10,000, collected 6,000, chunk of 5,000 bytes: take 4,000, the
                // mdat completes, and the last 1,000 bytes are parsed below.
                int take = (int)Math.Min(remaining, data.Length);
                _pendingMdat.Write(data, 0, take);
                if (_pendingMdat.Length >= _pendingMdatExpectedSize) CompleteMoofMdat();
                if (take >= data.Length) return;
                data = data[take..];
                dataStreamPos += take;
            }
            else if (data.Length >= 8)
            {
                var nextType = ReadBoxType(data, 4);
                if (nextType is "moof" or "ftyp" or "moov" or "mfra")
                    CompleteMoofMdat();
                else
                {
                    _pendingMdat.Write(data, 0, data.Length);
                    return;
                }
            }
            else
            {
                _pendingMdat.Write(data, 0, data.Length);
                return;
            }
        }

        // Parsing assumes each chunk starts at a box header; a box whose size passes the chunk end
        // is cut at the end of the chunk.
        int offset = 0;
        while (offset + 8 <= data.Length)
        {
            long rawSize = ReadU32(data, offset);
            string boxType = ReadBoxType(data, offset + 4);

            // Size 1 means a 64-bit largesize follows the type, per ISO BMFF.
            if (rawSize == 1 && offset + 16 <= data.Length)
                rawSize = (long)ReadU32(data, offset + 8) << 32 | ReadU32(data, offset + 12);
            // Size 0 means the box runs to the end; here that is the end of this chunk.
            if (rawSize == 0) rawSize = data.Length - offset;
            if (rawSize < 8)
            {
                _logger.LogWarning("Malformed box at offset {Offset}: size={Size}, stopping parse", offset, rawSize);
                break;
            }

            // Clipped to the chunk, so an mdat larger than this write is stored in part and
            // finished by later writes through _pendingMdat; other box types keep only the clipped
            // part.
            int totalSize = (int)Math.Min(rawSize, data.Length - offset);

            switch (boxType)
            {
                case "ftyp":
                    _hasFtyp = true;
                    _initBuffer.Write(data, offset, totalSize);
                    break;
                // Only the first moov after an ftyp builds the init segment; later moov boxes
                // match no case and are skipped.
                case "moov" when _hasFtyp && !_initEmitted:
                    _initBuffer.Write(data, offset, totalSize);
                    // Timescales are read here, before the fragments that follow, because FixMoof
                    // and CalculateFragmentDuration look them up.
                    var (ts, trackId) = ExtractVideoTimescaleAndTrackId(data, offset, totalSize);
                    _timescale = ts;
                    _videoTrackId = trackId;
                    ExtractAllTrackTimescales(data, offset, totalSize);
                    // The emitted init segment gets the fixed CMAF ftyp and patched trex defaults
                    // in place of the writer's own ftyp.
                    var initArray = FixInitSegmentForCmaf(_initBuffer.ToArray());
                    _initEmitted = true;
                    _logger.LogInformation("Init segment: {Size} bytes, timescale={TS}", initArray.Length, _timescale);
                    InitSegmentReady?.Invoke(this, new SegmentDataEventArgs
                        { Data = initArray, Index = -1, IsInit = true });
                    break;
                case "moof":
                    _pendingMoof = new byte[totalSize];
                    Array.Copy(data, offset, _pendingMoof, 0, totalSize);
                    // Absolute stream position of this moof, needed to turn a tfhd
                    // base_data_offset into an offset relative to the moof.
                    _currentMoofStreamPosition = dataStreamPos + offset;
                    // Keyframe state is read from the original moof, before FixMoof rewrites it.
                    _pendingMoofHasKeyframe = CheckMoofHasKeyframe(_pendingMoof);
                    break;
                case "mdat":
                    // An mdat with no preceding moof is dropped.
                    if (_pendingMoof != null)
                    {
                        // rawSize is the full declared size; when this chunk already holds all of
                        // it, the pair completes at once.
                        _pendingMdatExpectedSize = rawSize;
                        _pendingMdat = new MemoryStream();
                        _pendingMdat.Write(data, offset, totalSize);
                        if (_pendingMdat.Length >= rawSize) CompleteMoofMdat();
                    }
                    break;
            }
            offset += totalSize;
        }
    }

    private void CompleteMoofMdat()
    {
        // Reached when the mdat reaches its size, when a new top-level box type ends it, or from
        // Flush with whatever bytes have arrived.
        if (_pendingMoof == null || _pendingMdat == null) return;

        // Each completed fragment samples the wall clock; the first sample is the zero point, and
        // FixMoof below reads _wallClockCurrentTick for drift correction.
        if (_wallClock is not null)
        {
            long now = _wallClock.ElapsedTicks;
            if (_wallClockFirstFragmentTick < 0)
                _wallClockFirstFragmentTick = now;
            _wallClockCurrentTick = now;
        }

        var mdatBytes = _pendingMdat.ToArray();
        _pendingMdat.Dispose();
        _pendingMdat = null;

        // Duration comes from the original moof, so wall-clock corrections made by FixMoof are not
        // counted in the segment duration.
        double fragDurSec = CalculateFragmentDuration(_pendingMoof);
        bool fragHasKf = _pendingMoofHasKeyframe;

        // FixMoof also advances per-track decode time, so every completed fragment must pass
        // through it exactly once and in stream order.
        byte[] fixedMoof = FixMoof(_pendingMoof, _currentMoofStreamPosition);
        var combined = new byte[fixedMoof.Length + mdatBytes.Length];
        Array.Copy(fixedMoof, 0, combined, 0, fixedMoof.Length);
        Array.Copy(mdatBytes, 0, combined, fixedMoof.Length, mdatBytes.Length);
        _pendingMoof = null;

        // The decision is made before the new fragment is appended, so that fragment opens the
        // next segment. Example in duration mode: a 2.0 s target gives a 1.9 s threshold; with 0.5
        // s fragments the buffer reaches 2.0 s after four, and the fifth starts a new segment.
        bool shouldFlush = _aggregatedDurationSec >= _targetSegmentSeconds * 0.95; // fragments just under the target (timescale rounding, timestamp jitter) reach it
        // Duration mode cuts wherever the threshold is met, even between keyframes.
        if (_forceSegmentOnDuration)
        {
            if (_aggregationBuffer.Length > 0 && shouldFlush)
                FlushSegment();
        }
        else
        {
            // Keyframe mode needs the new fragment to hold a keyframe and the buffer to have
            // started with one, so each segment opens on a keyframe.
            if (fragHasKf && _aggregationBuffer.Length > 0
                && _aggregationStartsWithKeyframe && shouldFlush)
                FlushSegment();
        }

        // Recorded only for the first fragment of each segment.
        if (_aggregationBuffer.Length == 0)
            _aggregationStartsWithKeyframe = fragHasKf;

        _aggregationBuffer.Write(combined, 0, combined.Length);
        _aggregatedDurationSec += fragDurSec;

        // A segment that did not open on a keyframe is emitted once it reaches three times the
        // target (6 s for a 2 s target); one that did open on a keyframe waits for the next
        // keyframe however long it grows.
        if (!_forceSegmentOnDuration && _aggregatedDurationSec >= _targetSegmentSeconds * 3.0
            && !_aggregationStartsWithKeyframe)
        {
            _logger.LogWarning("Flushing segment without keyframe after {Dur:F1}s", _aggregatedDurationSec);
            FlushSegment();
        }
    }

    /// <summary>
    /// styp — Segment Type Box per CMAF WD §7.3.6.1.
    /// Signals this fragmented MP4 complies with CMAF Media Segment rules.
    /// </summary>
    private static byte[] BuildStypBox()
    {
        // 28 bytes: 8-byte header, major brand cmfs, minor version 0, and three 4-byte compatible
        // brands.
        var ms = new MemoryStream();
        WriteU32(ms, 28);
        WriteStr(ms, "styp");
        WriteStr(ms, "cmfs");
        WriteU32(ms, 0);
        WriteStr(ms, "cmfs");
        WriteStr(ms, "msdh");
        WriteStr(ms, "msix");
        return ms.ToArray();
    }

    /// <summary>
    /// Built once and copied in front of every media segment.
    /// </summary>
    private static readonly byte[] StypBox = BuildStypBox();

    private void FlushSegment()
    {
        // An empty buffer means nothing to emit; Flush relies on this when no fragments are
        // pending.
        if (_aggregationBuffer.Length == 0) return;

        var body = _aggregationBuffer.ToArray();
        // SetLength(0) keeps the MemoryStream's capacity for the next segment.
        _aggregationBuffer.SetLength(0);

        double segDur = _aggregatedDurationSec;
        _aggregatedDurationSec = 0;
        // Cleared here; CompleteMoofMdat sets it again from the next fragment appended.
        _aggregationStartsWithKeyframe = false;

        var segmentData = new byte[StypBox.Length + body.Length];
        Array.Copy(StypBox, 0, segmentData, 0, StypBox.Length);
        Array.Copy(body, 0, segmentData, StypBox.Length, body.Length);
        _logger.LogDebug("Segment {I}: {Size} bytes, {Dur:F3}s", _segmentIndex, segmentData.Length, segDur);
        MediaSegmentReady?.Invoke(this, new SegmentDataEventArgs
            { Data = segmentData, Index = _segmentIndex, IsInit = false, Duration = segDur });
        // Incremented after the event, so handlers see 0 for the first segment and SegmentCount
        // equals the number emitted.
        _segmentIndex++;
    }

    /// <summary>
    /// Returns the same task to every caller; it completes once two writes have arrived, at once if
    /// that has already happened.
    /// </summary>
    public Task WaitForFirstFrameAsync()
    {
        lock (_firstFrameLock)
        {
            _firstFrameTcs ??= new TaskCompletionSource();
            if (_writeCount >= 2)
                _firstFrameTcs.TrySetResult();
            return _firstFrameTcs.Task;
        }
    }

    public void Flush()
    {
        lock (_processLock)
        {
            if (_disposed) return;
            // An mdat still being collected is completed with the bytes received so far, then the
            // remainder is emitted as a final segment regardless of duration or keyframe rules.
            if (_pendingMdat != null) CompleteMoofMdat();
            FlushSegment();
        }
    }

    /// <summary>
    /// Rebuilds the init bytes box by box: ftyp is replaced, moov is copied with its trex defaults
    /// patched, and other boxes are copied as they are. Parsing stops at the first box whose size
    /// is below 8 or runs past the end.
    /// </summary>
    private static byte[] FixInitSegmentForCmaf(byte[] initData)
    {
        var ms = new MemoryStream();
        int offset = 0;
        while (offset + 8 <= initData.Length)
        {
            uint boxSize = ReadU32(initData, offset);
            if (boxSize < 8 || offset + boxSize > initData.Length) break;
            var boxType = ReadBoxType(initData, offset + 4);

            if (boxType == "ftyp")
                WriteFtyp(ms);
            else
            {
                var box = new byte[(int)boxSize];
                Array.Copy(initData, offset, box, 0, (int)boxSize);
                if (boxType == "moov") FixMoovTrex(box, 0, (int)boxSize);
                ms.Write(box, 0, box.Length);
            }
            offset += (int)boxSize;
        }
        return ms.ToArray();
    }

    private static void WriteFtyp(MemoryStream output)
    {
        byte[] majorBrand = "iso5"u8.ToArray();
        byte[] compatibleBrands = "iso6isomcmfcmp41"u8.ToArray();
        // 4+4+4+4+16 = 32 bytes: size, type, major brand, minor version 0, and four compatible
        // brands (iso6, isom, cmfc, mp41).
        uint size = (uint)(4 + 4 + 4 + 4 + compatibleBrands.Length);
        WriteU32(output, size);
        WriteStr(output, "ftyp");
        output.Write(majorBrand);
        WriteU32(output, 0);
        output.Write(compatibleBrands);
    }

    /// <summary>
    /// Patches in place: inside moov/mvex each trex of at least 32 bytes gets default_sample_flags
    /// at offset 28 (after header, version/flags, track_ID and three 4-byte defaults) set to
    /// 0x00010000, the bit CheckTrafHasKeyframe reads as non-sync, so per ISO BMFF samples without
    /// flags of their own default to non-sync.
    /// </summary>
    private static void FixMoovTrex(byte[] data, int moovStart, int moovSize)
    {
        int pos = moovStart + 8, end = moovStart + moovSize;
        while (pos + 8 <= end)
        {
            uint boxSize = ReadU32(data, pos);
            if (boxSize < 8 || pos + boxSize > end) break;
            var boxType = ReadBoxType(data, pos + 4);
            if (boxType == "mvex")
            {
                int ip = pos + 8, e = pos + (int)boxSize;
                while (ip + 8 <= e)
                {
                    uint innerBoxSize = ReadU32(data, ip);
                    if (innerBoxSize < 8) break;
                    if (ReadBoxType(data, ip + 4) == "trex" && innerBoxSize >= 32)
                        WriteU32(data, ip + 28, 0x00010000);
                    ip += (int)innerBoxSize;
                }
            }
            pos += (int)boxSize;
        }
    }

    /// <summary>
    /// Rewrites one moof so it stands alone: each traf gets a tfhd without base_data_offset, a
    /// version 1 tfdt with the track's running decode time, and its trun copied with durations
    /// possibly corrected; original tfdt boxes are dropped. Box sizes are fixed afterwards, and
    /// each trun data_offset is recomputed relative to the new moof start, shifted by the size
    /// change.
    /// </summary>
    private byte[] FixMoof(byte[] moof, long moofStreamPosition)
    {
        var ms = new MemoryStream();
        // The moof header is copied as is; its size field is rewritten once the new length is
        // known.
        ms.Write(moof, 0, 8);
        int pos = 8;
        // Output positions of trun data_offset fields, each paired with the absolute stream
        // position of the sample data it points at.
        var dataOffsetPatches = new List<(int relativeOffset, long absoluteTarget)>();
        int originalTotalSize = moof.Length;

        while (pos + 8 <= moof.Length)
        {
            uint boxSize = ReadU32(moof, pos);
            string boxType = ReadBoxType(moof, pos + 4);
            if (boxSize < 8) break;

            if (boxType == "traf")
            {
                // Where this traf's size field lands in the output; patched after its children are
                // rewritten.
                int trafSizeOffset = (int)ms.Length;
                ms.Write(moof, pos, 8);

                int ip = pos + 8, end = pos + (int)boxSize;
                uint currentTrackId = 0;
                // Without base_data_offset, offsets count from the moof start, so the moof's own
                // position is the base.
                long currentTrafMoofPos = moofStreamPosition;
                uint currentTfhdDefaultDuration = 0;

                while (ip + 8 <= end)
                {
                    uint innerBoxSize = ReadU32(moof, ip);
                    string innerBoxType = ReadBoxType(moof, ip + 4);
                    if (innerBoxSize < 8) break;

                    if (innerBoxType == "tfhd")
                    {
                        uint origFlags = ReadU32(moof, ip + 8);
                        uint flags = origFlags & 0x00FFFFFF;
                        currentTrackId = ReadU32(moof, ip + 12);

                        bool hasBaseDataOffset = (flags & 0x00000001) != 0;
                        bool defaultBaseIsMoof = (flags & 0x00000002) != 0;
                        // Default sample duration, used below when a trun carries no per-sample
                        // durations.
                        currentTfhdDefaultDuration = ParseTfhdDefaultDuration(moof, ip, (int)innerBoxSize);

                        if (hasBaseDataOffset && ip + 24 <= end)
                            currentTrafMoofPos = (long)ReadU32(moof, ip + 16) << 32 | ReadU32(moof, ip + 20);

                        // Clears bit 0x01 (base_data_offset present) and sets 0x020000,
                        // default-base-is-moof in ISO BMFF, so data offsets are read relative to
                        // this moof.
                        uint outFlags = (flags & ~0x00000001u) | 0x00020000u;
                        // When bit 0x02 is absent it is added, and the 4-byte field it marks
                        // (sample_description_index in ISO BMFF) is written with value 1 right
                        // after the track ID.
                        if (!defaultBaseIsMoof) outFlags |= 0x00000002u;

                        uint combined = (origFlags & 0xFF000000u) | outFlags;
                        // Example: a 24-byte tfhd with only bit 0x01 (header, version/flags, track
                        // ID, 8-byte base offset) becomes 24 - 8 + 4 = 20 bytes.
                        int removedBytes = hasBaseDataOffset ? 8 : 0;
                        int addedBytes = defaultBaseIsMoof ? 0 : 4;

                        WriteU32(ms, (uint)(innerBoxSize - removedBytes + addedBytes));
                        WriteStr(ms, "tfhd");
                        WriteU32(ms, combined);
                        ms.Write(moof, ip + 12, 4);
                        if (!defaultBaseIsMoof)
                            WriteU32(ms, 1);

                        // Copies the optional fields that followed: the existing 0x02 field if
                        // any, then default duration, size and flags; these sit after
                        // base_data_offset, so only those 8 bytes are skipped.
                        int payloadOffset = ip + 16 + removedBytes;
                        int remaining = ip + (int)innerBoxSize - payloadOffset;
                        if (remaining > 0) ms.Write(moof, payloadOffset, remaining);

                        // Read before this traf's trun adds its duration, so a track's first
                        // fragment gets 0 and each later one the sum of all earlier durations.
                        _trackCumulativeDecodeTime.TryAdd(currentTrackId, 0);
                        ulong decodeTime = _trackCumulativeDecodeTime[currentTrackId];

                        // 20 bytes: header, version 1 with zero flags, and a 64-bit
                        // baseMediaDecodeTime, written right after tfhd so it precedes the trun.
                        WriteU32(ms, 20);
                        WriteStr(ms, "tfdt");
                        ms.WriteByte(1);
                        ms.Write(new byte[3]);
                        WriteU64(ms, decodeTime);
                    }
                    else if (innerBoxType == "tfdt")
                    {
                        // Drop original tfdt
                    }
                    else if (innerBoxType == "trun")
                    {
                        int trunStart = (int)ms.Length;
                        // The trun is copied first so duration correction can edit the copy in the
                        // output buffer.
                        ms.Write(moof, ip, (int)innerBoxSize);

                        int trunFlags = (moof[ip + 9] << 16) | (moof[ip + 10] << 8) | moof[ip + 11];
                        if ((trunFlags & 0x01) != 0)
                        {
                            // Read as a signed 32-bit offset from the base; the absolute target is
                            // kept so it can be recomputed against the rewritten moof.
                            int dataOffset = (int)ReadU32(moof, ip + 16);
                            dataOffsetPatches.Add((trunStart + 16, currentTrafMoofPos + dataOffset));
                        }

                        // A trun before any tfhd in its traf leaves track ID 0 and adds no decode
                        // time.
                        if (currentTrackId != 0)
                        {
                            ulong sampleDurSum = CalculateTrunDuration(moof, ip, (int)innerBoxSize);
                            // With no per-sample durations the total is sample_count times the
                            // tfhd default, e.g. 60 samples × 1,500 ticks = 90,000 ticks.
                            if (sampleDurSum == 0 && currentTfhdDefaultDuration != 0)
                            {
                                uint sampleCount = ReadU32(moof, ip + 12);
                                sampleDurSum = (ulong)sampleCount * currentTfhdDefaultDuration;
                            }

                            // Correct trun durations against wall clock to bound drift.
                            if (_wallClock is not null && (trunFlags & 0x100) != 0 && sampleDurSum > 0)
                            {
                                // Correction needs per-sample durations (0x100) to rewrite; it
                                // edits ms's buffer directly, at the trun copy just written at
                                // trunStart.
                                uint trackTs = _trackTimescale.TryGetValue(currentTrackId, out var t) ? t : _timescale;
                                sampleDurSum = CorrectTrunDurations(ms.GetBuffer(), trunStart, (int)innerBoxSize, trunFlags, sampleDurSum, trackTs, currentTrackId);
                            }

                            _trackCumulativeDecodeTime.TryAdd(currentTrackId, 0);
                            _trackCumulativeDecodeTime[currentTrackId] += sampleDurSum;
                        }
                    }
                    else
                    {
                        ms.Write(moof, ip, (int)innerBoxSize);
                    }
                    ip += (int)innerBoxSize;
                }

                // The traf size becomes the bytes written since its header, which differs from the
                // original when tfhd changes size or tfdt is added or dropped.
                int trafFinalSize = (int)ms.Length;
                var buf = ms.GetBuffer();
                WriteU32(buf, trafSizeOffset, (uint)(trafFinalSize - trafSizeOffset));
            }
            else
            {
                ms.Write(moof, pos, (int)boxSize);
            }
            pos += (int)boxSize;
        }

        var outputData = ms.ToArray();
        // The moof size field is overwritten with the new total.
        WriteU32(outputData, 0, (uint)outputData.Length);
        uint newTotal = (uint)outputData.Length;
        // delta is how far the mdat moves relative to the moof start, since the mdat follows the
        // rewritten moof directly.
        int delta = (int)newTotal - originalTotalSize;

        foreach (var (relativeOffset, absoluteTarget) in dataOffsetPatches)
        {
            if (relativeOffset + 4 > outputData.Length) continue;
            // Example: an original 500-byte moof at stream position P with data_offset 508
            // (payload right after the mdat's 8-byte header) targets P + 508; if the new moof is
            // 528 bytes, delta is 28 and the patched offset is 536.
            uint patchedOff = (uint)(absoluteTarget - moofStreamPosition) + (uint)delta;
            WriteU32(outputData, relativeOffset, patchedOff);
        }
        return outputData;
    }

    /// <summary>
    /// A moof counts as holding a keyframe if any of its traf boxes starts with a sync sample.
    /// </summary>
    private bool CheckMoofHasKeyframe(byte[] moof)
    {
        int pos = 8;
        while (pos + 8 <= moof.Length)
        {
            uint boxSize = ReadU32(moof, pos);
            string boxType = ReadBoxType(moof, pos + 4);
            if (boxSize < 8) break;
            if (boxType == "traf" && CheckTrafHasKeyframe(moof, pos, (int)boxSize)) return true;
            pos += (int)boxSize;
        }
        return false;
    }

    /// <summary>
    /// Judges only the first sample of the last trun in the traf, using first_sample_flags, then
    /// the first per-sample flags, then the tfhd default flags; trex defaults are not consulted, so
    /// with none of these the flags are 0 and the sample counts as a keyframe.
    /// </summary>
    private static bool CheckTrafHasKeyframe(byte[] data, int trafStart, int trafSize)
    {
        int pos = trafStart + 8, end = trafStart + trafSize;
        uint defFlags = 0;
        int trunStart = -1, trunSize = 0;

        while (pos + 8 <= end)
        {
            uint boxSize = ReadU32(data, pos);
            if (boxSize < 8) break;
            var boxType = ReadBoxType(data, pos + 4);
            if (boxType == "tfhd")
            {
                uint tfhdFlags = ReadU32(data, pos + 8) & 0x00FFFFFF;
                // Skips version/flags and track ID, then each present optional field (8-byte base
                // offset; 0x02 field, default duration and default size at 4 bytes each) to reach
                // default_sample_flags.
                int tfhdFieldPos = pos + 16;
                if ((tfhdFlags & 0x01) != 0) tfhdFieldPos += 8;
                if ((tfhdFlags & 0x02) != 0) tfhdFieldPos += 4;
                if ((tfhdFlags & 0x08) != 0) tfhdFieldPos += 4;
                if ((tfhdFlags & 0x10) != 0) tfhdFieldPos += 4;
                if ((tfhdFlags & 0x20) != 0 && tfhdFieldPos + 4 <= pos + (int)boxSize)
                    defFlags = ReadU32(data, tfhdFieldPos);
            }
            else if (boxType == "trun")
            {
                trunStart = pos; trunSize = (int)boxSize;
            }
            pos += (int)boxSize;
        }
        if (trunStart < 0) return false;

        int trunFlags = (data[trunStart + 9] << 16) | (data[trunStart + 10] << 8) | data[trunStart + 11];
        uint sampleCount = ReadU32(data, trunStart + 12);
        if (sampleCount == 0) return false;

        int trunFieldPos = trunStart + 16;
        // Skips data_offset when present; first_sample_flags, if present, comes next.
        if ((trunFlags & 0x01) != 0) trunFieldPos += 4;

        uint firstSampleFlags;
        if ((trunFlags & 0x04) != 0) firstSampleFlags = ReadU32(data, trunFieldPos);
        else if ((trunFlags & 0x400) != 0)
        {
            // The first sample's flags sit after its duration and size fields when those are
            // present.
            int sampleFlagsPos = trunFieldPos;
            if ((trunFlags & 0x100) != 0) sampleFlagsPos += 4;
            if ((trunFlags & 0x200) != 0) sampleFlagsPos += 4;
            firstSampleFlags = sampleFlagsPos + 4 <= trunStart + trunSize ? ReadU32(data, sampleFlagsPos) : defFlags;
        }
        else firstSampleFlags = defFlags;

        // A sample is a keyframe if its non-sync bit is clear or its sample_depends_on bits equal
        // 2 (depends on no other sample, per ISO BMFF). Example: 0x02010000 is non-sync but
        // depends on nothing, giving true; 0x01010000 gives false.
        bool isNonSyncSample = (firstSampleFlags & 0x00010000) != 0;
        byte dependsOn = (byte)((firstSampleFlags >> 24) & 3);
        return !isNonSyncSample || dependsOn == 2;
    }

    /// <summary>
    /// Returns the tfhd default_sample_duration, or 0 when flag 0x08 is absent or the field lies
    /// past the box end.
    /// </summary>
    private static uint ParseTfhdDefaultDuration(byte[] data, int tfhdStart, int tfhdSize)
    {
        uint flags = ReadU32(data, tfhdStart + 8) & 0x00FFFFFF;
        int pos = tfhdStart + 16;
        if ((flags & 0x01) != 0) pos += 8;
        if ((flags & 0x02) != 0) pos += 4;
        if ((flags & 0x08) != 0 && pos + 4 <= tfhdStart + tfhdSize)
            return ReadU32(data, pos);
        return 0;
    }

    /// <summary>
    /// Sums per-sample durations of one trun, returning 0 when flag 0x100 is absent. After the
    /// header come data_offset (0x01) and first_sample_flags (0x04), then per sample duration,
    /// size, flags and composition offset (0x100, 0x200, 0x400, 0x800) at 4 bytes each.
    /// </summary>
    private ulong CalculateTrunDuration(byte[] data, int trunStart, int trunSize)
    {
        int flags = (data[trunStart + 9] << 16) | (data[trunStart + 10] << 8) | data[trunStart + 11];
        uint sampleCount = ReadU32(data, trunStart + 12);
        int pos = trunStart + 16;
        if ((flags & 0x01) != 0) pos += 4;
        if ((flags & 0x04) != 0) pos += 4;

        if ((flags & 0x100) == 0) return 0;

        // Example: flags 0x301 give a stride of 8 (duration and size) and the first duration at
        // offset 20.
        int stride = 0;
        if ((flags & 0x100) != 0) stride += 4;
        if ((flags & 0x200) != 0) stride += 4;
        if ((flags & 0x400) != 0) stride += 4;
        if ((flags & 0x800) != 0) stride += 4;

        ulong total = 0;
        int highBitCount = 0;
        uint maxDuration = 0;
        // Stops at sample_count or the box end, whichever comes first.
        for (uint i = 0; i < sampleCount && pos + 4 <= trunStart + trunSize; i++)
        {
            uint d = ReadU32(data, pos);
            if (d >= 0x80000000) highBitCount++;
            if (d > maxDuration) maxDuration = d;
            total += d;
            pos += stride;
        }
        // Durations of 0x80000000 or more are still added; the count only feeds the warning.
        if (highBitCount > 0)
            _logger.LogWarning("trun has {Count}/{Total} sample_durations with high-bit set (max=0x{Max:X8}); total ticks={Sum} — likely UINT32_MAX sentinels from MediaCapture", highBitCount, sampleCount, maxDuration, total);
        return total;
    }

    /// <summary>
    /// Correct trun sample durations so each track's cumulative duration matches wall-clock elapsed time.
    /// The correction ratio is capped at ±5%.
    /// </summary>
    private ulong CorrectTrunDurations(byte[] buf, int trunStart, int trunSize,
        int flags, ulong originalTrunTicks, uint timescale, uint trackId)
    {
        // Wall time from the first completed fragment to the current one, in this track's ticks.
        // Example: 4.1 s at timescale 90,000 is 369,000 ticks.
        double elapsedSec = (_wallClockCurrentTick - _wallClockFirstFragmentTick)
            / (double)Stopwatch.Frequency;
        ulong wallClockTicks = (ulong)(elapsedSec * timescale);

        ulong previousOriginalTotal = _cumulativeOriginalTrunTicks.GetValueOrDefault(trackId);
        _cumulativeOriginalTrunTicks[trackId] = previousOriginalTotal + originalTrunTicks;

        // A track's first trun is returned unchanged, since its cumulative total would be only
        // this trun.
        if (previousOriginalTotal == 0)
        {
            _cumulativeCorrectedTrunTicks += originalTrunTicks;
            return originalTrunTicks;
        }

        // Wall-clock ticks over all original ticks so far for this track, this trun included;
        // example: 369,000 / 360,000 ≈ 1.025 stretches each sample by about 2.5%.
        double ratio = (double)wallClockTicks / _cumulativeOriginalTrunTicks[trackId];

        // Clamped so one trun is never scaled by more than 5% either way.
        const double MinRatio = 0.95, MaxRatio = 1.05;
        if (ratio < MinRatio) ratio = MinRatio;
        if (ratio > MaxRatio) ratio = MaxRatio;

        uint sampleCount = ReadU32(buf, trunStart + 12);
        int pos = trunStart + 16;
        if ((flags & 0x01) != 0) pos += 4;
        if ((flags & 0x04) != 0) pos += 4;

        int stride = 0;
        if ((flags & 0x100) != 0) stride += 4;
        if ((flags & 0x200) != 0) stride += 4;
        if ((flags & 0x400) != 0) stride += 4;
        if ((flags & 0x800) != 0) stride += 4;

        ulong correctedTotal = 0;

        // Durations are rewritten in place in buf, with the same stride as in
        // CalculateTrunDuration.
        for (uint i = 0; i < sampleCount && pos + 4 <= trunStart + trunSize; i++)
        {
            uint orig = ReadU32(buf, pos);
            // Track remainder for even distribution.
            long correctedFixedPoint = (long)(orig * ratio * 65536.0) + _durationRoundingRemainder;
            // 16.16 fixed point: orig 333 with ratio 1.02 gives 339.66, so 339 is written and
            // about 43,253 (0.66 × 65536, truncated) carries into the next sample.
            uint corrected = (uint)(correctedFixedPoint / 65536);
            _durationRoundingRemainder = correctedFixedPoint - corrected * 65536;
            // A nonzero sample is never corrected down to 0.
            if (corrected == 0 && orig != 0) corrected = 1;
            WriteU32(buf, pos, corrected);
            correctedTotal += corrected;
            pos += stride;
        }

        _cumulativeCorrectedTrunTicks += correctedTotal;

        return correctedTotal;
    }

    /// <summary>
    /// Parse the duration of a moof fragment.
    /// Uses the per-track timescale (extracted from mdhd in the init moov),
    /// falling back to the global timescale.
    /// </summary>
    private double CalculateFragmentDuration(byte[] moof)
    {
        // Each traf yields seconds from its last trun, or sample_count times the tfhd default; the
        // video track's value wins, otherwise the first other track with a nonzero duration.
        // Example: 180,000 ticks at timescale 90,000 is 2.0 s.
        int pos = 8;
        double videoDuration = 0;
        double audioDuration = 0;
        while (pos + 8 <= moof.Length)
        {
            uint boxSize = ReadU32(moof, pos);
            string boxType = ReadBoxType(moof, pos + 4);
            if (boxSize < 8)
                break;
            if (boxType == "traf")
            {
                int ip = pos + 8, end = pos + (int)boxSize;
                uint trackId = 0;
                ulong dur = 0;
                uint sampleCount = 0;
                uint tfhdDefaultDuration = 0;
                while (ip + 8 <= end)
                {
                    uint innerBoxSize = ReadU32(moof, ip);
                    string innerBoxType = ReadBoxType(moof, ip + 4);
                    if (innerBoxSize < 8)
                        break;
                    if (innerBoxType == "tfhd" && ip + 12 <= end)
                    {
                        trackId = ReadU32(moof, ip + 12);
                        tfhdDefaultDuration = ParseTfhdDefaultDuration(moof, ip, (int)innerBoxSize);
                    }
                    else if (innerBoxType == "trun")
                    {
                        dur = CalculateTrunDuration(moof, ip, (int)innerBoxSize);
                        sampleCount = ReadU32(moof, ip + 12);
                    }
                    ip += (int)innerBoxSize;
                }
                if (dur == 0 && tfhdDefaultDuration > 0 && sampleCount > 0)
                    dur = (ulong)sampleCount * tfhdDefaultDuration;
                if (dur > 0)
                {
                    // Use per-track timescale from mdhd; fall back to global video timescale
                    // for single-track files or when mdhd wasn't found
                    uint ts = _trackTimescale.GetValueOrDefault(trackId, _timescale);
                    double sec = (double)dur / ts;
                    // When _videoTrackId is 0 every track goes to the non-video slot.
                    if (_videoTrackId > 0 && trackId == _videoTrackId)
                        videoDuration = sec;
                    else if (audioDuration == 0)
                        audioDuration = sec;
                }
            }
            pos += (int)boxSize;
        }
        return videoDuration > 0 ? videoDuration : audioDuration;
    }

    /// <summary>
    /// Picks the timescale and track ID of the first trak whose hdlr type is vide, then of the
    /// first trak with any mdhd timescale, then the mvhd timescale with track ID 0.
    /// </summary>
    private (uint timescale, uint trackId) ExtractVideoTimescaleAndTrackId(byte[] data, int moovOffset, int moovSize)
    {
        int pos = moovOffset + 8, end = moovOffset + moovSize;
        while (pos + 8 <= end)
        {
            uint boxSize = ReadU32(data, pos);
            var boxType = ReadBoxType(data, pos + 4);
            if (boxSize < 8 || pos + boxSize > end) break;
            if (boxType == "trak")
            {
                var (ts, trackId) = ExtractFromTrak(data, pos, (int)boxSize, "vide");
                if (ts != 0) return (ts, trackId);
            }
            pos += (int)boxSize;
        }
        pos = moovOffset + 8;
        while (pos + 8 <= end)
        {
            uint boxSize = ReadU32(data, pos);
            var boxType = ReadBoxType(data, pos + 4);
            if (boxSize < 8 || pos + boxSize > end) break;
            if (boxType == "trak")
            {
                var (ts, trackId) = ExtractFromTrak(data, pos, (int)boxSize, null);
                if (ts != 0)
                {
                    _logger.LogDebug("Using non-video trak timescale {TS}, trackId={Id} as fallback", ts, trackId);
                    return (ts, trackId);
                }
            }
            pos += (int)boxSize;
        }
        return (FindMvhdTimescale(data, moovOffset + 8, end), 0);
    }

    /// <summary>
    /// Returns one trak's mdhd timescale and tkhd track ID, or (0, 0) when the timescale is missing
    /// or a handler type was asked for and hdlr did not match; with handlerType null any trak
    /// qualifies.
    /// </summary>
    private static (uint timescale, uint trackId) ExtractFromTrak(byte[] data, int trakStart, int trakSize, string? handlerType)
    {
        int pos = trakStart + 8, end = trakStart + trakSize;
        uint trackId = 0;
        uint mdhdTimescale = 0;
        bool isTarget = handlerType == null;
        while (pos + 8 <= end)
        {
            uint boxSize = ReadU32(data, pos);
            var boxType = ReadBoxType(data, pos + 4);
            if (boxSize < 8 || pos + boxSize > end) break;
            if (boxType == "tkhd")
            {
                int v = data[pos + 8];
                // Version 1 uses 8-byte creation and modification times, moving track_ID from
                // offset 20 to 28; the mdhd and mvhd timescales shift the same way.
                int trackIdPos = v == 0 ? pos + 20 : pos + 28;
                if (trackIdPos + 4 <= pos + boxSize) trackId = ReadU32(data, trackIdPos);
            }
            else if (boxType == "mdia")
            {
                int mp = pos + 8, me = pos + (int)boxSize;
                while (mp + 8 <= me)
                {
                    uint innerBoxSize = ReadU32(data, mp);
                    var innerBoxType = ReadBoxType(data, mp + 4);
                    if (innerBoxSize < 8 || mp + innerBoxSize > me) break;
                    if (innerBoxType == "mdhd")
                    {
                        int v = data[mp + 8];
                        int timescalePos = v == 0 ? mp + 20 : mp + 28;
                        if (timescalePos + 4 <= mp + innerBoxSize) mdhdTimescale = ReadU32(data, timescalePos);
                    }
                    else if (innerBoxType == "hdlr" && handlerType != null)
                    {
                        // handler_type follows the header, version/flags and a 4-byte pre_defined
                        // field, at offset 16; the box must be at least 20 bytes.
                        if (mp + 20 <= mp + innerBoxSize)
                        {
                            var ht = ReadBoxType(data, mp + 16);
                            isTarget = ht == handlerType;
                        }
                    }
                    mp += (int)innerBoxSize;
                }
            }
            pos += (int)boxSize;
        }
        return isTarget && mdhdTimescale > 0 ? (mdhdTimescale, trackId) : (0, 0);
    }

    /// <summary>
    /// Fills _trackTimescale for each trak with both a timescale and a nonzero track ID; a later
    /// trak with the same ID overwrites the earlier entry.
    /// </summary>
    private void ExtractAllTrackTimescales(byte[] data, int moovOffset, int moovSize)
    {
        int pos = moovOffset + 8, end = moovOffset + moovSize;
        while (pos + 8 <= end)
        {
            uint boxSize = ReadU32(data, pos);
            var boxType = ReadBoxType(data, pos + 4);
            if (boxSize < 8 || pos + boxSize > end) break;
            if (boxType == "trak")
            {
                var (ts, trackId) = ExtractFromTrak(data, pos, (int)boxSize, null);
                if (ts > 0 && trackId != 0)
                {
                    _trackTimescale[trackId] = ts;
                    _logger.LogDebug("Track {Id}: timescale={TS}", trackId, ts);
                }
            }
            pos += (int)boxSize;
        }
    }

    /// <summary>
    /// Falls back to DefaultTimescale (10,000) when no readable mvhd exists.
    /// </summary>
    private uint FindMvhdTimescale(byte[] data, int start, int end)
    {
        int pos = start;
        while (pos + 8 <= end)
        {
            uint boxSize = ReadU32(data, pos);
            if (boxSize < 8 || pos + boxSize > end) break;
            if (ReadBoxType(data, pos + 4) == "mvhd")
            {
                int v = data[pos + 8];
                int timescalePos = v == 0 ? pos + 20 : pos + 28;
                if (timescalePos + 4 <= pos + boxSize)
                {
                    uint ts = ReadU32(data, timescalePos);
                    _logger.LogDebug("Using mvhd timescale {TS} as fallback (mdhd not found)", ts);
                    return ts;
                }
            }
            pos += (int)boxSize;
        }
        return DefaultTimescale;
    }

    public void Dispose()
    {
        // Taken under the processing lock so no parse is midway; later ProcessData and Flush calls
        // return early.
        lock (_processLock)
        {
            if (_disposed) return;
            _disposed = true;
            _initBuffer.Dispose();
            _pendingMdat?.Dispose();
            _aggregationBuffer.Dispose();
        }
    }

    /// <summary>
    /// Big-endian read that yields 0 past the array end, which the box loops then treat as a size
    /// below 8 and stop on.
    /// </summary>
    private static uint ReadU32(byte[] d, int o) =>
        o + 4 <= d.Length ? ((uint)d[o] << 24 | (uint)d[o + 1] << 16 | (uint)d[o + 2] << 8 | d[o + 3]) : 0;

    /// <summary>
    /// Returns an empty string past the end, which matches no box type.
    /// </summary>
    private static string ReadBoxType(byte[] d, int o) =>
        o + 4 <= d.Length ? Encoding.ASCII.GetString(d, o, 4) : "";

    private static void WriteU32(byte[] d, int o, uint v)
    {
        d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v;
    }

    private static void WriteU32(MemoryStream s, uint v)
    {
        s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
    }

    private static void WriteU64(MemoryStream s, ulong v)
    {
        s.WriteByte((byte)(v >> 56)); s.WriteByte((byte)(v >> 48)); s.WriteByte((byte)(v >> 40)); s.WriteByte((byte)(v >> 32));
        s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
    }

    /// <summary>
    /// Writes the low byte of each char, so only ASCII names come out as written.
    /// </summary>
    private static void WriteStr(MemoryStream s, string v)
    {
        foreach (char c in v) s.WriteByte((byte)c);
    }

    /// <summary>
    /// Substream that intercepts writes from FragmentedMp4Writer and passes them to StreamSegmenter.
    /// </summary>
    private sealed class InterceptingStream : Stream
    {
        private readonly StreamSegmenter _segmenter;
        public InterceptingStream(StreamSegmenter s) => _segmenter = s;
        public override bool CanRead => false;
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        /// <summary>
        /// Length is always 0 and reads return nothing; the stream only forwards writes.
        /// </summary>
        public override long Length => 0;
        public override long Position { get; set; }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => 0;
        /// <summary>
        /// Reports itself seekable, but Seek only returns the current Position without moving it.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin) => Position;
        public override void SetLength(long value) { }
        /// <summary>
        /// Copies the slice because the caller may reuse its buffer after Write returns; bytes are
        /// handed on in call order whatever Position holds.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            var data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            _segmenter.ProcessData(data);
        }
    }
}

/// <summary>
/// Carries one segment: Index is -1 with IsInit true for the init segment and 0 upward for media
/// segments, whose Duration is in seconds.
/// </summary>
public class SegmentDataEventArgs : EventArgs
{
    public required byte[] Data { get; init; }
    public int Index { get; init; }
    public bool IsInit { get; init; }
    public double Duration { get; init; }
}
