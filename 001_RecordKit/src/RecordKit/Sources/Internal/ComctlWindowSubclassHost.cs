using System.Runtime.InteropServices;

namespace RecordKit.Sources.Internal;

/// <summary>comctl32's SUBCLASSPROC.</summary>
internal delegate nint SubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam, nuint uIdSubclass, nuint dwRefData);

internal interface IWindowSubclassHost
{
    void Install(nint hwnd, SubclassProc proc, nuint id);
    void Remove(nint hwnd, SubclassProc proc, nuint id);
    nint DefSubclassProc(nint hwnd, uint msg, nint wParam, nint lParam);
}

/// <summary>
/// Window subclassing through comctl32. Must be called on the window's thread; the caller keeps
/// <c>proc</c> alive while installed and passes the same instance to <see cref="Remove"/>.
/// </summary>
internal sealed class ComctlWindowSubclassHost : IWindowSubclassHost
{
    public void Install(nint hwnd, SubclassProc proc, nuint id)
    {
        if (!NativeMethods.SetWindowSubclass(hwnd, proc, id, 0))
            throw new InvalidOperationException($"SetWindowSubclass failed for window 0x{hwnd:X}.");
    }

    public void Remove(nint hwnd, SubclassProc proc, nuint id) => NativeMethods.RemoveWindowSubclass(hwnd, proc, id);

    public nint DefSubclassProc(nint hwnd, uint msg, nint wParam, nint lParam) =>
        NativeMethods.DefSubclassProc(hwnd, msg, wParam, lParam);

    private static class NativeMethods
    {
        [DllImport("comctl32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowSubclass(nint hWnd, SubclassProc pfnSubclass, nuint uIdSubclass, nuint dwRefData);

        [DllImport("comctl32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool RemoveWindowSubclass(nint hWnd, SubclassProc pfnSubclass, nuint uIdSubclass);

        [DllImport("comctl32.dll")]
        public static extern nint DefSubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam);
    }
}
