using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RecordKit.Sources;

/// <summary>
/// A display (monitor) the user can record.
/// </summary>
public sealed partial class RKDisplay : ObservableObject
{
	/// <summary>
	/// Stable device identifier.
	/// </summary>
	public required ulong Id { get; init; }

	/// <summary>
	/// User-visible name, e.g. “Dell Monitor”.
	/// </summary>
	[ObservableProperty]
	private string _name = "";

	/// <summary>
	/// Bounds of the display.
	/// </summary>
	[ObservableProperty]
	private DisplayBounds _bounds;

	/// <summary>
	/// Scale factor of the display.
	/// </summary>
	[ObservableProperty]
	private double _scaleFactor;

	/// <summary>
	/// Whether it is a primary display.
	/// </summary>
	[ObservableProperty]
	private bool _isPrimary;

	/// <summary>
	/// Hardware serial number; null when unknown.
	/// </summary>
	public string? SerialNumber { get; init; }

	/// <summary>
	/// Whether it is a builtin display.
	/// </summary>
	public bool IsBuiltIn { get; init; }

	/// <summary>
	/// Current source availability state.
	/// </summary>
	[ObservableProperty]
	private RKDisplayAvailability _availability;

	/// <summary>
	/// Only code inside this assembly can set this; consumers can only read it. Unlike the fields
	/// marked ObservableProperty, it is a plain property, so assigning it raises no PropertyChanged
	/// notification.
	/// </summary>
	public DateTimeOffset LastSeenUtc { get; internal set; }
}
