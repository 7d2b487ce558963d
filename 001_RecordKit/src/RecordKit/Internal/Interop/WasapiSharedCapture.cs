using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace RecordKit.Internal.Interop;

/// <summary>
/// The parts of a shared-mode WASAPI capture that the microphone and the loopback sources
/// have in common: initializing on the mix format and turning a packet into int16 PCM.
/// </summary>
internal static class WasapiSharedCapture
{
    /// <summary>
    /// Initializes <paramref name="client"/> in shared mode on the endpoint's mix format and
    /// returns that format's rate, channel count and bytes per sample.
    /// </summary>
    public static (uint SampleRate, uint Channels, uint BytesPerSample) Initialize(
        IAudioClient client, AUDCLNT_STREAMFLAGS streamFlags, ILogger logger)
    {
        client.GetMixFormat(out var formatPtr);
        try
        {
            var waveFormat = Marshal.PtrToStructure<WAVEFORMATEX>(formatPtr);
            logger.LogInformation("WASAPI mix format: {Rate}Hz, {Ch}ch, {Bits}bit, tag={Tag}",
                waveFormat.nSamplesPerSec, waveFormat.nChannels, waveFormat.wBitsPerSample, waveFormat.wFormatTag);

            // The shared-mode mix format is Float32 (format tag 3 or extensible 0xFFFE with
            // Float32 subtype). Some systems report format tag 1 (PCM) even so.
            bool isFloat32 = waveFormat.wBitsPerSample == 32;
            bool isInt16 = waveFormat.wBitsPerSample == 16 && waveFormat.wFormatTag == 1;

            // Also check extensible format
            if (waveFormat.wFormatTag == 0xFFFE) // WAVE_FORMAT_EXTENSIBLE
            {
                isFloat32 = waveFormat.wBitsPerSample == 32;
                isInt16 = waveFormat.wBitsPerSample == 16;
            }

            if (!isFloat32 && !isInt16)
                throw new NotSupportedException(
                    $"Unsupported WASAPI mix format: {waveFormat.wBitsPerSample}-bit, tag=0x{waveFormat.wFormatTag:X4}");

            // Guard against a zero channel count or sample rate, which would
            // break the capture thread's buffer arithmetic.
            if (waveFormat.nChannels == 0 || waveFormat.nSamplesPerSec == 0)
                throw new NotSupportedException(
                    $"Invalid WASAPI mix format: {waveFormat.nSamplesPerSec}Hz, {waveFormat.nChannels}ch");

            client.Initialize(
                AUDCLNT_SHAREMODE.AUDCLNT_SHAREMODE_SHARED,
                streamFlags,
                hnsBufferDuration: TimeSpan.TicksPerSecond,
                hnsPeriodicity: 0,
                formatPtr,
                IntPtr.Zero);

            return (waveFormat.nSamplesPerSec, waveFormat.nChannels, (uint)(waveFormat.wBitsPerSample / 8));
        }
        finally
        {
            Marshal.FreeCoTaskMem(formatPtr);
        }
    }

    /// <summary>
    /// Copies one captured packet out of the WASAPI buffer as int16 PCM holding the first
    /// <paramref name="channels"/> source channels. A SILENT packet becomes zeroes, so the
    /// stream does not jump.
    /// </summary>
    public static byte[] ReadPacket(nint buffer, uint frames, bool silent, uint srcChannels, uint srcBytesPerSample, uint channels)
    {
        if (silent)
            return new byte[frames * channels * 2];

        int nativeBytes = (int)(frames * srcChannels * srcBytesPerSample);
        var nativeData = new byte[nativeBytes];
        Marshal.Copy(buffer, nativeData, 0, nativeBytes);

        // 4 bytes per sample is Float32, otherwise Int16.
        return srcBytesPerSample == 4
            ? WasapiPcmConverter.ExtractChannelsFloat32ToInt16(nativeData, (int)frames, srcChannels, channels)
            : WasapiPcmConverter.ExtractChannelsInt16(nativeData, (int)frames, srcChannels, channels);
    }
}
