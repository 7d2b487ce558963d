using System;

namespace RecordKit.Sources;

/// <summary>Pure-data result of a top-level Window enumeration step.</summary>
internal readonly record struct RawWindow(
    nint Handle,
    uint ProcessId,
    string Title,
    string ClassName,
    string ProcessName,
    DisplayBounds Bounds,
    bool IsVisible,
    bool IsRoot,
    bool IsDisabled,
    bool IsToolWindow,
    bool IsMinimized,
    bool IsShellWindow,
    int Cloaked,
    bool IsCaptureable);
