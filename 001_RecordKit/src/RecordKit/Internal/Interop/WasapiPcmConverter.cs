/*
 * Copies the first desiredChannels channels of each interleaved frame into a new 16-bit PCM
 * buffer. One method converts 32-bit float samples and the other copies 16-bit samples as they
 * are. Both index the same way: frame times channel count plus channel.
 */
using System;

namespace RecordKit.Internal.Interop
{
    internal static class WasapiPcmConverter
    {
        public static unsafe byte[] ExtractChannelsFloat32ToInt16(byte[] floatData, int frameCount, uint srcChannels, uint desiredChannels)
        {
            // Output size is frames × kept channels × 2 bytes; for example, 480 frames and 2
            // channels give 1920 bytes.
            byte[] result = new byte[frameCount * (int)desiredChannels * sizeof(short)];
            fixed (byte* inData = floatData)
            fixed (byte* outData = result)
            {
                float* fPtr = (float*)inData;
                short* iPtr = (short*)outData;

                for (int frame = 0; frame < frameCount; frame++)
                {
                    for (uint ch = 0; ch < desiredChannels; ch++)
                    {
                        // Source stride is srcChannels, so channels past desiredChannels are
                        // skipped; frame 3 of 6-channel input, channel 1, reads sample 19.
                        uint srcIdx = (uint)frame * srcChannels + ch;
                        uint dstIdx = (uint)frame * desiredChannels + ch;
                        float sample = fPtr[srcIdx];
                        // Clamping first keeps out-of-range floats from wrapping on the cast; 1.5
                        // becomes 1.0 and then 32767.
                        sample = Math.Max(-1.0f, Math.Min(1.0f, sample));
                        iPtr[dstIdx] = (short)(sample * 32767.0f);
                    }
                }
            }
            return result;
        }

        public static unsafe byte[] ExtractChannelsInt16(byte[] int16Data, int frameCount, uint srcChannels, uint desiredChannels)
        {
            byte[] result = new byte[frameCount * (int)desiredChannels * sizeof(short)];
            fixed (byte* inData = int16Data)
            fixed (byte* outData = result)
            {
                short* iPtrIn = (short*)inData;
                short* iPtrOut = (short*)outData;

                for (int frame = 0; frame < frameCount; frame++)
                {
                    for (uint ch = 0; ch < desiredChannels; ch++)
                    {
                        uint srcIdx = (uint)frame * srcChannels + ch;
                        uint dstIdx = (uint)frame * desiredChannels + ch;
                        iPtrOut[dstIdx] = iPtrIn[srcIdx];
                    }
                }
            }
            return result;
        }
    }
}
