namespace RecordKit.Recorders.Screen;

/// <summary>
/// Form in which ScreenFrameSource hands frames to the encoder.
/// </summary>
internal enum ScreenOutputFormat
{
    /// <summary>Tightly packed BGRA bytes from the frame pool.</summary>
    Bgra,
    /// <summary>An NV12 GPU surface wrapped in an IMFSample.</summary>
    Nv12,
    /// <summary>NV12 read back into a memory-buffer IMFSample.</summary>
    Nv12Cpu,
}
