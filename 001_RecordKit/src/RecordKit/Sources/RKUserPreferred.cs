using Microsoft.Extensions.Logging;

namespace RecordKit.Sources;

/// <summary>
/// The user's preferred sources, kept as most-recently-used lists per source kind.
/// </summary>
public sealed class RKUserPreferred
{
	// The most-recently-used sources are retained in order, up to this count.
	private const int MruCap = 5;
	private readonly IPreferenceStore _store;
	private readonly RKSources _sources;
	private readonly ILogger<RKUserPreferred> _logger;

	/// <param name="store">Preference-storage boundary.</param>
	/// <param name="sources">Sources.</param>
	public RKUserPreferred(IPreferenceStore store, RKSources sources, ILogger<RKUserPreferred> logger)
	{
		// Each construction overwrites the resolvers of the given sources, so the most recently
		// constructed instance answers every GetPreferred call.
		_store = store;
		_sources = sources;
		_logger = logger;
		// Breaks the construction cycle: sources exists first; these resolve lazily.
		sources.Cameras._getPreferred = ResolvePreferredCamera;
		sources.Microphones._getPreferred = ResolvePreferredMicrophone;
		sources.Displays._getPreferred = ResolvePreferredDisplay;
		// Windows keep no preference list, so Windows.GetPreferred always returns null.
		sources.Windows._getPreferred = () => null;
	}

	/// <summary>
	/// The camera sources in order (the last used source comes first).
	/// </summary>
	public IReadOnlyList<string> CameraIds => _store.ReadCameraIds() ?? [];

	/// <summary>
	/// The ID's of the microphone devices in order (the last used device comes first).
	/// </summary>
	public IReadOnlyList<string> MicrophoneIds => _store.ReadMicrophoneIds() ?? [];

	/// <summary>
	/// The ID's of the display devices in order (the last used display comes first).
	/// </summary>
	public IReadOnlyList<DisplayPreference> DisplayPreferences => _store.ReadDisplayPreferences() ?? [];

	/// <summary>
	/// Updates the last-used camera: id is moved to the front of <see cref="CameraIds"/>;
	/// duplicates are removed and the list is capped at <see cref="MruCap"/>.
	/// </summary>
	/// <param name="id">The ID of the camera just used for recording.</param>
	public void UpdateCamera(string id)
	{
		var updated = MoveToFront(CameraIds, id);
		_store.WriteCameraIds(updated);
		_logger.LogDebug("UpdateCamera: {Id} (mru now {Count} entries)", id, updated.Count);
	}

	/// <summary>
	/// Updates the last-used microphone: id is moved to the front of <see cref="MicrophoneIds"/>;
	/// duplicates are removed and the list is capped at <see cref="MruCap"/>.
	/// </summary>
	/// <param name="id">The ID of the microphone just used for recording.</param>
	public void UpdateMicrophone(string id)
	{
		var updated = MoveToFront(MicrophoneIds, id);
		_store.WriteMicrophoneIds(updated);
		_logger.LogDebug("UpdateMicrophone: {Id} (mru now {Count} entries)", id, updated.Count);
	}

	/// <summary>
	/// Updates the last used display: the entry matching both <paramref name="displayId"/> and
	/// <paramref name="serialNumber"/> moves to the front; other matches (serialNumber not null)
	/// are removed; the list is capped.
	/// </summary>
	public void UpdateDisplay(ulong displayId, string? serialNumber)
	{
		// Entries whose Id or (non-null) SerialNumber matches are removed; the list is capped at MruCap.
		// Manual implementation is due to the non-null serialNumber condition above.
		var newPreference = new DisplayPreference(displayId, serialNumber);
		var currentDisplayPreferences = DisplayPreferences;
		// Example: stored [(1,"A"), (2,null), (3,"B")] and UpdateDisplay(3,"A") gives [(3,"A"),
		// (2,null)]. (1,"A") goes by serial and (3,"B") by id.
		var updated = new List<DisplayPreference>(currentDisplayPreferences.Count + 1)
		{
			newPreference // Insert at front
		};
		foreach (var pref in currentDisplayPreferences)
		{
			// A null serial matches nothing, so entries without serials are removed only by an
			// equal id.
			if (pref.Id == newPreference.Id || (pref.SerialNumber != null && pref.SerialNumber == newPreference.SerialNumber))
				continue;
			updated.Add(pref);
			// The check follows an add, and the new entry is already counted, so the result never
			// exceeds MruCap entries.
			if (updated.Count >= MruCap) break;
		}
		_store.WriteDisplayPreferences(updated);
		_logger.LogDebug("UpdateDisplay: {Id}/{Serial} (mru now {Count} entries)", displayId, serialNumber ?? "(no serial)", updated.Count);
	}

	/// <summary>
	/// Clears the stored history of recently–used sources for the given kind.
	/// </summary>
	/// <param name="kind">The kind of source (SourceKind) to reset.</param>
	public void Reset(SourceKind kind)
	{
		// Any other SourceKind value writes nothing, yet the reset is still logged.
		switch (kind)
		{
			case SourceKind.Camera: _store.WriteCameraIds([]); break;
			case SourceKind.Microphone: _store.WriteMicrophoneIds([]); break;
			case SourceKind.Display: _store.WriteDisplayPreferences([]); break;
		}
		_logger.LogInformation("Reset MRU for {Kind}", kind);
	}

