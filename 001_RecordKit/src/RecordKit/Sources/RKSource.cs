using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace RecordKit.Sources;

/// <summary>
/// One device kind's source, with a by-id lookup of every source the endpoint has ever
/// exposed. <see cref="Current"/> is the single observable collection — swaps of currently
/// available sources change only its contents, for the whole process lifetime.
/// </summary>
public sealed class RKSource<TKey, T> where T : class
{
	/// <summary>
	/// The dictionary is held by reference, not copied, so entries the owner adds or changes later
	/// are visible to GetUnavailable without rebuilding this object.
	/// </summary>
	private readonly Dictionary<TKey, T> _all;

	// Wired by RKUserPreferred on construction.
	internal Func<T?> _getPreferred = null!;

	internal RKSource(Dictionary<TKey, T> all, ObservableCollection<T> current)
	{
		_all = all;
		// The read-only wrapper tracks every later change to the caller's collection. Only the
		// owner of that collection can mutate it, and consumers keep observing this same instance
		// for the object's lifetime.
		Current = new ReadOnlyObservableCollection<T>(current);
	}

	/// <summary>
	/// The currently usable (<c>Available</c>) sources; observable via INotifyCollectionChanged.
	/// </summary>
	public ReadOnlyObservableCollection<T> Current { get; }

	/// <summary>
	/// The device model for a source the endpoint has ever exposed — whether it is
	/// currently <c>Available</c> or has been removed — or null if it never existed.
	/// </summary>
	public T? GetUnavailable(TKey id) => _all.TryGetValue(id, out var source) ? source : null;

	/// <summary>
	/// The source recording should use right now — freshly resolved every call, never stored,
	/// never an event to subscribe to. An explicit <c>RKUserPreferred.Update*</c> takes
	/// precedence; with no explicit preference, resolution falls back to platform heuristics
	/// (default devices, primary display, list order). For cameras, microphones and displays
	/// the result is never null while the matching <c>Current</c> collection is non-empty.
	/// </summary>
	/// <remarks>
	/// When the matching <c>Current</c> list is empty, returns an unavailable source from the
	/// stored preferences, or null when none is known.
	/// </remarks>
	/// <exception cref="InvalidOperationException">No <c>RKUserPreferred</c> has been constructed yet.</exception>
	public T? GetPreferred() => (_getPreferred ?? throw new InvalidOperationException("Preference resolution not wired — RKUserPreferred must be constructed before GetPreferred().")).Invoke();

	// Forwards the CollectionChanged event of `Current`.
	public event NotifyCollectionChangedEventHandler Changed
	{
		// Handlers attach straight to Current's CollectionChanged, so subscribing here or to
		// Current directly is equivalent. Removal must pass an equal delegate.
		add => ((INotifyCollectionChanged)Current).CollectionChanged += value;
		remove => ((INotifyCollectionChanged)Current).CollectionChanged -= value;
	}
}
