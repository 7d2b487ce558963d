using Windows.Media.MediaProperties;

namespace RecordKit.Recorders.Camera;

/// <summary>
/// Ranks and picks a camera capture mode against a requested target size. These are pure
/// functions over WinRT media types, so the picker can be unit-tested without a real camera.
/// </summary>
internal static class VideoFormatPicker
{
    /// <summary>
    /// The filter compares the rounded rate, so 14.6 fps rounds to 15 and is kept, while 14.4 fps
    /// is dropped.
    /// </summary>
    private const double MinFps = 15.0;

    // Subtype names as reported by VideoEncodingProperties.Subtype.
    private const string Mjpg = "MJPG";
    private const string Nv12 = "NV12";
    private const string Yuy2 = "YUY2";

    /// <summary>
    /// Estimated NV12 payload (1.5 bytes per pixel x frame rate) up to which NV12 ranks above
    /// MJPG. Above it, NV12 ranks below MJPG.
    /// </summary>
    internal const double MaxPreferredNv12BytesPerSecond = 95_178_240.0;

    /// <summary>
    /// Bandwidth assumed to be available to a USB camera. YUY2 modes whose uncompressed payload
    /// (2 bytes per pixel x frame rate) exceeds it are avoided over USB.
    /// </summary>
    private const double MaxUsbIsochronousBytesPerSecond = 393_216_000.0;

    /// <summary>
    /// Picks a mode from <paramref name="candidates"/>. Resolution is decided first: the
    /// smallest mode at or above <c><paramref name="targetWidth"/> x <paramref name="targetHeight"/></c>
    /// when the camera offers one, otherwise the largest mode it has. Within that resolution
    /// the highest nominal frame rate wins, then the subtype rank (see <see cref="SubtypeRank"/>),
    /// then the exact frame rate. Modes below <see cref="MinFps"/> are never picked.
    /// <para>
    /// Subtypes in <paramref name="excludedSubtypes"/> (for example ones that failed earlier
    /// for this camera) are skipped, unless that would leave no raw-video mode. Encoded
    /// subtypes are used only when nothing else is offered. With <paramref name="overUsb"/>,
    /// resolutions whose top-frame-rate modes are all YUY2 beyond
    /// <see cref="MaxUsbIsochronousBytesPerSecond"/> are dropped, unless none would remain.
    /// </para>
    /// </summary>
    public static VideoEncodingProperties? PickBest(
        IEnumerable<VideoEncodingProperties> candidates,
        int targetWidth,
        int targetHeight,
        IReadOnlyCollection<string>? excludedSubtypes = null,
        bool overUsb = false)
    {
        // This filter runs first. If it leaves nothing, PickBest returns null before any other
        // rule applies.
        var candidateList = candidates
            .Where(p => p.Width > 0 && p.Height != 0 && NominalFps(p) >= MinFps)
            .ToList();
        if (candidateList.Count == 0) return null;

        // Excluded subtypes are removed first. This is a skip, not a cap: the picker still
        // falls through to the best remaining subtype, resolution and frame rate.
        if (excludedSubtypes is { Count: > 0 })
        {
            // Subtypes are matched ignoring case. If removing them leaves only encoded modes, the
            // whole exclusion is dropped, not applied partly.
            var filtered = candidateList
                .Where(p => !excludedSubtypes.Contains(p.Subtype, StringComparer.OrdinalIgnoreCase))
                .ToList();
            // Never leave the pool without a raw-video mode.
            if (filtered.Any(p => !IsEncodedVideo(p))) candidateList = filtered;
        }

        // Encoded subtypes are used only when the camera offers nothing else.
        var eligible = candidateList
            .Where(p => !IsEncodedVideo(p))
            .ToList();
        // Encoded modes are considered only when the pool has no raw-video mode at all.
        var working = eligible.Count > 0 ? eligible : candidateList;

        if (overUsb)
        {
            // Drop a resolution when every mode at its top frame rate is a YUY2 mode whose
            // payload exceeds the USB bandwidth; keep everything if nothing would remain.
            var withinUsbBandwidth = working
                .GroupBy(p => (p.Width, p.Height))
                .Where(size =>
                {
                    // This compares nominal rates, so 29.97 and 30 fps count as the same top rate.
                    var topFps = size.Max(NominalFps);
                    // A resolution stays if any top-rate mode fits the budget, and then its slower
                    // modes stay with it. For example, 3840x2160 YUY2 at 30 fps needs 497,664,000
                    // B/s and is dropped unless another subtype is offered at that rate, while
                    // 1920x1080 YUY2 at 60 fps needs 248,832,000 B/s and stays.
                    return size.Any(p => NominalFps(p) == topFps && !IsYuy2OverUsb(p));
                })
                .SelectMany(size => size)
                .ToList();
            // If every resolution would be dropped, the pool is left unchanged.
            if (withinUsbBandwidth.Count > 0) working = withinUsbBandwidth;
        }

        // Resolution first: the smallest mode at or above the target, otherwise the largest
        // mode offered. Then frame rate, then subtype, then exact frame rate.
        var atOrAboveTarget = working
            .Where(p => p.Width >= targetWidth && p.Height >= targetHeight)
            .ToList();
        // A mode must meet both the target width and the target height. For a 1280x720 target with
        // 1920x1080 and 3840x2160 offered, 1920x1080 wins. First() below cannot fail, because
        // working is never empty here.
        var ordered = atOrAboveTarget.Count > 0
            ? atOrAboveTarget.OrderBy(Area)
            : working.OrderByDescending(Area);
        // Nominal rate comes before subtype, so a 60 fps YUY2 mode beats a 30 fps NV12 mode at the
        // same resolution.
        return ordered.ThenByDescending(NominalFps).ThenBy(SubtypeRank).ThenByDescending(Fps).First();
    }

