using System.Runtime.InteropServices;

namespace RecordKit.Internal.Interop;

internal static class GraphicsCaptureInterop
{
    // Windows.Graphics.Capture.IGraphicsCaptureItem, the interface the interop factory is asked for.
    public static readonly Guid IID_IGraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
}

/// <summary>windows.graphics.capture.interop.h, obtained from the GraphicsCaptureItem activation factory.</summary>
[ComImport]
[Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IGraphicsCaptureItemInterop
{
    nint CreateForWindow(nint window, ref Guid riid);

    nint CreateForMonitor(nint monitor, ref Guid riid);
}

/// <summary>windows.graphics.directx.direct3d11.interop.h: the DXGI object behind a WinRT Direct3D surface or device.</summary>
[ComImport]
[Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDirect3DDxgiInterfaceAccess
{
    nint GetInterface(ref Guid iid);
}
