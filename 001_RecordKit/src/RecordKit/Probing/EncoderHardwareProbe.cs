using Microsoft.Extensions.Logging;
using RecordKit.Internal;

namespace RecordKit.Probing;

/// <summary>
/// Reports which hardware H.264 and/or HEVC encoders the system offers. It is independent
/// of recording on purpose.
/// </summary>
public readonly record struct EncoderHardwareAvailability(bool H264Hardware, bool HevcHardware)
{
    /// <summary>True if at least one hardware encoder (H.264 and/or HEVC) is available.</summary>
    public bool AnyHardware => H264Hardware || HevcHardware;

    /// <summary>
    /// The encoder an automatic selection should use on this machine: hardware HEVC when
    /// available, otherwise hardware H.264, otherwise software.
    /// </summary>
    public RecordKit.Internal.VideoEncoderChoice ResolvePreferredAuto()
        => ResolvePreferredAuto(H264Hardware, HevcHardware)
           ?? RecordKit.Internal.VideoEncoderChoice.Software;

    /// <summary>
    /// The decision core of <see cref="ResolvePreferredAuto()"/>, for unit tests: hardware
    /// HEVC wins first, then hardware H.264. With neither, the result is software when both
    /// probe results are known and <c>null</c> when either is unknown.
    /// </summary>
    public static RecordKit.Internal.VideoEncoderChoice? ResolvePreferredAuto(
        bool? h264Hardware, bool? hevcHardware)
        => hevcHardware == true
            ? RecordKit.Internal.VideoEncoderChoice.HevcHardware
            : h264Hardware == true
                ? RecordKit.Internal.VideoEncoderChoice.H264Hardware
                : h264Hardware is null || hevcHardware is null
                    ? null
                    : RecordKit.Internal.VideoEncoderChoice.Software;
}

/// <summary>
/// Detects which Media Foundation hardware video encoders (H.264, HEVC) this machine offers.
/// </summary>
public static class EncoderHardwareProbe
{
    /// <summary>
    /// Inputs chosen to represent a typical recording workload (1080p30), independent of what
    /// codec the caller is actually about to record with.
    /// </summary>
    private const int ProbeWidth = 1920;
    private const int ProbeHeight = 1080;
    private const int ProbeFps = 30;
    private const int ProbeBitrate = 5_000_000;

    /// <summary>
    /// Probes H.264 and then HEVC by initializing a throwaway encoder for each.
    /// </summary>
    public static async Task<EncoderHardwareAvailability> DetectAsync(
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
    {
        // The probes run one after the other, H.264 first, and each builds and tears down its own
        // encoder.
        var h264 = await ProbeCodecAsync(Internal.VideoCodec.H264, loggerFactory).ConfigureAwait(false);
        var hevc = await ProbeCodecAsync(Internal.VideoCodec.Hevc, loggerFactory).ConfigureAwait(false);
        return new EncoderHardwareAvailability(h264, hevc);
    }

    private static async Task<bool> ProbeCodecAsync(
        Internal.VideoCodec codec, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
    {
        var logger = loggerFactory.CreateLogger(typeof(EncoderHardwareProbe));
        Internal.MfSinkWriterVideoEncoder? probe = null;
        try
        {
            // Output goes to Stream.Null, so nothing the probe encodes is kept.
            probe = new Internal.MfSinkWriterVideoEncoder(
                logger.WithRole("probe"), Stream.Null,
                ProbeWidth, ProbeHeight, ProbeWidth, ProbeHeight, ProbeFps,
                null, IntPtr.Zero, codec);
            await probe.InitializeAsync(ProbeBitrate);
            // Read only after initialization succeeded. An encoder that came up in software
            // reports false here.
            var isHw = probe.IsHardwareEncoder;
            logger.LogInformation(
                "Hardware encoder probe [{Codec}]: {Result}",
                codec, isHw ? "HARDWARE" : "software/none");
            return isHw;
        }
        catch (Exception ex)
        {
            // An encoder that can't even be initialized is treated as unavailable.
            logger.LogInformation(ex, "Hardware encoder probe [{Codec}] failed to initialize — treating as unavailable.", codec);
            // Any failure becomes false, so one codec's failure never stops the other probe or
            // DetectAsync.
            return false;
        }
        finally
        {
            // Give finalization a brief bounded wait before disposing the encoder.
            if (probe != null)
            {
                try
                {
                    var finalize = probe.FinalizeAsync();
                    // Waits at most 2 s, then disposes whether or not finalization finished.
                    // WhenAny does not rethrow a faulted finalize task. The catch only covers
                    // FinalizeAsync throwing before it returns a task.
                    await Task.WhenAny(finalize, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
                }
                catch (Exception ex) { logger.LogDebug(ex, "Probe FinalizeAsync threw"); }
                // Kept in its own try, because an exception escaping the finally would replace the
                // probe's return value.
                try { probe.Dispose(); } catch (Exception ex) { logger.LogDebug(ex, "Probe Dispose threw"); }
            }
        }
    }
}
