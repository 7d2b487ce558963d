using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging.Abstractions;
using RecordKit.Sources;

namespace RecordKit.Tests.Sources;

public sealed class CameraCapabilitiesTests
{
    private static readonly VideoFormat Hd = new(1280, 720, "NV12", 30, 1);

    private readonly Dictionary<string, RKCamera> _all = [];
    private readonly ObservableCollection<RKCamera> _current = [];
    private readonly TestProber _prober = new();
    private readonly CameraCapabilities _capabilities;

    public CameraCapabilitiesTests()
    {
        _capabilities = new CameraCapabilities(new RKSource<string, RKCamera>(_all, _current), _prober, NullLogger<CameraCapabilities>.Instance);
    }

    private RKCamera AddCamera(string id)
    {
        var camera = new RKCamera { Id = id, Availability = RKCameraAvailability.Available };
        _all[id] = camera;
        _current.Add(camera);
        return camera;
    }

    [Fact]
    public async Task Formats_AreCachedUntilTheCameraLeavesCurrent()
    {
        var camera = AddCamera("cam");

        Assert.Equal([Hd], await _capabilities.GetFormatsAsync("cam"));
        Assert.Equal([Hd], await _capabilities.GetFormatsAsync("cam"));
        Assert.Equal(1, _prober.Calls);

        _current.Remove(camera);
        _current.Add(camera);
        await _capabilities.GetFormatsAsync("cam");
        Assert.Equal(2, _prober.Calls);
    }

    [Fact]
    public async Task UnknownId_Throws_WithoutProbing()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => _capabilities.GetFormatsAsync("missing"));
        Assert.Equal(0, _prober.Calls);
    }

    [Fact]
    public async Task CameraInUse_MarksItInUseExclusive_AndLaterCallsRefuse()
    {
        var camera = AddCamera("cam");
        _prober.InUse = true;

        await Assert.ThrowsAsync<CameraInUseException>(() => _capabilities.GetFormatsAsync("cam"));
        Assert.Equal(RKCameraAvailability.InUseExclusive, camera.Availability);

        await Assert.ThrowsAsync<InvalidOperationException>(() => _capabilities.GetFormatsAsync("cam"));
        Assert.Equal(1, _prober.Calls);
    }

    private sealed class TestProber : IFormatProber
    {
        public int Calls;
        public bool InUse;

        public Task<IReadOnlyList<VideoFormat>> ProbeAsync(string deviceId, CancellationToken ct)
        {
            Calls++;
            return InUse
                ? Task.FromException<IReadOnlyList<VideoFormat>>(new CameraInUseException(deviceId, new Exception("held by another app")))
                : Task.FromResult<IReadOnlyList<VideoFormat>>([Hd]);
        }
    }
}
