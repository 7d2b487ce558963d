using System;

namespace RecordKit;

/// <summary>
/// Payload for <see cref="RKAVRecorder.RecordingAborted"/>.
/// </summary>
public sealed class RecordingAbortedEventArgs : EventArgs
{
    /// <summary>Categorized reason — see <see cref="AbortReason"/>.</summary>
    public AbortReason Reason { get; }

    /// <summary>The original error. <see langword="null"/> when the abort was not exception-driven (e.g. <see cref="AbortReason.UserCancelled"/>).</summary>
    public Exception? Exception { get; }

    /// <summary>A short human-readable summary suitable for surfacing to end users (e.g. in a snackbar).</summary>
    public string Message { get; }

    /// <summary>
    /// The underlying Win32 HRESULT, when the abort traced to one (e.g. sharing violation = <c>0x80070020</c>).
    /// <see langword="null"/> for non-HRESULT failures (cancellation, watchdog timeout, pre-start config rejection).
    /// </summary>
    public int? HResult { get; }

    /// <summary>Initializes a new instance of the <see cref="RecordingAbortedEventArgs"/>.</summary>
    public RecordingAbortedEventArgs(AbortReason reason, Exception? exception, string message, int? hresult = null)
    {
        Reason = reason;
        // Null for aborts that are not exception-driven. Handlers must check it before reading its
        // message or HResult.
        Exception = exception;
        Message = message;
        // Stored exactly as passed rather than read from Exception, so it stays null for
        // cancellation or timeout even when an Exception is attached.
        HResult = hresult;
    }
}
