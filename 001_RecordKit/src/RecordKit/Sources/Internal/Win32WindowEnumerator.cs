using System.Runtime.InteropServices;
using RecordKit.Internal.Interop;

namespace RecordKit.Sources.Internal;

/// <summary>Lists every top-level window through EnumWindows.</summary>
internal sealed class Win32WindowEnumerator : IWindowEnumerator
{
    private const uint GA_ROOT = 2;
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;
    private const uint DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const uint DWMWA_CLOAKED = 14;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    public IReadOnlyList<RawWindow> Enumerate()
    {
        var handles = new List<nint>();
        EnumWindowsProc callback = (hwnd, _) =>
        {
            handles.Add(hwnd);
            return true;
        };
        EnumWindows(callback, 0);
        GC.KeepAlive(callback);

        var shell = GetShellWindow();
        var processNames = new Dictionary<uint, string>();
        var windows = new List<RawWindow>(handles.Count);
        foreach (var hwnd in handles)
        {
            GetWindowThreadProcessId(hwnd, out uint processId);
            if (!processNames.TryGetValue(processId, out var processName))
                processNames[processId] = processName = ReadProcessName(processId);

            var bounds = DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT frame, Marshal.SizeOf<RECT>()) == 0
                ? new DisplayBounds(frame.Left, frame.Top, frame.Right - frame.Left, frame.Bottom - frame.Top)
                : default;
            if (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) != 0)
                cloaked = 0;
            bool excluded = GetWindowDisplayAffinity(hwnd, out uint affinity) && affinity == WDA_EXCLUDEFROMCAPTURE;

            windows.Add(new RawWindow(
                Handle: hwnd,
                ProcessId: processId,
                Title: ReadText(hwnd),
                ClassName: ReadClassName(hwnd),
                ProcessName: processName,
                Bounds: bounds,
                IsVisible: IsWindowVisible(hwnd),
                IsRoot: GetAncestor(hwnd, GA_ROOT) == hwnd,
                IsDisabled: !IsWindowEnabled(hwnd),
                IsToolWindow: (GetWindowLongW(hwnd, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0,
                IsMinimized: IsIconic(hwnd),
                IsShellWindow: hwnd == shell,
                Cloaked: cloaked,
                IsCaptureable: !excluded));
        }
        return windows;
    }

    private static string ReadText(nint hwnd)
    {
        int length = GetWindowTextLengthW(hwnd);
        if (length <= 0) return "";
        var buffer = new char[length + 1];
        int copied = GetWindowTextW(hwnd, buffer, buffer.Length);
        return new string(buffer, 0, copied);
    }

    private static string ReadClassName(nint hwnd)
    {
        var buffer = new char[256];
        int copied = GetClassNameW(hwnd, buffer, buffer.Length);
        return new string(buffer, 0, copied);
    }

    /// <summary>The image file name without extension, or "" when the process cannot be opened.</summary>
    private static string ReadProcessName(uint processId)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == 0) return "";
        try
        {
            var buffer = new char[1024];
            uint size = (uint)buffer.Length;
            return QueryFullProcessImageNameW(process, 0, buffer, ref size)
                ? Path.GetFileNameWithoutExtension(new string(buffer, 0, (int)size))
                : "";
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLengthW(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hWnd, [Out] char[] lpString, int nMaxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(nint hWnd, [Out] char[] lpClassName, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowEnabled(nint hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint gaFlags);

    [DllImport("user32.dll")]
    private static extern nint GetShellWindow();

    // The extended style fits in 32 bits, so GetWindowLongW serves 32- and 64-bit processes alike.
    [DllImport("user32.dll")]
    private static extern int GetWindowLongW(nint hWnd, int nIndex);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowDisplayAffinity(nint hWnd, out uint pdwAffinity);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, uint dwAttribute, out RECT pvAttribute, int cbAttribute);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, uint dwAttribute, out int pvAttribute, int cbAttribute);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, uint dwProcessId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageNameW(nint hProcess, uint dwFlags, [Out] char[] lpExeName, ref uint lpdwSize);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(nint hObject);
}
