using Microsoft.Extensions.Logging.Abstractions;
using RecordKit.Recorders.Camera;

namespace RecordKit.Tests.Camera;

public class CameraFormatBlocklistTests
{
    private const uint Timeout = 0x800705B4;   // no first frame in time

    // The blocklist is process-wide, so every test uses cameras of its own.
    private static string NewCamera() => "cam-" + Guid.NewGuid().ToString("N");

    private static FormatFailureOutcome Fail(string camera, string subtype, uint code = Timeout, long frames = 0) =>
        CameraFormatBlocklist.JudgeAndApply(NullLogger.Instance, camera, "Test Camera", subtype, frames, code, "failed", "test capture");

    [Theory]
    [InlineData("MJPG", 0L, Timeout, null, false, nameof(FormatFailureVerdict.Block))]
    [InlineData("MJPG", 0L, 0xC00D36B4u, null, false, nameof(FormatFailureVerdict.Block))]        // busy code still counted
    [InlineData("MJPG", 12L, Timeout, null, false, nameof(FormatFailureVerdict.None))]            // it delivered frames
    [InlineData("MJPG", 0L, 0xC00D3EA2u, null, false, nameof(FormatFailureVerdict.None))]         // device lost
    [InlineData("MJPG", 0L, 0x80070005u, null, false, nameof(FormatFailureVerdict.None))]         // access denied
    [InlineData("MJPG", 0L, Timeout, "camera in use", false, nameof(FormatFailureVerdict.None))]
    [InlineData("MJPG", 0L, Timeout, null, true, nameof(FormatFailureVerdict.None))]              // already blocked
    [InlineData("NV12", 0L, Timeout, null, true, nameof(FormatFailureVerdict.Unblock))]
    [InlineData("NV12", 0L, Timeout, null, false, nameof(FormatFailureVerdict.None))]
    [InlineData(null, 0L, Timeout, null, false, nameof(FormatFailureVerdict.None))]
    public void Judges_which_failures_count_against_mjpg(
        string? subtype, long frames, uint code, string? message, bool blocked, string expected)
    {
        Assert.Equal(Enum.Parse<FormatFailureVerdict>(expected), CameraFormatBlocklist.JudgeFailure(subtype, frames, code, message, blocked));
    }

    [Fact]
    public void Second_silent_mjpg_failure_blocks_and_a_failing_raw_format_lifts_the_block()
    {
        var camera = NewCamera();

        Assert.Equal(FormatFailureOutcome.Strike, Fail(camera, "MJPG"));
        Assert.Equal(1, CameraFormatBlocklist.StrikeCount(camera));
        Assert.False(CameraFormatBlocklist.IsBlocked(camera, "MJPG"));

        Assert.Equal(FormatFailureOutcome.Blocked, Fail(camera, "MJPG"));
        Assert.True(CameraFormatBlocklist.IsBlocked(camera, "MJPG"));
        Assert.Equal(0, CameraFormatBlocklist.StrikeCount(camera));
        Assert.Equal(FormatFailureOutcome.None, Fail(camera, "MJPG"));

        Assert.Equal(FormatFailureOutcome.Unblocked, Fail(camera, "NV12"));
        Assert.False(CameraFormatBlocklist.IsBlocked(camera, "MJPG"));
    }

    [Fact]
    public void Delivered_frames_end_the_failure_run()
    {
        var camera = NewCamera();
        Fail(camera, "MJPG");

        CameraFormatBlocklist.RecordFramesDelivered(camera);

        Assert.Equal(FormatFailureOutcome.Strike, Fail(camera, "MJPG"));
    }

    [Fact]
    public void Late_first_frame_reverts_the_silent_verdict()
    {
        var camera = NewCamera();
        Fail(camera, "MJPG");
        var blocked = Fail(camera, "MJPG");

        CameraFormatBlocklist.RevertSilentVerdict(NullLogger.Instance, camera, "Test Camera", blocked, "test capture");
        Assert.False(CameraFormatBlocklist.IsBlocked(camera, "MJPG"));

        CameraFormatBlocklist.Block(camera, "MJPG", "earlier");
        var unblocked = Fail(camera, "NV12");
        CameraFormatBlocklist.RevertSilentVerdict(NullLogger.Instance, camera, "Test Camera", unblocked, "test capture");
        Assert.True(CameraFormatBlocklist.IsBlocked(camera, "MJPG"));

        // A strike left standing is cleared too.
        var other = NewCamera();
        var strike = Fail(other, "MJPG");
        CameraFormatBlocklist.RevertSilentVerdict(NullLogger.Instance, other, "Test Camera", strike, "test capture");
        Assert.Equal(0, CameraFormatBlocklist.StrikeCount(other));
    }
}
