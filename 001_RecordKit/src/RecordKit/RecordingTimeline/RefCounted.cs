using System.Threading;

namespace RecordKit.Internal;

/// <summary>
/// Reference counter for a handle. Starts at refcount 1.
/// Holders pair <see cref="AddRef"/> with <see cref="Release"/>; when the last holder releases,
/// the supplied <c>disposeOnce</c> callback runs to tear the handle down.
/// </summary>
/// <remarks>
/// <see cref="AddRef"/> throws once the refcount has dropped to zero, and <see cref="Release"/>
/// throws when called past zero. Disposing is the same as <see cref="Release"/>.
/// </remarks>
internal sealed class RefCounted<T> : System.IDisposable where T : class
{
    private readonly System.Action _disposeOnce;
    public T Value { get; }

    private int _refCount = 1;

    public RefCounted(T value, System.Action disposeOnce)
    {
        System.ArgumentNullException.ThrowIfNull(value);
        System.ArgumentNullException.ThrowIfNull(disposeOnce);

        Value = value;
        _disposeOnce = disposeOnce;
    }

    public RefCounted<T> AddRef()
    {
        int after = System.Threading.Interlocked.Increment(ref _refCount);
        // A result of 1 or less means the count was already 0, i.e. released. The increment is
        // undone before throwing, so the count is not revived.
        if (after <= 1)
        {
            System.Threading.Interlocked.Decrement(ref _refCount);
            throw new System.InvalidOperationException($"AddRef called on a released handle (refcount transition {after - 1}→{after}).");
        }
        return this;
    }

    public void Release()
    {
        int after = System.Threading.Interlocked.Decrement(ref _refCount);
        // When this throws, the count has already gone below zero and stays there.
        if (after < 0)
            throw new System.InvalidOperationException($"Release called past refcount zero (refcount {after}).");
        // Only the release that takes the count to exactly zero runs the callback. A later AddRef
        // throws, so it cannot run twice.
        if (after == 0)
            _disposeOnce();
    }

    void System.IDisposable.Dispose() => Release();
}
