using System.Collections;

namespace RecordKit.Internal;

/// <summary>
/// Fixed-capacity ring buffer that preserves insertion order. Appending when full evicts the oldest entry.
/// </summary>
/// <remarks>
/// <para>
/// Eviction callback: if <c>onEvicted</c> is supplied, it is invoked once per non-null item that
/// is removed from the buffer — the oldest item whenever <see cref="Append"/> exceeds capacity,
/// and every item, oldest first, whenever <see cref="Clear"/> is called. The callback runs
/// outside the buffer's lock.
/// </para>
/// <para>
/// Thread safety: all members (<c>Append</c>, <c>Clear</c>, <c>Count</c>,
/// and the enumerator) are serialized internally by a single <see cref="object"/> lock. The
/// enumerator takes an O(n) snapshot under the lock before yielding, so iteration is
/// self-consistent even while another thread is appending. Callers do not need to lock around
/// these members themselves.
/// </para>
/// </remarks>
internal sealed class RingBuffer<T> : IEnumerable<T>
{
    private readonly T[] _array;
    private readonly object _lock = new();
    private readonly Action<T>? _onEvicted;
    private int _current;
    private int _count;

    /// <summary>FIXED capacity of the ring buffer.</summary>
    public int Capacity { get; }
    /// <summary>Count of items currently in the ring buffer.</summary>
    public int Count { get { lock (_lock) { return _count; } } }

    /// <summary>
    /// Initialize a new <see cref="RingBuffer{T}"/>. Empty. Argument <paramref name="onEvicted"/> is invoked
    /// once per item removed — on overflow eviction (oldest first) and from <see cref="Clear"/>
    /// (oldest first). The callback is invoked outside the buffer's lock.
    /// </summary>
    public RingBuffer(int capacity, Action<T>? onEvicted = null)
    {
        if (!(capacity > 0)) throw new ArgumentException("Capacity must be larger than 0.", nameof(capacity));
        Capacity = capacity;
        _array = new T[capacity];
        _onEvicted = onEvicted;
        _current = 0;
        _count = 0;
    }

    /// <summary>Appends to end of ring buffer. If at capacity, evicts the first item on queue (fires the eviction callback if set).</summary>
    public void Append(T item)
    {
        T? evicted = default;
        bool hasEvicted = false;
        lock (_lock)
        {
            // A null entry fails the type pattern, so overwriting a null item fires no callback.
            if (_count == Capacity && _array[_current] is T evictee)
            {
                evicted = evictee;
                hasEvicted = true;
            }
            _array[_current] = item;
            // _current is the next slot to write. Once full, it is also the oldest entry.
            _current = (_current + 1) % Capacity;
            _count = Math.Min(Capacity, _count + 1);
        }
        if (hasEvicted && _onEvicted is not null) _onEvicted(evicted!);
    }

    /// <summary>Clears items in ring buffer (fires the eviction callback once per cleared item, if set).</summary>
    public void Clear()
    {
        T[] cleared;
        lock (_lock)
        {
            int count = _count;
            // Writes start at slot 0 after construction and after Clear, so until full the oldest
            // item is at 0. Capacity 3 after a, b, c, d: the array is [d, b, c], _current is 1,
            // and the order is b, c, d.
            int start = (_count < Capacity ? 0 : _current);
            cleared = new T[count];
            for (int i = 0; i < count; i++)
            {
                cleared[i] = _array[(start + i) % Capacity];
            }
            // Zeroing the array lets go of the references it held to cleared items.
            Array.Clear(_array, 0, _array.Length);
            _current = 0;
            _count = 0;
        }
        // Callbacks run after the lock is released, so a callback can call back into this buffer
        // without deadlocking.
        if (_onEvicted is not null)
        {
            for (int i = 0; i < cleared.Length; i++)
            {
                if (cleared[i] is T item) _onEvicted(item);
            }
        }
    }

    /// <summary>Gets enumerator of items over entire buffer in insertion order (snapshot under lock — safe against concurrent <see cref="Append"/>).</summary>
    public IEnumerator<T> GetEnumerator()
    {
        T[] snapshot;
        lock (_lock)
        {
            snapshot = new T[_count];
            int start = (_count < Capacity ? 0 : _current);
            for (int i = 0; i < _count; i++)
            {
                snapshot[i] = _array[(start + i) % Capacity];
            }
        }
        // Enumerates the snapshot, so later appends or clears do not affect an iteration in
        // progress.
        return ((IEnumerable<T>)snapshot).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