    /// <summary>
    /// Wrapper around <see cref="PickBest"/> for a real camera. It applies the camera's
    /// blocked subtypes and the USB bandwidth rule, and describes what they changed:
    /// <list type="bullet">
    /// <item><description>Subtypes that were excluded because they failed earlier this session.</description></item>
    /// <item><description>YUY2 modes that were skipped for exceeding the USB bandwidth.</description></item>
    /// </list>
    /// </summary>
    public static VideoEncodingProperties? PickBestForCamera(
        IReadOnlyList<VideoEncodingProperties> candidates,
        int targetWidth,
        int targetHeight,
        string? cameraId,
        out string? exclusionNote)
    {
        exclusionNote = null;
        var blocked = CameraFormatBlocklist.BlockedSubtypes(cameraId);
        var usb = IsUsbCamera(cameraId);
        var picked = PickBest(candidates, targetWidth, targetHeight, blocked, usb);
        if (picked is null) return null;

        var notes = new List<string>();
        if (blocked.Count > 0)
        {
            // Repeats the pick without the blocklist. A note is added only if the blocklist
            // changed the subtype.
            var withoutBlocklist = PickBest(candidates, targetWidth, targetHeight, null, usb);
            if (withoutBlocklist is not null && !IsSubtype(withoutBlocklist, picked.Subtype!))
            {
                notes.Add($"excluding {CameraFormatBlocklist.Describe(cameraId!)} for this camera " +
                          $"(failed earlier this session) — using {picked.Subtype} instead of " +
                          $"{withoutBlocklist.Subtype}");
            }
        }
        if (usb)
        {
            // The blocklist stays on here, so any difference comes from the USB rule alone.
            // ReferenceEquals works because both picks return instances from the same candidate
            // list.
            var withoutUsbYuy2Rule = PickBest(candidates, targetWidth, targetHeight, blocked, overUsb: false);
            if (withoutUsbYuy2Rule is not null
                && !ReferenceEquals(withoutUsbYuy2Rule, picked)
                && IsYuy2OverUsb(withoutUsbYuy2Rule))
            {
                notes.Add($"skipping YUY2 {withoutUsbYuy2Rule.Width}x{withoutUsbYuy2Rule.Height}" +
                          $"@{Fps(withoutUsbYuy2Rule):0.##}: needs " +
                          $"{Area(withoutUsbYuy2Rule) * 2.0 * Fps(withoutUsbYuy2Rule) / 1_000_000.0:0} MB/s, " +
                          $"more than USB 3.0 carries ({MaxUsbIsochronousBytesPerSecond / 1_000_000.0:0} MB/s)");
            }
        }
        if (notes.Count > 0) exclusionNote = string.Join("; ", notes);
        return picked;
    }

