/*
 * Declares the public video codec options and the encoder selection choices.
 */
namespace RecordKit.Internal;

public enum VideoCodec
{
    H264,
    Hevc,
}

public enum VideoEncoderChoice
{
    HevcHardware,
    H264Hardware,
    Software,
}
