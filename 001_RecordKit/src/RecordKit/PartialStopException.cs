using System;
using System.Collections.Generic;

namespace RecordKit;

/// <summary>
/// Thrown by <see cref="RKAVRecorder.StopAsync"/> when one or more sink slots raised on flush/dispose
/// but at least one slot already has on-disk content. MediaFoundation's <c>IMFSinkWriter.Finalize</c>
/// returns success even when the MP4 mux is unreadable, so a nominally-successful StopAsync may
/// still not be playable. Callers should surface this to the user rather than blindly trusting
/// the returned <see cref="RKBasicRecorder.Result"/>.
/// </summary>
/// <remarks>
/// <para>
/// When EVERY slot failed to flush, StopAsync throws the bare <see cref="AggregateException"/> instead
/// (no partial output); <see cref="PartialStopException"/> is reserved for the case where at least
/// one slot produced decodable content but another raised during close.
/// </para>
/// <para>
/// If IFileDeleter cleanup is also enabled (the default once the app service is wired), the
/// <see cref="PartialResult"/> paths returned here will already have been deleted — they are
/// preserved on the exception for diagnostic context only, not for direct use.
/// </para>
/// </remarks>
public sealed class PartialStopException : Exception
{
    /// <summary>The recording result captured at the moment of stop. Paths may already have been deleted by IFileDeleter — do NOT rely on their existence.</summary>
    public RKBasicRecorder.Result PartialResult { get; }

    /// <summary>Per-slot exceptions that occurred during flush/dispose. Always non-empty.</summary>
    public IReadOnlyList<Exception> Errors { get; }

    /// <summary>Initializes a new instance of the <see cref="PartialStopException"/>.</summary>
    public PartialStopException(RKBasicRecorder.Result result, IReadOnlyList<Exception> errors)
        : base($"Recording stopped with {errors.Count} error(s)")
    {
        // The result is stored as given. Its paths may already be deleted, so they serve as
        // diagnostic context only and should not be reopened.
        PartialResult = result;
        // The list reference is stored, not copied, so later changes to the caller's list show
        // through Errors. The message counts it at construction time.
        Errors = errors;
    }
}
