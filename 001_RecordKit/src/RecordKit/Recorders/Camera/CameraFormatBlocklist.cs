using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace RecordKit.Recorders.Camera;

/// <summary>
/// Policy for the MJPG failure blocklist: which failures count against a format, and what to do about them.
///
/// <para>The whole decision — "does this failure mean the format is bad", "block or just strike", "was the
/// block wrong" — works on plain values, so it is testable without a capture device.</para>
/// </summary>
internal static class CameraFormatBlocklist
{
    /// <summary>The one format we block.</summary>
    public const string Mjpg = "MJPG";

    /// <summary>How many zero-frame failures it takes before the format is blocked — so one flaky connect or a
    /// busy attempt doesn't quietly break a camera for the rest of the session.</summary>
    public const int StrikesToBlock = 2;

    /// <summary>What to do about a finished capture attempt, given what it cost.</summary>
    public static FormatFailureVerdict JudgeFailure(
        string? subtype, long framesDelivered, uint code, string? message, bool mjpgBlocked)
    {
        // A failure that delivered frames, or ended with 0xC00D3EA2, says nothing about the format. Busy or
        // denied errors don't either — except 0xC00D36B4, which is still counted.
        if (subtype is null || framesDelivered != 0 || code == CameraFailureCodes.DeviceLost) return FormatFailureVerdict.None;
        if (code != CameraFailureCodes.InvalidMediaType && CameraFailureCodes.IsBusyOrDenied(code, message)) return FormatFailureVerdict.None;

        // An MJPG failure counts against MJPG unless it is blocked already; another format failing while MJPG
        // is blocked shows MJPG wasn't the cause, so the block is lifted.
        return subtype.Equals(Mjpg, StringComparison.OrdinalIgnoreCase)
            ? (mjpgBlocked ? FormatFailureVerdict.None : FormatFailureVerdict.Block)
            : (mjpgBlocked ? FormatFailureVerdict.Unblock : FormatFailureVerdict.None);
    }

    /// <summary>
    /// Turns a verdict into what happened to the camera: records strikes and blocks on a fail, clears them on
    /// an unblock.
    /// </summary>
    public static (FormatFailureOutcome Outcome, int Strike) Apply(string cameraId, FormatFailureVerdict verdict, string reason)
    {
        ArgumentException.ThrowIfNullOrEmpty(cameraId);
        lock (Gate)
        {
            switch (verdict)
            {
                case FormatFailureVerdict.Block when IsBlocked(cameraId, Mjpg):
                    return (FormatFailureOutcome.None, 0);
                case FormatFailureVerdict.Block:
                {
                    var strike = Strikes.GetValueOrDefault(cameraId) + 1;
                    if (strike >= StrikesToBlock)
                    {
                        Strikes.Remove(cameraId);
                        Block(cameraId, Mjpg, reason);
                        return (FormatFailureOutcome.Blocked, strike);
                    }
                    Strikes[cameraId] = strike;
                    return (FormatFailureOutcome.Strike, strike);
                }
                case FormatFailureVerdict.Unblock:
                    // Strikes describe the current failure run — an unblock ends it either way.
                    Strikes.Remove(cameraId);
                    return Unblock(cameraId, Mjpg) ? (FormatFailureOutcome.Unblocked, 0) : (FormatFailureOutcome.None, 0);
                default:
                    // Not evidence: leave the strikes standing but change nothing.
                    return (FormatFailureOutcome.None, Strikes.GetValueOrDefault(cameraId));
            }
        }
    }

    /// <summary>
    /// Judges a concluded failure AND applies the verdict, logging what it did to the camera.
    /// </summary>
    public static FormatFailureOutcome JudgeAndApply(
        ILogger logger, string cameraId, string cameraName, string? subtype,
        long framesDelivered, uint code, string? message, string capturePath)
    {
        var verdict = JudgeFailure(subtype, framesDelivered, code, message, IsBlocked(cameraId, Mjpg));
        var (outcome, strike) = Apply(
            cameraId,
            verdict,
            $"{capturePath} failed with no frames, 0x{code:X8}");

        switch (outcome)
        {
            case FormatFailureOutcome.Strike:
                logger.LogInformation(
                    "{Subtype} failed with no frames on {Camera} (0x{Code:X8}, {Path}) — strike {Strike} of {StrikesToBlock}",
                    subtype, cameraName, code, capturePath, strike, StrikesToBlock);
                break;
            case FormatFailureOutcome.Blocked:
                logger.LogWarning(
                    "{Subtype} failed with no frames on {Camera} (0x{Code:X8}, {Path}) — strike {Strike} of {StrikesToBlock}: excluding it for this camera this session; the next attempt will use an uncompressed format",
                    subtype, cameraName, code, capturePath, strike, StrikesToBlock);
                break;
            case FormatFailureOutcome.Unblocked:
                logger.LogInformation(
                    "{Subtype} also failed with no frames on {Camera} (0x{Code:X8}, {Path}) — MJPG wasn't the cause; no longer excluding it",
                    subtype, cameraName, code, capturePath);
                break;
        }
        return outcome;
    }

