using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;

namespace RecordKit.Sources.Internal;

internal static class DispatcherExtensions
{
    /// <summary>
    /// Queues <paramref name="action"/> on the dispatcher; an exception it throws is logged, never propagated.
    /// </summary>
    public static void MarshalAndRun(this DispatcherQueue dispatcher, ILogger logger, string context, Action action)
    {
        bool queued = dispatcher.TryEnqueue(() =>
        {
            try { action(); }
            catch (Exception ex) { logger.LogWarning(ex, "{Context} threw", context); }
        });
        if (!queued)
            logger.LogWarning("{Context}: DispatcherQueue.TryEnqueue returned false; action dropped", context);
    }

    /// <summary>
    /// Runs <paramref name="action"/> on the owner's thread and waits for it: inline when there is no owner
    /// or the caller is already on its thread. Exceptions are logged, never rethrown.
    /// </summary>
    public static void RunOnOwnerThreadAndWait(DispatcherQueue? owner, ILogger logger, string context, Action action)
    {
        if (owner is null || owner.HasThreadAccess)
        {
            try { action(); }
            catch (Exception ex) { logger.LogWarning(ex, "{Context} threw", context); }
            return;
        }

        using var done = new ManualResetEventSlim();
        bool queued = owner.TryEnqueue(() =>
        {
            try { action(); }
            catch (Exception ex) { logger.LogWarning(ex, "{Context} threw", context); }
            finally { done.Set(); }
        });
        if (!queued)
        {
            logger.LogWarning("{Context}: DispatcherQueue.TryEnqueue returned false; action not run", context);
            return;
        }
        done.Wait();
    }
}
