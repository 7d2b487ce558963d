namespace RecordKit.Recorders.Screen;

/// <summary>
/// Thrown when a capture-processing call fails.
/// </summary>
internal sealed class CaptureProcessingException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so handlers catching that type also catch this.
    /// </summary>
    public CaptureProcessingException(string message, Exception? inner = null) : base(message, inner) { }
}
