namespace RecordKit.Recorders.Camera;

/// <summary>
/// State machine for the capture-degradation escalation: turns a repeatedly observed delivery gap into a
/// single edge. The warning fires when the gap has persisted <see cref="EscalationDelay"/> beyond the gap
/// timeout, and the clear fires once when delivery resumes.
/// </summary>
internal struct DegradationEscalator
{
    // How long the delivery gap must persist beyond the gap timeout before it is reported as degradation.
    internal static readonly TimeSpan EscalationDelay = TimeSpan.FromSeconds(15);

    private bool _escalated;

    internal readonly bool HasEscalated => _escalated;

    internal EscalationChange Observe(TimeSpan gap, TimeSpan gapTimeout)
    {
        // Clearing is also an edge. It is reported once, on the first observation after an
        // escalation, and never repeated.
        if (gap <= gapTimeout)
        {
            if (!_escalated)
                return EscalationChange.None;

            _escalated = false;
            return EscalationChange.Cleared;
        }

        // With a 2 s timeout, escalation fires on the first gap above 17 s. It stays silent until
        // the gap drops back.
        if (_escalated || gap <= gapTimeout + EscalationDelay)
            return EscalationChange.None;

        _escalated = true;
        return EscalationChange.Escalated;
    }
}
