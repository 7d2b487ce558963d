using System;
using Windows.Media.Capture.Frames;

namespace RecordKit.Recorders.Camera;

/// <summary>
/// Frame-pipeline reporting that has nothing to say about a recorder's state.
/// </summary>
internal static class CameraFrameDiagnostics
{
    /// <summary>
    /// Names why a frame reference has no display path: its source kind, format and which frame parts are
    /// present. Each access is guarded: the detail is for a log line, never a reason to throw.
    /// </summary>
    public static string DescribeUndisplayable(MediaFrameReference frame)
    {
        // Each part is read in its own guard, so one throwing getter doesn't hide the rest of the
        // line.
        var kind = Describe(() => frame.SourceKind.ToString());
        var format = Describe(() =>
        {
            var f = frame.Format;
            if (f == null) return "<none>";
            var video = f.VideoFormat;
            return f.MajorType + "/" + f.Subtype + (video != null ? $" {video.Width}x{video.Height}" : "");
        });
        var videoFrame = Describe(() => (frame.VideoMediaFrame != null).ToString());
        var bufferFrame = Describe(() => (frame.BufferMediaFrame != null).ToString());
        // The null-conditional makes a missing VideoMediaFrame report False rather than throw.
        var bitmap = Describe(() => (frame.VideoMediaFrame?.SoftwareBitmap != null).ToString());
        var surface = Describe(() => (frame.VideoMediaFrame?.Direct3DSurface != null).ToString());
        return $"source {kind}, format {format}, VideoMediaFrame={videoFrame}, BufferMediaFrame={bufferFrame}, " +
               $"SoftwareBitmap={bitmap}, Direct3DSurface={surface}";
    }

    internal static string Describe(Func<string> read)
    {
        // A failed read yields the exception's type name in angle brackets in place of the value.
        try { return read(); } catch (Exception e) { return "<" + e.GetType().Name + ">"; }
    }
}
