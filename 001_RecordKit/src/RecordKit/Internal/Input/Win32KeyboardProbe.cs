using System.Runtime.InteropServices;
using RecordKit.Internal.Interop;

namespace RecordKit.Internal.Input;

internal sealed class Win32KeyboardProbe : IKeyboardProbe
{
    // GetAncestor flag: retrieves the root window by walking the chain of parent windows.
    private const uint GA_ROOT = 2;

    // Captured at construction.
    private readonly int _ourPid = Environment.ProcessId;

    public bool IsKeyDown(int vk) => (InputHookInterop.GetAsyncKeyState(vk) & 0x8000) != 0;

    public bool IsCapsLockOn() => (InputHookInterop.GetKeyState(InputHookInterop.VK_CAPITAL) & 1) != 0;

    public KeyboardFocus ReadFocus()
    {
        // Primary: GUI thread's reported focus window across the whole desktop. Can be
        // zero when the focused app hasn't drained its message queue.
        var gti = new GUITHREADINFO { cbSize = (uint)Marshal.SizeOf<GUITHREADINFO>() };
        nint focusWindow = 0;
        if (InputHookInterop.GetGUIThreadInfo(0, ref gti))
            focusWindow = gti.hwndFocus != 0 ? gti.hwndFocus : gti.hwndActive;

        // Fallback: the foreground window. Most apps have a foreground window but a
        // stale or zero input-focus slot.
        if (focusWindow == 0)
            focusWindow = InputHookInterop.GetForegroundWindow();

        if (focusWindow == 0)
        {
            // No window anywhere (e.g. only the desktop is active). Use the
            // calling thread's layout.
            return new KeyboardFocus(InCurrentProcess: false, Layout: InputHookInterop.GetKeyboardLayout(0));
        }

        var focusedTid = InputHookInterop.GetWindowThreadProcessId(focusWindow, out var focusedPid);

        // GetKeyboardLayout(idThread) is the documented unprivileged way to get a
        // thread's HKL; GetKeyboardLayout(0) only returns the caller's layout.
        var layout = focusedTid != 0
            ? InputHookInterop.GetKeyboardLayout(focusedTid)
            : 0;

        if (layout == 0)
            layout = InputHookInterop.GetKeyboardLayout(0);

        // The focused hwnd may be a child window; GA_ROOT walks the parent chain
        // up to the top-level window so the PID check uses that window.
        var rootWindow = InputHookInterop.GetAncestor(focusWindow, GA_ROOT);
        var ownerWindow = rootWindow != 0 ? rootWindow : focusWindow;
        InputHookInterop.GetWindowThreadProcessId(ownerWindow, out var ownerPid);

        var inCurrentProcess = ownerPid != 0 && (int)ownerPid == _ourPid;
        return new KeyboardFocus(inCurrentProcess, layout);
    }

    public nint ForegroundWindow => InputHookInterop.GetForegroundWindow();
}
