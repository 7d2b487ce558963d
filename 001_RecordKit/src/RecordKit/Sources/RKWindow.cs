using CommunityToolkit.Mvvm.ComponentModel;

namespace RecordKit.Sources;

/// <summary>A top-level window the user can record.</summary>
public sealed partial class RKWindow : ObservableObject
{
    public required WindowKey Key { get; init; }

    /// <summary>The window handle (HWND).</summary>
    public nint Handle => Key.Handle;

    /// <summary>The owning process's name, without extension.</summary>
    public string ProcessName { get; init; } = "";

    [ObservableProperty]
    private string _title = "";

    /// <summary>Bounds of the window on the desktop, without its invisible resize borders.</summary>
    [ObservableProperty]
    private DisplayBounds _bounds;
}
