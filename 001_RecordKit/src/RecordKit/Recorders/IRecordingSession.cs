namespace RecordKit.Recorders;

/// <summary>Marks the per-source recording sessions (camera, screen).</summary>
internal interface IRecordingSession
{
}
