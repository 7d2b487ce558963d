using Microsoft.Extensions.Logging.Abstractions;
using RecordKit.Internal;
using static RecordKit.Tests.Encoding.Mp4Boxes;

namespace RecordKit.Tests.Encoding;

public class FragmentedMp4SegmentingTests
{
    private const uint SyncFlags = 0x02000000;
    private const uint NonSyncFlags = 0x01010000;

    private static readonly byte[] StartCode = [0, 0, 0, 1];
    private static readonly byte[] Sps = [0x67, 0x64, 0x00, 0x1F, 0xAC, 0xD9, 0x40, 0x50];
    private static readonly byte[] Pps = [0x68, 0xEB, 0xE3, 0xCB, 0x22, 0xC0];

    private sealed class Capture
    {
        public readonly List<byte[]> Init = [];
        public readonly List<SegmentDataEventArgs> Segments = [];

        public Capture(StreamSegmenter segmenter)
        {
            segmenter.InitSegmentReady += (_, e) => Init.Add(e.Data);
            segmenter.MediaSegmentReady += (_, e) => Segments.Add(e);
        }
    }

    // 30 fps stamped 333 333 ticks apart, an IDR every 60 frames: every fragment is one 2 s GOP, and
    // some sum to just under 2.0 s on the 90 kHz timescale; with ±2 ms jitter, half of them do.
    [Theory]
    [InlineData(20_000)]
    public void H264AccessUnitsBecomeTwoSecondSegments(int jitterTicks)
    {
        var segmenter = new StreamSegmenter(NullLogger.Instance, targetSegmentSeconds: 2, forceSegmentOnDuration: false);
        var capture = new Capture(segmenter);
        var muxer = new FragmentedMp4Muxer(NullLogger.Instance, segmenter.CreateInterceptStream(), 1280, 720);
        muxer.Start();

        const int Frames = 600;
        var random = new Random(7);
        for (int n = 0; n < Frames; n++)
        {
            byte[] annexB = n % 60 == 0
                ? [.. StartCode, .. Sps, .. StartCode, .. Pps, .. StartCode, 0x65, 0x88, (byte)n]
                : [.. StartCode, 0x41, 0x9A, (byte)n];
            if (n == 0)
            {
                byte[]? sps = null, pps = null;
                H264BitstreamUtil.ScanAnnexBForParamSets(annexB, ref sps, ref pps);
                muxer.Sps = sps;
                muxer.Pps = pps;
            }
            byte[] avcc = H264BitstreamUtil.AnnexBToAvcC(annexB);
            long pts = n * 333_333L + (n == 0 ? 0 : random.Next(-jitterTicks, jitterTicks + 1));
            muxer.WriteSample(avcc, pts, H264BitstreamUtil.AvcCHasIdr(avcc));
        }
        muxer.Stop();
        segmenter.Flush();

        var init = Assert.Single(capture.Init);
        Assert.Equal(["ftyp", "moov"], Children(init).Select(b => b.Type));
        Assert.Equal(Sps, init.AsSpan(Find(init, "moov", "trak", "mdia", "minf", "stbl", "stsd") + 16 + 8 + 78 + 8 + 8, Sps.Length).ToArray());

        Assert.Equal(Frames / 60, capture.Segments.Count);
        ulong expectedDecodeTime = 0;
        for (int i = 0; i < capture.Segments.Count; i++)
        {
            var segment = capture.Segments[i];
            byte[] data = segment.Data;
            Assert.Equal(i, segment.Index);
            Assert.Equal(["styp", "moof", "mdat"], Children(data).Select(b => b.Type));
            Assert.Equal(2.0, segment.Duration, 0.01);

            Assert.Equal(expectedDecodeTime, U64(data, Find(data, "moof", "traf", "tfdt") + 12));
            var samples = TrunSamples(data, Find(data, "moof", "traf", "trun"));
            Assert.Equal(60, samples.Count);
            Assert.Equal([SyncFlags, .. Enumerable.Repeat(NonSyncFlags, 59)], samples.Select(s => s.Flags));
            Assert.All(samples.Take(59), s => Assert.InRange(s.Duration, 3000u - 360, 3000u + 360));
            ulong total = (ulong)samples.Sum(s => s.Duration);
            Assert.Equal(segment.Duration, total / 90000.0, 1e-9);
            expectedDecodeTime += total;
        }
        Assert.Equal(Frames / 30.0, expectedDecodeTime / 90000.0, 0.01);
    }

