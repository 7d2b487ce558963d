namespace RecordKit.Recorders.Camera;

/// <summary>The edge a <see cref="DegradationEscalator"/> observation produced, if any.</summary>
internal enum EscalationChange
{
    None,
    Escalated,
    Cleared,
}
