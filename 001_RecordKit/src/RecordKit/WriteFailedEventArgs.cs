using System;

namespace RecordKit;

/// <summary>
/// Payload for <see cref="RKAVRecorder.WriteFailed"/>. Raised on every sink-write failure — caller
/// can route it into a dev-mode-gated diagnostics sink. Independent of <see cref="RKAVRecorder.RecordingAborted"/>
/// (which is the terminal end-user path).
/// </summary>
public sealed class WriteFailedEventArgs : EventArgs
{
    /// <summary>Initializes a new instance of the <see cref="WriteFailedEventArgs"/>.</summary>
    /// <param name="path">Output file path the writer was pointing at. May be empty if the writer's <c>Path</c> accessor threw.</param>
    /// <param name="exception">The original exception thrown by <c>sink.Write</c>.</param>
    /// <param name="isDiskFull">Whether the HRESULT matched <c>STG_E_MEDIUMFULL</c> or <c>ERROR_DISK_FULL</c>.</param>
    public WriteFailedEventArgs(string path, Exception exception, bool isDiskFull)
    {
        // An empty string, never null, marks that the writer's Path accessor threw. Handlers
        // should test for empty before using it as a file path.
        Path = path;
        Exception = exception;
        // Stored as passed by the raiser, which classified the HRESULT. Handlers can branch on
        // disk-full without re-parsing Exception.HResult themselves.
        IsDiskFull = isDiskFull;
    }

    /// <summary>The output file path the writer was pointing at when the failure occurred. Empty when the writer's <c>Path</c> accessor itself threw.</summary>
    public string Path { get; }

    /// <summary>The original exception thrown by the sink. Inspect its message and HResult for maintainer triage.</summary>
    public Exception Exception { get; }

    /// <summary>Whether the failure was specifically <c>STG_E_MEDIUMFULL</c> or <c>ERROR_DISK_FULL</c>.</summary>
    public bool IsDiskFull { get; }
}
