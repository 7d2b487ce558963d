namespace RecordKit.Internal;

/// <summary>
/// Simple byte[] pool with lock-free get/return. Returns buffers of at least the requested size.
/// The pool holds at most a fixed number of buffers; returns beyond that are discarded.
/// </summary>
public sealed class FrameBufferPool
{
    private readonly byte[]?[] _slots;
    private long _rentHits;
    private long _rentMisses;
    private long _returnDiscards;

    public FrameBufferPool(int slots = 8)
    {
        if (slots < 1) throw new ArgumentOutOfRangeException(nameof(slots));
        _slots = new byte[]?[slots];
    }

    /// <summary>Number of buffers currently cached in the pool (snapshot).</summary>
    public int LiveBufferCount
    {
        get
        {
            // Slots are read one by one without locking, so concurrent rents and returns can make
            // the count stale.
            int count = 0;
            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i] != null) count++;
            }
            return count;
        }
    }

    /// <summary>Total hits (retrieved pooled buffers).</summary>
    public long RentHits => Interlocked.Read(ref _rentHits);

    /// <summary>Total misses (new allocations needed).</summary>
    public long RentMisses => Interlocked.Read(ref _rentMisses);

    /// <summary>Total returns that were discarded because the pool was full.</summary>
    public long ReturnDiscards => Interlocked.Read(ref _returnDiscards);

    /// <summary>
    /// Rents a buffer of at least <paramref name="minimumSize"/> bytes.
    /// The returned array may be larger than requested; caller should track length separately.
    /// </summary>
    public byte[] Rent(int minimumSize)
    {
        if (minimumSize < 0) throw new ArgumentOutOfRangeException(nameof(minimumSize));

        for (int i = 0; i < _slots.Length; i++)
        {
            var candidate = _slots[i];
            if (candidate == null || candidate.Length < minimumSize)
                continue;

            // The swap succeeds only if the slot still holds this candidate; if another thread
            // took it first, the scan moves on to the next slot instead of retrying.
            if (Interlocked.CompareExchange(ref _slots[i], null, candidate) == candidate)
            {
                Interlocked.Increment(ref _rentHits);
                return candidate;
            }
        }

        Interlocked.Increment(ref _rentMisses);
        // A miss allocates exactly minimumSize, so a request for 0 yields an empty array, which
        // Return never pools.
        return new byte[minimumSize];
    }

    /// <summary>
    /// Returns a buffer to the pool. If the pool is full, the buffer is discarded (GC'd).
    /// </summary>
    public void Return(byte[] buffer)
    {
        // Null and empty buffers are ignored without counting as discards.
        if (buffer == null || buffer.Length == 0) return;

        for (int i = 0; i < _slots.Length; i++)
        {
            if (_slots[i] == null)
            {
                // Another return may fill this slot between the null check and the swap; a failed
                // swap just continues scanning.
                if (Interlocked.CompareExchange(ref _slots[i], buffer, null) == null)
                    return; // returned successfully
            }
        }

        Interlocked.Increment(ref _returnDiscards);
    }
}
