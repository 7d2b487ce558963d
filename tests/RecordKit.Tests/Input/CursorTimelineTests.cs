using RecordKit.Internal;
using RecordKit.Internal.Input;

namespace RecordKit.Tests.Input;

public class CursorTimelineTests
{
    [Fact]
    public void KeepsCursorTypeChangesAndSelectsByHalfOpenRange()
    {
        var timeline = new CursorTimeline();
        timeline.Capture(0.0, 10, 10, new MappedPoint(0.1, 0.1, true), RKCursorType.Arrow, []);
        timeline.Capture(0.1, 20, 20, new MappedPoint(0.2, 0.2, true), RKCursorType.Arrow, []);
        timeline.Capture(0.2, 20, 20, new MappedPoint(0.2, 0.2, true), RKCursorType.IBeam, [RKInputModifier.Shift]);
        timeline.Capture(0.3, 20, 20, new MappedPoint(0.2, 0.2, true), RKCursorType.IBeam, []);
        timeline.Capture(0.4, 30, 30, new MappedPoint(1.5, 0.3, false), RKCursorType.Arrow, []);

        Assert.Equal(3, timeline.ObservationsBetween(double.NegativeInfinity, double.PositiveInfinity).Count);

        var observations = timeline.ObservationsBetween(0.0, 0.4);
        Assert.Equal(
            [(0.2, 0.2, 0.2, true, RKCursorType.IBeam, 1), (0.4, 1.5, 0.3, false, RKCursorType.Arrow, 0)],
            observations.Select(o => (o.TimeSeconds, o.NormX, o.NormY, o.Inside, o.CursorType, o.Modifiers.Length)));
    }
}
