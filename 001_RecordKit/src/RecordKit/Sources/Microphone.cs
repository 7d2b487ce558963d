using CommunityToolkit.Mvvm.ComponentModel;

namespace RecordKit.Sources;

/// <summary>
/// A microphone source.
/// </summary>
public sealed partial class RKMicrophone : ObservableObject
{
    /// <summary>
    /// Stable platform identifier.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Identifier of the physical device container the endpoint belongs to.
    /// </summary>
    public string? ContainerId { get; init; }

    /// <summary>
    /// A device's friendly name, e.g. "Realtek Audio #2".
    /// </summary>
    [ObservableProperty]
    private string _name = "";

    /// <summary>
    /// The endpoint ID in the Core Audio APIs.
    /// </summary>
    [ObservableProperty]
    private string _endpoint = "";

    /// <summary>
    /// The name of the manufacturer of a device.
    /// </summary>
    public string? Manufacturer { get; init; }

    /// <summary>
    /// The model identifier of a device.
    /// </summary>
    public string? ModelId { get; init; }

    /// <summary>
    /// Gets the current source availability state.
    /// </summary>
    [ObservableProperty]
    private RKMicrophoneAvailability _availability;

    /// <summary>
    /// Gets whether this microphone is the platform default for audio capture.
    /// </summary>
    [ObservableProperty]
    private bool _isDefault;

    /// <summary>
    /// Whether the microphone is currently muted.
    /// </summary>
    [ObservableProperty]
    private bool _isMuted;
}
