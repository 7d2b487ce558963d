using RecordKit.Recorders.Camera;

namespace RecordKit.Tests.Camera;

public class DegradationEscalatorTests
{
    [Fact]
    public void Escalates_once_past_the_delay_and_clears_once_when_delivery_resumes()
    {
        var timeout = TimeSpan.FromSeconds(5);
        var escalator = default(DegradationEscalator);

        Assert.Equal(EscalationChange.None, escalator.Observe(TimeSpan.FromSeconds(1), timeout));
        // Past the gap timeout but still inside the recovery window.
        Assert.Equal(EscalationChange.None, escalator.Observe(timeout + DegradationEscalator.EscalationDelay, timeout));
        Assert.Equal(EscalationChange.Escalated, escalator.Observe(TimeSpan.FromSeconds(21), timeout));
        Assert.Equal(EscalationChange.None, escalator.Observe(TimeSpan.FromSeconds(30), timeout));
        Assert.True(escalator.HasEscalated);

        Assert.Equal(EscalationChange.Cleared, escalator.Observe(TimeSpan.FromSeconds(1), timeout));
        Assert.Equal(EscalationChange.None, escalator.Observe(TimeSpan.FromSeconds(1), timeout));
        Assert.Equal(EscalationChange.Escalated, escalator.Observe(TimeSpan.FromSeconds(21), timeout));
    }
}
