/*
 * One camera device as an observable object: Id, backend (MediaFoundation unless set), model,
 * manufacturer and DirectShow moniker are fixed at creation, while availability and name raise
 * change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RecordKit.Sources;

/// <summary>A camera device RecordKit can see.</summary>
public sealed partial class RKCamera : ObservableObject
{
    public required string Id { get; init; }
    [ObservableProperty] private RKCameraAvailability _availability;
    public CameraBackend Backend { get; init; } = CameraBackend.MediaFoundation;
    [ObservableProperty] private string _name = "";
    public string? ModelId { get; init; }
    public string? Manufacturer { get; init; }
    /// <summary>DirectShow device path, if any.</summary>
    public string? DirectShowMoniker { get; init; }
}
