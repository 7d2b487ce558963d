/*
 * Changes the rate of interleaved 16-bit PCM by linearly blending the two input frames nearest
 * each output frame's source position.
 */
using System;

namespace RecordKit.Internal;

internal static class Pcm16Resampler
{
    public static unsafe byte[] Resample(byte[] input, uint channels, double ratio)
    {
        int ch = (int)channels;
        int bytesPerSample = 2;
        int frameBytes = ch * bytesPerSample;
        // Trailing bytes short of a whole frame are dropped.
        int inputFrames = input.Length / frameBytes;
        int outputFrames = (int)(inputFrames * ratio);
        byte[] output = new byte[outputFrames * frameBytes];
        if (outputFrames == 0 || inputFrames == 0) return output;

        fixed (byte* pIn = input)
        fixed (byte* pOut = output)
        {
            short* src = (short*)pIn;
            short* dst = (short*)pOut;
            for (int i = 0; i < outputFrames; i++)
            {
                // At ratio 2, output frame 3 maps to position 1.5, averaging frames 1 and 2.
                double srcIdx = i / ratio;
                int i0 = (int)srcIdx;
                double frac = srcIdx - i0;
                // Clamped so the last frames reuse the final input frame rather than reading past
                // the end.
                int i1 = Math.Min(i0 + 1, inputFrames - 1);
                for (int c = 0; c < ch; c++)
                {
                    short s0 = src[i0 * ch + c];
                    short s1 = src[i1 * ch + c];
                    dst[i * ch + c] = (short)(s0 + (s1 - s0) * frac);
                }
            }
        }
        return output;
    }
}
