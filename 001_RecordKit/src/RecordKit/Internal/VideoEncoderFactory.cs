/*
 * Builds and initializes a video encoder that writes to the muxer stream. The two hardware choices
 * create an MF SinkWriter encoder for HEVC or H.264, and it is accepted only if it reports a
 * hardware encoder. Any other choice creates the direct MFT software H.264 encoder. If
 * initialization fails, or a hardware request ends up in software, the encoder is disposed before
 * the exception reaches the caller, so the caller never gets a half-built encoder.
 */
using Microsoft.Extensions.Logging;

namespace RecordKit.Internal;

public static class VideoEncoderFactory
{
    public static async Task<IVideoEncoderPipeline> CreateAsync(
        ILoggerFactory loggerFactory,
        Stream muxerOutput,
        int inputWidth, int inputHeight,
        int outputWidth, int outputHeight,
        int fps, uint bitrate,
        Action<byte[]>? returnBuffer = null,
        nint d3dDevice = 0,
        VideoEncoderChoice choice = VideoEncoderChoice.Software,
        string? role = null
    )
    {
        var log = loggerFactory.CreateLogger("RecordKit.VideoEncoderFactory").WithRole(role);
        var wantsHardware = choice is VideoEncoderChoice.HevcHardware or VideoEncoderChoice.H264Hardware;
        // The role is passed on to the encoders' loggers, so their log lines name it too.
        if (wantsHardware)
        {
            var codec = choice == VideoEncoderChoice.HevcHardware
                ? VideoCodec.Hevc
                : VideoCodec.H264;
            var hw = new MfSinkWriterVideoEncoder(
                loggerFactory.CreateLogger<MfSinkWriterVideoEncoder>().WithRole(role),
                muxerOutput,
                inputWidth, inputHeight,
                outputWidth, outputHeight,
                fps, returnBuffer, d3dDevice, codec);
            try
            {
                await hw.InitializeAsync(bitrate);
            }
            catch
            {
                // Dispose errors are only logged at debug level, so they cannot replace the
                // initialization exception rethrown below.
                try { hw.Dispose(); }
                catch (Exception dex) { log.LogDebug(dex, "Disposing failed HW encoder threw"); }
                throw;
            }
            // Initialization can succeed even when the SinkWriter picked a software transform.
            // Rejecting that result here keeps a hardware request from quietly running in
            // software.
            if (hw.IsHardwareEncoder)
            {
                log.LogInformation("Selected MF SinkWriter (hardware {Codec}).", codec);
                return hw;
            }
            try { hw.Dispose(); }
            catch (Exception dex) { log.LogDebug(dex, "Disposing software-substituted encoder threw"); }
            throw new InvalidOperationException(
                $"{choice} requested but no hardware {codec} encoder activated " +
                $"(the SinkWriter fell back to software, or none is available).");
        }
        // Every choice other than the two hardware ones reaches this path, Software included.
        log.LogInformation("VideoEncoderChoice.Software — using DirectMftVideoEncoder SW H.264.");
        var sw = new DirectMftVideoEncoder(
            loggerFactory.CreateLogger<DirectMftVideoEncoder>().WithRole(role),
            muxerOutput,
            inputWidth, inputHeight,
            outputWidth, outputHeight,
            fps, returnBuffer, d3dDevice);
        try
        {
            await sw.InitializeAsync(bitrate);
        }
        catch
        {
            try { sw.Dispose(); }
            catch (Exception dex) { log.LogDebug(dex, "Disposing failed SW encoder threw"); }
            throw;
        }
        // The caller now owns the initialized encoder and is responsible for disposing it.
        return sw;
    }
}
