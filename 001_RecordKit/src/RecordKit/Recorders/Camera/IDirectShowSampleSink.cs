namespace RecordKit.Recorders.Camera;

/// <summary>
/// Receives the samples of a <see cref="DirectShowCaptureGraph"/> on the grabber's callback thread.
/// <paramref name="buffer"/> is only valid during the call.
/// </summary>
internal interface IDirectShowSampleSink
{
    void OnSample(nint buffer, int length, long? sampleTicks, long arrivalTicks);
}