    /// <summary>
    /// A frame arrived for this camera, so the current failure run is over and its strikes are cleared.
    /// Kept deliberately minimal: the per-frame call into this must stay a lock and a dictionary probe.
    /// </summary>
    public static void RecordFramesDelivered(string cameraId)
    {
        if (string.IsNullOrEmpty(cameraId)) return;
        lock (Gate) Strikes.Remove(cameraId);
    }

    /// <summary>
    /// A first frame arrived on a camera that was just judged silent — so that judgment was wrong and is undone.
    /// </summary>
    /// <remarks>
    /// <b>Strikes are cleared for the camera whatever the outcome</b>: the frame proves delivery works, and a
    /// stale count would let the very next frameless attempt put the camera one strike from "blocked".
    /// </remarks>
    public static void RevertSilentVerdict(ILogger logger, string cameraId, string cameraName, FormatFailureOutcome outcome, string capturePath)
    {
        if (string.IsNullOrEmpty(cameraId)) return;
        lock (Gate)
        {
            Strikes.Remove(cameraId);
            switch (outcome)
            {
                case FormatFailureOutcome.Blocked:
                    Unblock(cameraId, Mjpg);
                    break;
                case FormatFailureOutcome.Unblocked:
                    Block(cameraId, Mjpg, capturePath + ": block restored after a late first frame");
                    break;
            }
        }
        if (outcome != FormatFailureOutcome.None)
            logger.LogInformation(
                "A first frame arrived on {Camera} ({Path}) right after it was judged silent — undid that verdict ({Outcome})",
                cameraName, capturePath, outcome);
    }

    // Whole-process state, shared by every capture.
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Dictionary<string, string>> Blocked = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, int> Strikes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Blocks <paramref name="subtype"/> for <paramref name="cameraId"/> for the rest of the session.
    /// Returns whether it wasn't blocked already.
    /// </summary>
    public static bool Block(string cameraId, string subtype, string reason)
    {
        ArgumentException.ThrowIfNullOrEmpty(cameraId);
        ArgumentException.ThrowIfNullOrEmpty(subtype);
        lock (Gate)
        {
            if (!Blocked.TryGetValue(cameraId, out var perCamera))
            {
                perCamera = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Blocked[cameraId] = perCamera;
            }
            return perCamera.TryAdd(subtype, reason);
        }
    }

    /// <summary>Lifts the block. Returns whether there was a block to lift.</summary>
    public static bool Unblock(string cameraId, string subtype)
    {
        ArgumentException.ThrowIfNullOrEmpty(cameraId);
        ArgumentException.ThrowIfNullOrEmpty(subtype);
        lock (Gate)
        {
            if (!Blocked.TryGetValue(cameraId, out var perCamera) || !perCamera.Remove(subtype)) return false;
            if (perCamera.Count == 0) Blocked.Remove(cameraId);
            return true;
        }
    }

    public static bool IsBlocked(string cameraId, string subtype)
    {
        if (string.IsNullOrEmpty(cameraId)) return false;
        lock (Gate)
            return Blocked.TryGetValue(cameraId, out var perCamera) && perCamera.ContainsKey(subtype);
    }

    /// <summary>Zero-frame failures in the current failure run — counted toward the block.</summary>
    public static int StrikeCount(string cameraId)
    {
        if (string.IsNullOrEmpty(cameraId)) return 0;
        lock (Gate)
            return Strikes.GetValueOrDefault(cameraId);
    }

    /// <summary>The formats currently blocked for the camera, for diagnostics.</summary>
    public static IReadOnlyCollection<string> BlockedSubtypes(string cameraId)
    {
        if (string.IsNullOrEmpty(cameraId)) return [];
        lock (Gate)
            return Blocked.TryGetValue(cameraId, out var perCamera) ? perCamera.Keys.ToArray() : [];
    }

    /// <summary>The blocklist rendered for a log line — empty when nothing is blocked for the camera.</summary>
    public static string Describe(string cameraId)
    {
        if (string.IsNullOrEmpty(cameraId)) return "";
        lock (Gate)
            return Blocked.TryGetValue(cameraId, out var perCamera)
                ? string.Join("; ", perCamera.Select(kv => $"{kv.Key} ({kv.Value})"))
                : "";
    }
}
