using RecordKit.Internal.Input;

namespace RecordKit.Recorders.Input;

/// <summary>
/// Prunes the modifier state typing attaches to keys, for the shortcuts-only
/// keystroke mode.
///
/// A modifier press — from the first change with a modifier held to the change
/// that releases all of them — inside which typing was reported keeps only Command
/// on its modifier changes. Caps Lock is dropped from every event, printable
/// characters lose their text, and modifier changes that repeat the current state
/// are coalesced.
/// </summary>
internal sealed class TypingModifiersFilter
{
	private readonly List<RecordedKeyboardEvent> _events = new();
	/// <summary>
	/// These are indices into _events of the current press's modifier changes. They stay valid
	/// because _events is only appended to until Finish.
	/// </summary>
	private readonly List<int> _pressChanges = new();
	private bool _inPress;
	private bool _typed;

	public void AddKey(RecordedKeyboardEvent key)
	{
		_events.Add(Redacted(key));
	}

	public void TypedWithModifiers()
	{
		// Typing reported outside a press is ignored.
		if (_inPress) _typed = true;
	}

	public void AddModifiersChanged(RecordedKeyboardEvent change)
	{
		change = Redacted(change);
		// A press opens only after Caps Lock has been removed, so Caps Lock alone never starts
		// one.
		if (!_inPress && change.Modifiers.Length > 0)
		{
			_inPress = true;
			_typed = false;
			_pressChanges.Clear();
		}

		if (_inPress) _pressChanges.Add(_events.Count);
		_events.Add(change);

		// The releasing change is recorded too; it holds no modifiers, so the Command filter
		// leaves it unchanged.
		if (_inPress && change.Modifiers.Length == 0)
			EndPress();
	}

	/// <summary>
	/// End of recording: closes a press still open at the last event, then drops
	/// modifier changes that repeat the current modifier state.
	/// </summary>
	public List<RecordedKeyboardEvent> Finish()
	{
		if (_inPress) EndPress();

		var result = new List<RecordedKeyboardEvent>(_events.Count);
		var current = Array.Empty<RKInputModifier>();
		foreach (var ev in _events)
		{
			if (ev.Type == "modifiersChanged")
			{
				// This runs after EndPress has pruned, so a change reduced to no modifiers
				// coalesces with the empty state before it.
				if (ev.Modifiers.SequenceEqual(current)) continue;
				current = ev.Modifiers;
			}
			result.Add(ev);
		}
		return result;
	}

	private void EndPress()
	{
		if (_typed)
		{
			foreach (var i in _pressChanges)
				_events[i].Modifiers = _events[i].Modifiers.Where(m => m == RKInputModifier.Command).ToArray();
		}
		_pressChanges.Clear();
		_inPress = false;
	}

	private static RecordedKeyboardEvent Redacted(RecordedKeyboardEvent ev)
	{
		if (ev.Modifiers.Contains(RKInputModifier.CapsLock))
			ev.Modifiers = ev.Modifiers.Where(m => m != RKInputModifier.CapsLock).ToArray();
		if (InputCapture.IsPrintable(ev.Characters))
			ev.Characters = null;
		return ev;
	}
}
