namespace RecordKit.Recorders.Camera;

/// <summary>
/// Shares one running exclusive device capture per key among consecutive and concurrent consumers.
///
/// Acquirers that arrive while the capture is running share it, and the last one leaving starts teardown.
/// A new build for a key waits for any teardown still in flight for that key, so a second session is never
/// opened against a device that is still being uninitialized. Teardown is bounded by a timeout, because a
/// driver may never return from it.
///
/// Separate instances may be used for unrelated devices; <typeparamref name="TCapture"/> is the thing being shared.
/// </summary>
internal sealed class SharedCaptureRegistry<TCapture> where TCapture : class
{
    private readonly Action<TCapture> _stop;
    private readonly TimeSpan _stopTimeout;
    private readonly TimeSpan _buildTimeout;

    private readonly object _lock = new();
    // Every entry that has not finished tearing down. Two can coexist for a key — the new build waits for the
    // old one's teardown, and that teardown may outlive the wait.
    private readonly Dictionary<string, List<Entry>> _live = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Task> _stopped = new(StringComparer.OrdinalIgnoreCase);

    public SharedCaptureRegistry(Action<TCapture> stop, TimeSpan stopTimeout, TimeSpan? buildTimeout = null)
    {
        _stop = stop;
        _stopTimeout = stopTimeout;
        _buildTimeout = buildTimeout ?? Timeout.InfiniteTimeSpan;
    }

    /// <summary>
    /// Returns a shared instance built by <paramref name="build"/> on first use and stopped once the last
    /// holder releases it. A completed capture that fails <paramref name="isHealthy"/> is not joined; a new
    /// one is built instead, once the old one's holders have let it go and its teardown has settled.
    /// </summary>
    public async Task<Lease> AcquireAsync(string key, Func<TCapture> build, Func<TCapture, bool>? isHealthy = null)
    {
        Entry entry;
        bool joined;

        lock (_lock)
        {
            if (!_live.TryGetValue(key, out var live))
                _live[key] = live = new();

            // A build that failed or was cancelled is skipped: it is retired by its own continuation, and
            // handing it out would give every later acquirer the same failed build. A completed capture that
            // fails the health check is skipped too, so a stale capture gets replaced by a fresh one.
            var found = live.FindLast(e => !e.Build.IsFaulted && !e.Build.IsCanceled
                && (!e.Build.IsCompletedSuccessfully || isHealthy is null || isHealthy(e.Build.Result)));
            joined = found is not null;
            if (found is not null)
            {
                entry = found;
                entry.Users++;
            }
            else
            {
                entry = new Entry { Key = key, Users = 1 };
                // A capture that failed the health check still holds the device until its holders let it go,
                // so the new build waits for its teardown too.
                var closing = live.Where(e => e.Build.IsCompletedSuccessfully).Select(e => e.Closed.Task).ToList();
                if (_stopped.TryGetValue(key, out var stopped)) closing.Add(stopped);
                entry.Build = BuildAfterAsync(closing.Count > 0 ? Task.WhenAll(closing) : null, build);
                live.Add(entry);

                var watched = entry;
                // A build can fault after the last holder has already gone, and nobody else would observe it.
                _ = entry.Build.ContinueWith(_ =>
                {
                    lock (_lock)
                    {
                        if (watched.Users == 0) RetireLocked(watched);
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }

        try
        {
            var capture = await entry.Build.WaitAsync(_buildTimeout).ConfigureAwait(false);
            return new Lease(this, entry, capture, joined);
        }
        catch (TimeoutException) when (!entry.Build.IsCompleted)
        {
            // The build keeps running and this acquirer never receives it. Letting go here lets the device be
            // released once the build settles.
            _ = Release(entry);
            throw new TimeoutException($"Opening the camera took longer than {_buildTimeout.TotalSeconds:0.#} s.");
        }
        catch
        {
            // A build that failed or was cancelled has no lease to unwind it through, so its holder must let go here.
            _ = Release(entry);
            throw;
        }
    }

    /// <summary>Total holders of the live captures for <paramref name="key"/>; <c>0</c> when none is live.</summary>
    public int UsersOf(string key)
    {
        lock (_lock)
        {
            return _live.TryGetValue(key, out var live) ? live.Sum(e => e.Users) : 0;
        }
    }

    private async Task<TCapture> BuildAfterAsync(Task? stopped, Func<TCapture> build)
    {
        if (stopped is not null)
            await stopped.ConfigureAwait(false);
        return await Task.Run(build).ConfigureAwait(false);
    }

    private Task Release(Entry entry)
    {
        lock (_lock)
        {
            if (--entry.Users > 0 || !entry.Build.IsCompleted) return Task.CompletedTask;
            return RetireLocked(entry);
        }
    }

    /// <summary>
    /// Detaches <paramref name="entry"/> and starts its teardown on the thread pool, returning the teardown task.
    /// Does nothing if that has already happened.
    /// </summary>
    private Task RetireLocked(Entry entry)
    {
        if (entry.Retired) return Task.CompletedTask;
        entry.Retired = true;

        if (_live.TryGetValue(entry.Key, out var live))
        {
            if (live.Remove(entry) && live.Count == 0)
                _live.Remove(entry.Key);
        }

        // A build that failed or was cancelled never produced a capture to tear down, so there is nothing to wait for.
        if (!entry.Build.IsCompletedSuccessfully)
        {
            _ = entry.Build.Exception;
            return Task.CompletedTask;
        }

        var capture = entry.Build.Result;
        var stopping = Task.Run(() => { try { _stop(capture); } catch { } });
        // A driver that never returns is bounded rather than waited on forever — the wedged teardown stays
        // on the device, and a new build proceeds alongside it.
        var settled = Task.WhenAny(stopping, Task.Delay(_stopTimeout));
        _ = settled.ContinueWith(_ => entry.Closed.TrySetResult(), TaskScheduler.Default);
        // A teardown still in flight for this key is kept alongside the new one, so the next build waits for both.
        _stopped[entry.Key] = _stopped.TryGetValue(entry.Key, out var prior) && !prior.IsCompleted
            ? Task.WhenAll(prior, settled)
            : settled;

        return stopping;
    }

    internal sealed class Entry
    {
        public required string Key;
        public int Users;
        public bool Retired;
        /// <summary>Faults if the build did; retires itself then too, because the faulting path never will.</summary>
        public Task<TCapture> Build = null!;
        /// <summary>Completes once this entry is retired and its teardown has settled.</summary>
        public readonly TaskCompletionSource Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// One holder's claim on a shared capture, released once through <see cref="ReleaseAsync"/>.
    /// </summary>
    public sealed class Lease
    {
        private readonly SharedCaptureRegistry<TCapture> _owner;
        private readonly Entry _entry;
        private int _released;

        internal Lease(SharedCaptureRegistry<TCapture> owner, Entry entry, TCapture capture, bool joined)
        {
            _owner = owner;
            _entry = entry;
            Capture = capture;
            Joined = joined;
        }

        public TCapture Capture { get; }
        /// <summary>True when an earlier holder already started this capture and this lease joined it.</summary>
        public bool Joined { get; }

        /// <summary>
        /// Releases the lease. Returns false when teardown did not complete within the stop timeout.
        /// </summary>
        public async Task<bool> ReleaseAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0) return true;

            var stop = _owner.Release(_entry);
            return await Task.WhenAny(stop, Task.Delay(_owner._stopTimeout)).ConfigureAwait(false) == stop;
        }
    }
}