    /// <summary>
    /// One-line summary of the distinct pixel formats a camera offers across its full
    /// candidate list (its largest mode and peak frame rate per subtype), for logging what
    /// was actually available independent of what was picked.
    /// </summary>
    public static string Summarize(IEnumerable<VideoEncodingProperties> candidates)
    {
        // Subtypes are grouped ignoring case, and a null subtype is listed as "<null>".
        var bySubtype = candidates.GroupBy(p => p.Subtype ?? "<null>", StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var biggest = g.OrderByDescending(Area).ThenByDescending(Fps).First();
                return $"{g.Key}: {g.Count()} modes, up to {biggest.Width}x{biggest.Height}@{Fps(biggest):0.##}";
            });
        var summary = string.Join("; ", bySubtype);
        return summary.Length > 0 ? summary : "<none>";
    }

    /// <summary>
    /// A short human-readable explanation for <paramref name="picked"/>'s pixel subtype out of
    /// what <paramref name="candidates"/> offered at that same mode, so a log shows whether
    /// another subtype was never offered at that mode or was offered but ranked lower.
    /// </summary>
    public static string ExplainSubtype(
        VideoEncodingProperties picked,
        IEnumerable<VideoEncodingProperties> candidates)
    {
        // Counts as the same mode: the same size and the same nominal rate with a different
        // subtype.
        var otherSubtypesAtMode = candidates
            .Where(p => p.Width == picked.Width && p.Height == picked.Height
                        && NominalFps(p) == NominalFps(picked) && !IsSubtype(p, picked.Subtype ?? ""))
            .Select(p => p.Subtype ?? "<null>")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var nv12OverBudgetAtMode = otherSubtypesAtMode.Contains(Nv12, StringComparer.OrdinalIgnoreCase);

        // The cases follow SubtypeRank's values 0 to 4.
        var reason = SubtypeRank(picked) switch
        {
            0 => "NV12 within the bandwidth budget",
            1 => nv12OverBudgetAtMode
                ? $"MJPG: {Nv12} at this mode is over the bandwidth budget"
                : $"MJPG: no {Nv12} at this mode",
            2 => $"{Nv12} over the bandwidth budget, but no usable MJPG at this mode",
            3 => $"{Yuy2}: no usable {Nv12} or MJPG at this mode",
            _ => $"no {Nv12}, MJPG or {Yuy2} at this mode",
        };
        return otherSubtypesAtMode.Count > 0
            ? $"{reason}; also offered at this mode: {string.Join(", ", otherSubtypesAtMode)}"
            : $"{reason}; the only subtype at this mode";
    }

    /// <summary>
    /// Subtype ranking within a chosen resolution/frame-rate tier, lower is better: NV12 whose
    /// estimated payload (1.5 bytes per pixel x frame rate) stays within
    /// <see cref="MaxPreferredNv12BytesPerSecond"/>, then MJPG, then NV12 above that budget,
    /// then YUY2, then anything else.
    /// </summary>
    private static int SubtypeRank(VideoEncodingProperties p)
    {
        // Worked example: 1920x1080 NV12 at 30 fps needs 2,073,600 x 1.5 x 30 = 93,312,000 B/s,
        // which is within budget, so it ranks 0. At 60 fps it needs 186,624,000 B/s and ranks 2.
        if (IsSubtype(p, Nv12))
            return Area(p) * 1.5 * Fps(p) <= MaxPreferredNv12BytesPerSecond ? 0 : 2;
        if (IsSubtype(p, Mjpg)) return 1;
        if (IsSubtype(p, Yuy2)) return 3;
        return 4;
    }

    // USB cameras have device interface paths that start with \\?\USB#.
    private static bool IsUsbCamera(string? cameraId)
        => cameraId?.StartsWith(@"\\?\USB#", StringComparison.OrdinalIgnoreCase) == true;

    // YUY2 is uncompressed at 2 bytes per pixel; its payload is the mode's area x frame rate x 2.
    private static bool IsYuy2OverUsb(VideoEncodingProperties p)
        => IsSubtype(p, Yuy2) && Area(p) * 2.0 * Fps(p) > MaxUsbIsochronousBytesPerSecond;

    private static bool IsSubtype(VideoEncodingProperties p, string subtype)
        => string.Equals(p.Subtype, subtype, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Widening to long before multiplying keeps the product from wrapping, since the dimensions
    /// are uint.
    /// </summary>
    private static long Area(VideoEncodingProperties p) => (long)p.Width * p.Height;

    /// <summary>
    /// A null subtype is neither braced nor listed, so it counts as raw video.
    /// </summary>
    private static bool IsEncodedVideo(VideoEncodingProperties p)
        => IsEncodedOrUnknownSubtype(p.Subtype);

    /// <summary>
    /// The subtype check <see cref="IsEncodedVideo"/> applies, exposed for unit tests: H264,
    /// HEVC, H265, and any <c>{...}</c>-subtype (an unregistered GUID) that can't be
    /// identified as raw video.
    /// </summary>
    internal static bool IsEncodedOrUnknownSubtype(string? subtype)
        => subtype?.StartsWith('{') == true
           || EncodedVideoSubtypes.Any(s => string.Equals(s, subtype, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Compared ignoring case, and both HEVC spellings are listed.
    /// </summary>
    private static readonly string[] EncodedVideoSubtypes =
    [
        "H264", "HEVC", "H265",
    ];

    /// <summary>
    /// <see cref="Fps"/> rounded to the nearest whole number, so that rates such as 30.01 fps
    /// and 30.0 fps compare as equally fast.
    /// </summary>
    private static double NominalFps(VideoEncodingProperties p) => Math.Round(Fps(p));

    /// <summary>
    /// Frames per second from <see cref="VideoEncodingProperties.FrameRate"/>, keeping
    /// fractional rates such as 29.97 fps. A zero denominator is treated as 1.
    /// </summary>
    public static double Fps(VideoEncodingProperties p)
    {
        // A zero numerator gives 0 fps, which the MinFps filter then drops. For example,
        // 30000/1001 gives 29.97.
        var denominator = Math.Max(p.FrameRate.Denominator, 1u);
        return p.FrameRate.Numerator / (double)denominator;
    }
}