	/// <summary>
	/// Records the device kinds a recording actually used. At most one store write
	/// per kind — zero when a kind wasn't used.
	/// </summary>
	public void UpdateFromUsedDevices(string? cameraId, string? microphoneId, DisplayPreference? display)
	{
		// Each update reads and writes only its own kind's list, so the order of these calls
		// doesn't affect the result.
		if (cameraId is not null) UpdateCamera(cameraId);
		if (microphoneId is not null) UpdateMicrophone(microphoneId);
		if (display is { } d) UpdateDisplay(d.Id, d.SerialNumber);
	}

	private RKCamera? ResolvePreferredCamera()
	{
		var currentCameras = _sources.Cameras.Current;

		// 1. Most recently used available camera
		foreach (var id in CameraIds)
		{
			// Stored MRU order outranks Current's order. The first stored id present in Current
			// wins, even if another stored id sits earlier in Current.
			var preferred = currentCameras.FirstOrDefault(c => c.Id == id);
			if (preferred is not null)
				return preferred;
		}

		// 2. Platform fallback
		if (currentCameras.Count > 0)
			return currentCameras[0];

		// 3. No available cameras
		foreach (var id in CameraIds)
		{
			// Reached only when Current is empty, so the result is a known but unavailable model.
			// Ids never seen yield null and the next id is tried.
			var unavailablePreferred = _sources.Cameras.GetUnavailable(id);
			if (unavailablePreferred is not null)
				return unavailablePreferred;
		}
		return null;
	}

	private RKMicrophone? ResolvePreferredMicrophone()
	{
		var currentMicrophones = _sources.Microphones.Current;

		// 1. Most recently used available microphone
		foreach (var id in MicrophoneIds)
		{
			var preferred = currentMicrophones.FirstOrDefault(m => m.Id == id);
			if (preferred is not null)
				return preferred;
		}

		// 2. Platform's default microphone.
		var platformDefaultMicrophone = currentMicrophones.FirstOrDefault(m => m.IsDefault);
		// IsDefault matters only when no stored id is currently available.
		if (platformDefaultMicrophone is not null)
			return platformDefaultMicrophone;

		// 3. Platform fallback
		if (currentMicrophones.Count > 0)
			return currentMicrophones[0];

		// 4. No available microphones
		foreach (var id in MicrophoneIds)
		{
			var unavailablePreferred = _sources.Microphones.GetUnavailable(id);
			if (unavailablePreferred is not null)
				return unavailablePreferred;
		}
		return null;
	}

	private RKDisplay? ResolvePreferredDisplay()
	{
		var currentDisplays = _sources.Displays.Current;
		// Read once, so every step, including the unavailable fallback, works from the same
		// snapshot of the store.
		var preferred = DisplayPreferences;

		// 1. Most recently used available display
		foreach (var item in preferred)
		{
			// 1-1. Match by exact id
			var exactDisplay = currentDisplays.FirstOrDefault(d => d.Id == item.Id);
			if (exactDisplay is not null)
				return exactDisplay;

			// 1-2. Match by serial number if present
			if (item.SerialNumber is { } serial)
			{
				// Because the match was by serial number, the Id itself may be different...
				var serialDisplay = currentDisplays.FirstOrDefault(d => d.SerialNumber == serial);
				if (serialDisplay is not null)
				{
					// Re-record the preference under the display's current id.
					UpdateDisplay(serialDisplay.Id, serialDisplay.SerialNumber);
					return serialDisplay;
				}
			}
		}

		// 2. Platform's default display
		var primary = currentDisplays.FirstOrDefault(d => d.IsPrimary);
		if (primary is not null)
			return primary;

		// 3 Runtime-detected builtin display
		var builtIn = currentDisplays.FirstOrDefault(d => d.IsBuiltIn);
		if (builtIn is not null)
			return builtIn;

		// 4 Platform fallback
		if (currentDisplays.Count > 0)
			return currentDisplays[0];

		// 5. No available displays
		foreach (var item in preferred)
		{
			// Matches by stored id only. A display known solely by serial under a new id is not
			// found here.
			var unavailablePreferred = _sources.Displays.GetUnavailable(item.Id);
			if (unavailablePreferred is not null)
				return unavailablePreferred;
		}

		return null;
	}

	/// <summary>
	/// Moves <paramref name="id"/> to the front, removes its duplicates keeping the prior ordering,
	/// and caps at <see cref="MruCap"/>.
	/// </summary>
	/// <param name="current">The original, current list of the preferred id(s).</param>
	/// <param name="id">The id to insert.</param>
	private static IReadOnlyList<string> MoveToFront(IReadOnlyList<string> current, string id)
	{
		// Example: ["a","b","c","d","e"] with "c" gives ["c","a","b","d","e"]. With "f" it gives
		// ["f","a","b","c","d"]. Every copy of id in current is skipped.
		var updated = new List<string>(current.Count + 1)
		{
			id // insert at front
		};
		foreach (var currentId in current)
		{
			if (currentId == id)
				continue;
			updated.Add(currentId);
			if (updated.Count >= MruCap)
				break;
		}
		return updated;
	}
}

/// <summary>
/// A (Id, SerialNumber) pair.
/// </summary>
public readonly record struct DisplayPreference(ulong Id, string? SerialNumber);
