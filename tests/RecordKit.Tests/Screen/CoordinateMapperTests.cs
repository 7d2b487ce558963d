using Microsoft.Extensions.Logging.Abstractions;
using RecordKit.Internal.Input;
using RecordKit.Internal.Interop;

namespace RecordKit.Tests.Screen;

public class CoordinateMapperTests
{
    private const nint Hwnd = 0x1234;

    [Theory]
    [InlineData(100, 50, 0.0, 0.0, true)]
    [InlineData(900, 350, 1.0, 0.5, false)]
    [InlineData(60, 20, -0.05, -0.05, false)]
    public void DisplayMapperNormalisesWithinTheCrop(int x, int y, double nx, double ny, bool inside)
    {
        var p = new DisplayCoordinateMapper(100, 50, 800, 600).Map(x, y);

        Assert.Equal((nx, ny, inside), (Math.Round(p.NormX, 6), Math.Round(p.NormY, 6), p.Inside));
    }

    [Fact]
    public void WindowMapperLetterboxesTheVisibleFrameIntoTheVideo()
    {
        // 800x400 visible frame inside a window rect with 7 px resize borders, into 1280x720 video:
        // scaled 1.6x to 1280x640, with 40 px bars above and below.
        var probe = new FakeProbe
        {
            Window = Rect(93, 100, 907, 507),
            Frame = Rect(100, 100, 900, 500),
        };
        var mapper = new WindowCoordinateMapper(Hwnd, 1280, 720, probe, NullLogger.Instance);
        Assert.False(mapper.Map(500, 300).Inside);   // no inset measured yet

        Assert.True(mapper.RefreshInsets());

        Assert.Equal(new MappedPoint(0, 40 / 720.0, true), mapper.Map(100, 100));
        Assert.Equal(new MappedPoint(0.25, 200 / 720.0, true), mapper.Map(300, 200));
        Assert.Equal(new MappedPoint(0.5, 0.5, true), mapper.Map(500, 300));
        Assert.Equal(new MappedPoint(-0.0625, 360 / 720.0, false), mapper.Map(50, 300));

        // The window moves: geometry is read again on every event.
        probe.Window = Rect(293, 100, 1107, 507);
        Assert.Equal(new MappedPoint(0.5, 0.5, true), mapper.Map(700, 300));
    }

    [Fact]
    public void MaximisedWindowIsClippedToTheWorkArea()
    {
        // Maximised on a 1920x1080 monitor with a 40 px taskbar: the window overhangs by 8 px and
        // DWM's frame reaches 8 px under the taskbar; the content is the 1920x1040 work area.
        var probe = new FakeProbe
        {
            Maximized = true,
            Window = Rect(-8, -8, 1928, 1048),
            Frame = Rect(0, 0, 1920, 1048),
            WorkArea = Rect(0, 0, 1920, 1040),
        };
        var mapper = new WindowCoordinateMapper(Hwnd, 1920, 1040, probe, NullLogger.Instance);

        Assert.True(mapper.RefreshInsets());

        Assert.Equal(new MappedPoint(0, 0, true), mapper.Map(0, 0));
        Assert.Equal(new MappedPoint(0.5, 0.5, true), mapper.Map(960, 520));
        Assert.Equal(new MappedPoint(0.5, 1045 / 1040.0, false), mapper.Map(960, 1045));   // on the taskbar
    }

    [Fact]
    public void FirstRefreshAfterMaximisingUsesTheMaximisedInset()
    {
        var probe = new FakeProbe
        {
            Window = Rect(93, 100, 907, 507),
            Frame = Rect(100, 100, 900, 500),
        };
        var mapper = new WindowCoordinateMapper(Hwnd, 1920, 1040, probe, NullLogger.Instance);
        Assert.True(mapper.RefreshInsets());

        // Maximised as above: one refresh measures the maximised inset and mapping uses it.
        probe.Maximized = true;
        probe.Window = Rect(-8, -8, 1928, 1048);
        probe.Frame = Rect(0, 0, 1920, 1048);
        probe.WorkArea = Rect(0, 0, 1920, 1040);
        Assert.True(mapper.RefreshInsets());

        Assert.Equal(new MappedPoint(0.5, 0.5, true), mapper.Map(960, 520));
    }

    private static RECT Rect(int left, int top, int right, int bottom)
        => new() { Left = left, Top = top, Right = right, Bottom = bottom };

    private sealed class FakeProbe : IWindowGeometryProbe
    {
        public bool Maximized { get; set; }
        public RECT Window { get; set; }
        public RECT Frame { get; set; }
        public RECT? WorkArea { get; set; }

        public bool IsMinimized(nint hwnd) => false;
        public bool IsMaximized(nint hwnd) => Maximized;
        public int GetWindowRect(nint hwnd, out RECT rect) { rect = Window; return 0; }
        public int GetExtendedFrameBounds(nint hwnd, out RECT bounds) { bounds = Frame; return 0; }

        public bool TryGetMonitorWorkArea(nint hwnd, out RECT workArea)
        {
            workArea = WorkArea ?? default;
            return WorkArea.HasValue;
        }
    }
}
