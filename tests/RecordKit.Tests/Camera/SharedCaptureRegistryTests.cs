using RecordKit.Recorders.Camera;

namespace RecordKit.Tests.Camera;

public class SharedCaptureRegistryTests
{
    private sealed class Capture;

    private int _builds;
    private int _stops;

    private Capture Build()
    {
        Interlocked.Increment(ref _builds);
        return new Capture();
    }

    private SharedCaptureRegistry<Capture> NewRegistry(Action<Capture>? stop = null) =>
        new(stop ?? (_ => Interlocked.Increment(ref _stops)), stopTimeout: TimeSpan.FromSeconds(5));

    [Fact]
    public async Task Joined_users_share_one_capture_torn_down_once_after_the_last_release()
    {
        var registry = NewRegistry();

        var first = await registry.AcquireAsync("cam", Build);
        var second = await registry.AcquireAsync("CAM", Build);

        Assert.False(first.Joined);
        Assert.True(second.Joined);
        Assert.Same(first.Capture, second.Capture);
        Assert.Equal(1, _builds);
        Assert.Equal(2, registry.UsersOf("cam"));

        Assert.True(await first.ReleaseAsync());
        Assert.Equal(0, _stops);
        Assert.True(await second.ReleaseAsync());
        Assert.True(await second.ReleaseAsync());
        Assert.Equal(1, _stops);
        Assert.Equal(0, registry.UsersOf("cam"));
    }

    [Fact]
    public async Task Unhealthy_capture_is_not_joined()
    {
        var registry = NewRegistry();
        var first = await registry.AcquireAsync("cam", Build);

        var acquiring = registry.AcquireAsync("cam", Build, isHealthy: _ => false);
        await first.ReleaseAsync();
        var second = await acquiring;

        Assert.False(second.Joined);
        Assert.NotSame(first.Capture, second.Capture);
    }

    [Fact]
    public async Task Unhealthy_capture_still_held_is_torn_down_before_the_new_build()
    {
        var registry = NewRegistry();
        var first = await registry.AcquireAsync("cam", Build);

        var next = registry.AcquireAsync("cam", Build, isHealthy: _ => false);
        await Task.Delay(200);
        Assert.Equal(1, _builds);

        Assert.True(await first.ReleaseAsync());
        await next;
        Assert.Equal(1, _stops);
        Assert.Equal(2, _builds);
    }

    [Fact]
    public async Task Failed_build_is_retried_by_the_next_acquirer()
    {
        var registry = NewRegistry();

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            registry.AcquireAsync("cam", () => throw new InvalidOperationException("no device")));
        var lease = await registry.AcquireAsync("cam", Build);

        Assert.False(lease.Joined);
        Assert.Equal(1, _builds);
        Assert.Equal(1, registry.UsersOf("cam"));
    }

    [Fact]
    public async Task New_build_waits_for_the_teardown_in_flight()
    {
        var teardownMayFinish = new ManualResetEventSlim();
        var registry = NewRegistry(_ => teardownMayFinish.Wait());
        var old = await registry.AcquireAsync("cam", Build);
        var releasing = old.ReleaseAsync();

        var next = registry.AcquireAsync("cam", Build);
        await Task.Delay(200);
        Assert.Equal(1, _builds);

        teardownMayFinish.Set();
        await next;
        Assert.Equal(2, _builds);
        Assert.True(await releasing);
    }
}
