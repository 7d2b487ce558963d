using System.Diagnostics;
using RecordKit.Recorders.Screen;

namespace RecordKit.Tests.Screen;

public class FrameRepeaterTests
{
    private static readonly TimeSpan Period = TimeSpan.FromMilliseconds(200);

    [Fact]
    public void RepeatsTheHeldFrameUntilTheNextOneAndReleasesWhatItDrops()
    {
        var sent = new List<(string Item, TimeSpan Time, bool Repeat)>();
        var released = new List<string>();
        using var secondRepeat = new ManualResetEventSlim();
        List<(string Item, TimeSpan Time, bool Repeat)> Sent() { lock (sent) return [.. sent]; }
        var repeater = new FrameRepeater<string>(Period)
        {
            Handler = (item, time, repeat) =>
            {
                lock (sent)
                {
                    sent.Add((item, time, repeat));
                    if (sent.Count == 3) secondRepeat.Set();
                }
            },
            Release = item => { lock (released) released.Add(item); },
        };

        var t0 = Stopwatch.GetElapsedTime(0);
        repeater.Append("a", t0);
        Assert.True(secondRepeat.Wait(TimeSpan.FromSeconds(10)));

        // The next real frame, captured a quarter period before it arrives.
        var t1 = Stopwatch.GetElapsedTime(0) - Period / 4;
        repeater.Append("b", t1);
        lock (released) Assert.Equal(new[] { "a" }, released);
        WaitUntil(() => Sent().Any(s => s.Item == "b" && s.Repeat));
        repeater.Dispose();
        repeater.Append("c", Stopwatch.GetElapsedTime(0));
        int countAtDispose = Sent().Count;
        Thread.Sleep(2 * Period);

        var all = Sent();
        Assert.Equal(countAtDispose, all.Count);
        Assert.Equal(new[] { "a", "b" }, all.Select(s => s.Item).Distinct());
        foreach (var (item, start) in new[] { ("a", t0), ("b", t1) })
        {
            var run = all.Where(s => s.Item == item).ToList();
            Assert.Equal((item, start, false), run[0]);
            for (int k = 1; k < run.Count; k++)
                Assert.Equal((item, start + k * Period, true), run[k]);
        }
        // No repeat of "a" at or past "b"'s time.
        for (int i = 1; i < all.Count; i++)
            Assert.True(all[i].Time > all[i - 1].Time, $"{all[i]} after {all[i - 1]}");
        lock (released) Assert.Equal(new[] { "a", "b", "c" }, released);
    }

    private static void WaitUntil(Func<bool> condition)
    {
        var waited = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(10), "timed out");
            Thread.Sleep(5);
        }
    }
}
