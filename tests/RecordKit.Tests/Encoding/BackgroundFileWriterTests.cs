using Microsoft.Extensions.Logging.Abstractions;
using RecordKit.Internal;

namespace RecordKit.Tests.Encoding;

public class BackgroundFileWriterTests
{
    [Fact]
    public void AWriteThatFailsDuringTheDrainIsReported()
    {
        using var gate = new ManualResetEventSlim();
        var failures = new List<BackgroundFileWriter.WriteFailure>();
        using var writer = new BackgroundFileWriter(NullLogger.Instance, onWriteFailed: failures.Add,
            writeFile: (_, _) => { gate.Wait(); throw new UnauthorizedAccessException(); });

        writer.Enqueue("last.m4s", [1]);
        writer.CompleteAdding(); // the drain has begun before the write fails
        gate.Set();
        writer.DrainAndStop();

        Assert.Equal("last.m4s", Assert.Single(failures).Path);
    }

    [Fact]
    public void DisposeDuringASlowWriteLeavesTheQueueToTheThread()
    {
        using var started = new ManualResetEventSlim();
        using var gate = new ManualResetEventSlim();
        using var written = new CountdownEvent(2);
        var writer = new BackgroundFileWriter(NullLogger.Instance, onFileWritten: _ => written.Signal(),
            writeFile: (_, _) => { started.Set(); gate.Wait(); });

        writer.Enqueue("a.m4s", [1]);
        writer.Enqueue("b.m4s", [2]);
        started.Wait();
        writer.Dispose(); // returns once its join times out, the first write still running
        gate.Set();

        Assert.True(written.Wait(TimeSpan.FromSeconds(5)));
    }
}