    [Fact]
    public void AacFramesBecomeSyncSampleSegmentsCarryingTheirAudioSpecificConfig()
    {
        var segmenter = new StreamSegmenter(NullLogger.Instance, 2d, true, null);
        var capture = new Capture(segmenter);
        byte[] asc = [0x11, 0x90]; // AAC-LC, 48 kHz, stereo
        var muxer = new FragmentedMp4AudioMuxer(NullLogger.Instance, segmenter.CreateInterceptStream(), 48000, 2, asc);

        const int Frames = 235; // 5 fragments of 47 frames (just over 1 s each)
        for (int n = 0; n < Frames; n++)
            muxer.WriteSample(new byte[200 + n], n * 1024L * 10_000_000 / 48000);
        muxer.Stop();
        segmenter.Flush();

        var init = Assert.Single(capture.Init);
        Assert.Equal(["ftyp", "moov"], Children(init).Select(b => b.Type));
        Assert.Equal(48000u, U32(init, Find(init, "moov", "trak", "mdia", "mdhd") + 20));
        Assert.Equal("soun", System.Text.Encoding.ASCII.GetString(init, Find(init, "moov", "trak", "mdia", "hdlr") + 16, 4));
        int mp4a = Find(init, "moov", "trak", "mdia", "minf", "stbl", "stsd") + 16;
        Assert.Equal("mp4a", System.Text.Encoding.ASCII.GetString(init, mp4a + 4, 4));
        Assert.Equal(2, init[mp4a + 8 + 17]); // channelcount
        Assert.Equal(asc, DecoderSpecificInfo(init, mp4a + 8 + 28));

        const double FragmentSeconds = 47 * 1024 / 48000.0;
        Assert.Equal(3, capture.Segments.Count);
        int frame = 0;
        for (int i = 0; i < capture.Segments.Count; i++)
        {
            var segment = capture.Segments[i];
            byte[] data = segment.Data;
            int fragments = i < 2 ? 2 : 1;
            Assert.Equal(fragments * FragmentSeconds, segment.Duration, 1e-9);
            Assert.Equal(["styp", .. Enumerable.Repeat(new[] { "moof", "mdat" }, fragments).SelectMany(x => x)], Children(data).Select(b => b.Type));
            foreach (var moof in Children(data).Where(b => b.Type == "moof"))
            {
                int trun = FindIn(data, moof.Start + 8, moof.Start + moof.Size, "traf", "trun");
                foreach (var (duration, size, flags) in TrunSamples(data, trun))
                {
                    Assert.Equal(1024u, duration);
                    Assert.Equal((uint)(200 + frame++), size);
                    Assert.Equal(SyncFlags, flags);
                }
            }
        }
        Assert.Equal(Frames, frame);
    }

    // A fragment carrying a 90 kHz video track and a 48 kHz audio track, timed against a wall clock:
    // the first run of each track is its own baseline, so neither is rescaled.
    [Fact]
    public void WallClockKeepsTheFirstRunOfEachTrackInItsOwnTimescale()
    {
        var segmenter = new StreamSegmenter(NullLogger.Instance, 2, false, System.Diagnostics.Stopwatch.StartNew());
        var capture = new Capture(segmenter);
        var stream = segmenter.CreateInterceptStream();

        byte[] Trak(uint id, uint timescale, string handler) => Box("trak", [.. Box("tkhd", Be(0, 0, 0, id, 0)),
            .. Box("mdia", [.. Box("mdhd", Be(0, 0, 0, timescale, 0)), .. Box("hdlr", [.. Be(0, 0), .. Ascii(handler), .. Be(0, 0, 0)])])]);
        byte[] Traf(uint id, uint count, uint duration) => Box("traf", [.. Box("tfhd", Be(0x020000, id)),
            .. Box("trun", [.. Be(0x701, count, 0), .. Enumerable.Range(0, (int)count).SelectMany(_ => Be(duration, 1, SyncFlags))])]);
        byte[] init = [.. Box("ftyp", [.. Ascii("isom"), .. Be(0)]), .. Box("moov", [.. Trak(1, 90000, "vide"), .. Trak(2, 48000, "soun")])];
        byte[] fragment = [.. Box("moof", [.. Box("mfhd", Be(0, 1)), .. Traf(1, 30, 3000), .. Traf(2, 47, 1024)]), .. Box("mdat", new byte[77])];
        stream.Write(init, 0, init.Length);
        stream.Write(fragment, 0, fragment.Length);
        segmenter.Flush();

        byte[] data = Assert.Single(capture.Segments).Data;
        var moof = Children(data).Single(b => b.Type == "moof");
        var trafs = Children(data, moof.Start + 8, moof.Start + moof.Size).Where(b => b.Type == "traf").ToList();
        Assert.All(TrunSamples(data, FindIn(data, trafs[0].Start + 8, trafs[0].Start + trafs[0].Size, "trun")), s => Assert.Equal(3000u, s.Duration));
        Assert.All(TrunSamples(data, FindIn(data, trafs[1].Start + 8, trafs[1].Start + trafs[1].Size, "trun")), s => Assert.Equal(1024u, s.Duration));
    }

    private static byte[] Box(string type, byte[] body) => [.. Be((uint)(8 + body.Length)), .. Ascii(type), .. body];

    private static byte[] Be(params uint[] values) => values.SelectMany(v => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }).ToArray();

    private static byte[] Ascii(string s) => System.Text.Encoding.ASCII.GetBytes(s);

    /// <summary>The DecoderSpecificInfo payload inside an esds box (descriptor sizes in the expandable form).</summary>
    private static byte[] DecoderSpecificInfo(byte[] d, int esds)
    {
        Assert.Equal("esds", System.Text.Encoding.ASCII.GetString(d, esds + 4, 4));
        int pos = esds + 12;
        (int tag, int length) Descriptor()
        {
            int tag = d[pos++], length = 0;
            byte b;
            do { b = d[pos++]; length = (length << 7) | (b & 0x7F); } while ((b & 0x80) != 0);
            return (tag, length);
        }

        Assert.Equal(0x03, Descriptor().tag); // ES_Descriptor
        pos += 3;
        Assert.Equal(0x04, Descriptor().tag); // DecoderConfigDescriptor
        Assert.Equal(0x40, d[pos]); // MPEG-4 Audio
        pos += 13;
        var (dsiTag, dsiLength) = Descriptor();
        Assert.Equal(0x05, dsiTag);
        return d.AsSpan(pos, dsiLength).ToArray();
    }
}
