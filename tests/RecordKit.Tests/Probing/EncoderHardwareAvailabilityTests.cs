using RecordKit.Internal;
using RecordKit.Probing;

namespace RecordKit.Tests.Probing;

public class EncoderHardwareAvailabilityTests
{
    [Theory]
    [InlineData(true, true, VideoEncoderChoice.HevcHardware)]  // hardware HEVC wins over H.264
    [InlineData(true, null, VideoEncoderChoice.H264Hardware)]  // then hardware H.264, HEVC unknown or not
    [InlineData(false, false, VideoEncoderChoice.Software)]    // both known, neither in hardware
    [InlineData(false, null, null)]                            // an unknown result leaves the choice open
    public void ResolvePreferredAutoPicksByProbeResults(bool? h264Hardware, bool? hevcHardware, VideoEncoderChoice? expected)
    {
        Assert.Equal(expected, EncoderHardwareAvailability.ResolvePreferredAuto(h264Hardware, hevcHardware));
    }
}
