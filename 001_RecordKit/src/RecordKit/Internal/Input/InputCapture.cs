using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using RecordKit.Internal.Interop;

namespace RecordKit.Internal.Input;

/// <summary>
/// Low-level mouse and keyboard hooks on a message-loop thread of their own.
/// The hook callbacks only copy the hook data and return; the events are built
/// on the same thread once the loop takes the wake-up message, and handed to
/// the sink with the moment (system-relative time) the hook saw them.
/// </summary>
internal sealed class InputCapture : IDisposable
{
    private const uint WM_KEYDOWN = 0x0100;
    private const uint WM_KEYUP = 0x0101;
    private const uint WM_SYSKEYDOWN = 0x0104;
    private const uint WM_SYSKEYUP = 0x0105;
    private const uint WM_MOUSEMOVE = 0x0200;
    private const uint WM_LBUTTONDOWN = 0x0201;
    private const uint WM_LBUTTONUP = 0x0202;
    private const uint WM_RBUTTONDOWN = 0x0204;
    private const uint WM_RBUTTONUP = 0x0205;
    private const uint WM_MBUTTONDOWN = 0x0207;
    private const uint WM_MBUTTONUP = 0x0208;
    private const uint WM_XBUTTONDOWN = 0x020B;
    private const uint WM_XBUTTONUP = 0x020C;
    private const uint WM_DRAIN = InputHookInterop.WM_APP + 1;

    // ToUnicodeEx flag (Windows 10 1607+): leave the keyboard state, and so
    // pending dead keys of the focused application, untouched.
    private const uint TOUNICODE_KEEP_STATE = 0x4;

    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;
    private const int VK_LSHIFT = 0xA0, VK_RSHIFT = 0xA1, VK_LCONTROL = 0xA2, VK_RCONTROL = 0xA3, VK_LMENU = 0xA4, VK_RMENU = 0xA5;
    private const int VK_LWIN = 0x5B, VK_RWIN = 0x5C;
    private const int VK_F1 = 0x70, VK_F24 = 0x87;

    private static readonly int[] ShiftStateKeys =
        [VK_SHIFT, VK_CONTROL, VK_MENU, VK_LSHIFT, VK_RSHIFT, VK_LCONTROL, VK_RCONTROL, VK_LMENU, VK_RMENU];

    private readonly ILogger _logger;
    private readonly IInputCoordinateMapper _mapper;
    private readonly IKeyboardProbe _keyboard;
    private readonly SharedRecorderState _sharedState;
    private readonly bool _captureMouse;
    private readonly bool _captureKeyboard;
    private readonly Action<RKInputEvent, TimeSpan> _emit;
    private readonly int _ourPid = Environment.ProcessId;

    // Kept in fields so the delegates outlive the hooks.
    private readonly LowLevelHookProc _mouseProc;
    private readonly LowLevelHookProc _keyboardProc;

    // Touched only on the hook thread.
    private readonly Queue<HookInput> _pending = new();
    private readonly List<RKMouseButton> _heldButtons = new();
    private readonly byte[] _keyState = new byte[256];
    private readonly char[] _chars = new char[16];
    private RKInputModifier[] _modifiers = [];
    private nint _mouseHook;
    private nint _keyboardHook;

    private readonly ManualResetEventSlim _ready = new();
    private Exception? _startError;
    private Thread? _thread;
    private uint _threadId;

    public InputCapture(
        ILogger logger,
        IInputCoordinateMapper mapper,
        IKeyboardProbe keyboard,
        SharedRecorderState sharedState,
        bool captureMouse,
        bool captureKeyboard,
        Action<RKInputEvent, TimeSpan> emit)
    {
        _logger = logger;
        _mapper = mapper;
        _keyboard = keyboard;
        _sharedState = sharedState;
        _captureMouse = captureMouse;
        _captureKeyboard = captureKeyboard;
        _emit = emit;
        _mouseProc = OnMouseHook;
        _keyboardProc = OnKeyboardHook;
    }

    /// <summary>Typed text: non-empty and free of control characters.</summary>
    public static bool IsPrintable(string? characters)
        => !string.IsNullOrEmpty(characters) && !characters.Any(char.IsControl);

    /// <summary>
    /// The modifiers held now, in <see cref="RKInputModifier"/> order. The key
    /// <paramref name="vk"/> of the event being handled counts as <paramref name="down"/>,
    /// since the asynchronous key state may not include it yet.
    /// </summary>
    public static RKInputModifier[] ReadModifiers(IKeyboardProbe keyboard, int vk = 0, bool down = false)
    {
        bool Held(int key) => key == vk ? down : keyboard.IsKeyDown(key);

        var modifiers = new List<RKInputModifier>(5);
        if (keyboard.IsCapsLockOn()) modifiers.Add(RKInputModifier.CapsLock);
        if (Held(VK_LSHIFT) || Held(VK_RSHIFT)) modifiers.Add(RKInputModifier.Shift);
        if (Held(VK_LCONTROL) || Held(VK_RCONTROL)) modifiers.Add(RKInputModifier.Control);
        if (Held(VK_LMENU) || Held(VK_RMENU)) modifiers.Add(RKInputModifier.Option);
        if (Held(VK_LWIN) || Held(VK_RWIN)) modifiers.Add(RKInputModifier.Command);
        return modifiers.ToArray();
    }

    public void Start()
    {
        var thread = new Thread(Run) { IsBackground = true, Name = "RecordKit input hooks" };
        thread.Start();
        _ready.Wait();
        if (_startError is { } error)
        {
            thread.Join();
            throw error;
        }
        _thread = thread;
        _logger.LogInformation("Input hooks installed (mouse={Mouse}, keyboard={Keyboard}, {Mapper})",
            _captureMouse, _captureKeyboard, _mapper.Describe());
    }

    public void Stop()
    {
        var thread = _thread;
        if (thread is null) return;
        _thread = null;
        if (!InputHookInterop.PostThreadMessageW(_threadId, InputHookInterop.WM_QUIT, 0, 0))
            _logger.LogWarning("PostThreadMessage(WM_QUIT) to the input hook thread failed: {Error}", Marshal.GetLastWin32Error());
        thread.Join();
        _logger.LogInformation("Input hooks removed");
    }

    public void Dispose() => Stop();

    private void Run()
    {
        try
        {
            _threadId = InputHookInterop.GetCurrentThreadId();
            var module = InputHookInterop.GetModuleHandleW(null);
            if (_captureMouse) _mouseHook = Install(InputHookInterop.WH_MOUSE_LL, _mouseProc, module);
            if (_captureKeyboard) _keyboardHook = Install(InputHookInterop.WH_KEYBOARD_LL, _keyboardProc, module);
        }
        catch (Exception ex)
        {
            _startError = ex;
            Unhook();
            _ready.Set();
            return;
        }
        _ready.Set();

        // GetMessage dispatches the hook callbacks; it returns 0 on WM_QUIT and -1 on failure.
        while (InputHookInterop.GetMessageW(out var msg, 0, 0, 0) > 0)
        {
            if (msg.message == WM_DRAIN) Drain();
        }

        Unhook();
        Drain();
    }

    private static nint Install(int idHook, LowLevelHookProc proc, nint module)
    {
        var hook = InputHookInterop.SetWindowsHookExW(idHook, proc, module, 0);
        if (hook == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"SetWindowsHookEx({idHook}) failed");
        return hook;
    }

    private void Unhook()
    {
        if (_mouseHook != 0) InputHookInterop.UnhookWindowsHookEx(_mouseHook);
        if (_keyboardHook != 0) InputHookInterop.UnhookWindowsHookEx(_keyboardHook);
        _mouseHook = 0;
        _keyboardHook = 0;
    }

    private nint OnMouseHook(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            var data = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            Enqueue(new HookInput(Stopwatch.GetElapsedTime(0), true, (uint)wParam, data.pt.x, data.pt.y, 0, 0));
        }
        return InputHookInterop.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
    }

    private nint OnKeyboardHook(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            var data = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            Enqueue(new HookInput(Stopwatch.GetElapsedTime(0), false, (uint)wParam, 0, 0, data.vkCode, data.scanCode));
        }
        return InputHookInterop.CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
    }

    private void Enqueue(HookInput input)
    {
        _pending.Enqueue(input);
        if (_pending.Count == 1)
            InputHookInterop.PostThreadMessageW(_threadId, WM_DRAIN, 0, 0);
    }

    private void Drain()
    {
        while (_pending.TryDequeue(out var input))
        {
            try
            {
                if (input.IsMouse) ProcessMouse(input);
                else ProcessKey(input);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Input event 0x{Message:X} could not be processed", input.Message);
            }
        }
    }

    private void ProcessMouse(in HookInput input)
    {
        RKMouseEventType type;
        RKMouseButton? button;
        if (input.Message == WM_MOUSEMOVE)
        {
            button = _heldButtons.Count > 0 ? _heldButtons[0] : null;
            type = button is null ? RKMouseEventType.Moved : RKMouseEventType.Dragged;
        }
        else if (ButtonChange(input.Message) is var (down, changed))
        {
            if (!down) _heldButtons.Remove(changed);
            else if (!_heldButtons.Contains(changed)) _heldButtons.Add(changed);
            type = down ? RKMouseEventType.Down : RKMouseEventType.Up;
            button = changed;
        }
        else return; // wheel

        var point = _mapper.Map(input.X, input.Y);
        if (_mapper.DropsOutsideObservations && !point.Inside) return;

        _emit(new RKMouseEvent
        {
            MouseEventType = type,
            Button = button,
            X = point.NormX,
            Y = point.NormY,
            TargetsCurrentProcess = type != RKMouseEventType.Moved && ForegroundIsOurs(),
            CursorType = _sharedState.CurrentCursor,
        }, input.Moment);
    }

    private static (bool Down, RKMouseButton Button)? ButtonChange(uint message) => message switch
    {
        WM_LBUTTONDOWN => (true, RKMouseButton.Primary),
        WM_LBUTTONUP => (false, RKMouseButton.Primary),
        WM_RBUTTONDOWN => (true, RKMouseButton.Secondary),
        WM_RBUTTONUP => (false, RKMouseButton.Secondary),
        WM_MBUTTONDOWN => (true, RKMouseButton.Center),
        WM_MBUTTONUP => (false, RKMouseButton.Center),
        WM_XBUTTONDOWN => (true, RKMouseButton.Other),
        WM_XBUTTONUP => (false, RKMouseButton.Other),
        _ => null,
    };

    private bool ForegroundIsOurs()
    {
        var foreground = _keyboard.ForegroundWindow;
        if (foreground == 0) return false;
        InputHookInterop.GetWindowThreadProcessId(foreground, out var pid);
        return pid != 0 && (int)pid == _ourPid;
    }

    private void ProcessKey(in HookInput input)
    {
        var down = input.Message is WM_KEYDOWN or WM_SYSKEYDOWN;
        if (!down && input.Message is not (WM_KEYUP or WM_SYSKEYUP)) return;
        var vk = (int)input.VkCode;

        var modifiers = ReadModifiers(_keyboard, vk, down);
        if (!modifiers.SequenceEqual(_modifiers))
        {
            _modifiers = modifiers;
            _emit(new RKInputModifiersChangedEvent { Modifiers = modifiers }, input.Moment);
        }
        if (IsModifierKey(vk)) return;

        var focus = _keyboard.ReadFocus();
        var characters = Translate(vk, input.ScanCode, modifiers, focus.Layout);
        _emit(new RKKeyboardEvent
        {
            KeyboardEventType = down ? RKKeyboardEventType.Down : RKKeyboardEventType.Up,
            KeyType = KeyTypeOf(vk),
            Characters = characters,
            Modifiers = modifiers,
            TargetsCurrentProcess = focus.InCurrentProcess,
        }, input.Moment);

        if (down && IsPrintable(characters) && modifiers.Any(m => m != RKInputModifier.CapsLock))
            _emit(new RKTypedWithModifiersEvent(), input.Moment);
    }

    private string? Translate(int vk, uint scanCode, RKInputModifier[] modifiers, nint layout)
    {
        // The hook thread's own key state does not follow the input of other
        // applications: the shift state comes from the asynchronous key state.
        InputHookInterop.GetKeyboardState(_keyState);
        foreach (var key in ShiftStateKeys)
            _keyState[key] = _keyboard.IsKeyDown(key) ? (byte)0x80 : (byte)0;
        _keyState[InputHookInterop.VK_CAPITAL] = modifiers.Contains(RKInputModifier.CapsLock) ? (byte)1 : (byte)0;

        var count = InputHookInterop.ToUnicodeEx((uint)vk, scanCode, _keyState, _chars, _chars.Length, TOUNICODE_KEEP_STATE, layout);
        return count > 0 ? new string(_chars, 0, count) : null;
    }

    private static bool IsModifierKey(int vk) => vk is VK_SHIFT or VK_CONTROL or VK_MENU
        or VK_LSHIFT or VK_RSHIFT or VK_LCONTROL or VK_RCONTROL or VK_LMENU or VK_RMENU
        or VK_LWIN or VK_RWIN or InputHookInterop.VK_CAPITAL;

    private static RKKeyboardKeyType KeyTypeOf(int vk) => vk switch
    {
        0x1B => RKKeyboardKeyType.Escape,
        0x08 => RKKeyboardKeyType.Delete,
        0x09 => RKKeyboardKeyType.Tab,
        0x0D => RKKeyboardKeyType.Return,
        0x20 => RKKeyboardKeyType.Space,
        0x25 => RKKeyboardKeyType.LeftArrow,
        0x26 => RKKeyboardKeyType.UpArrow,
        0x27 => RKKeyboardKeyType.RightArrow,
        0x28 => RKKeyboardKeyType.DownArrow,
        0x2E => RKKeyboardKeyType.DeleteForward,
        0x24 => RKKeyboardKeyType.Home,
        0x23 => RKKeyboardKeyType.End,
        0x21 => RKKeyboardKeyType.PageUp,
        0x22 => RKKeyboardKeyType.PageDown,
        0x0C => RKKeyboardKeyType.Clear,
        >= VK_F1 and <= VK_F24 => RKKeyboardKeyType.F1 + (vk - VK_F1),
        0x2C => RKKeyboardKeyType.PrintScreen,
        0x13 => RKKeyboardKeyType.Pause,
        0x91 => RKKeyboardKeyType.ScrollLock,
        0x90 => RKKeyboardKeyType.NumLock,
        0x5D => RKKeyboardKeyType.Menu,
        0xB3 => RKKeyboardKeyType.MediaPlayPause,
        0xB0 => RKKeyboardKeyType.MediaNext,
        0xB1 => RKKeyboardKeyType.MediaPrevious,
        0xB2 => RKKeyboardKeyType.MediaStop,
        0xAF => RKKeyboardKeyType.VolumeUp,
        0xAE => RKKeyboardKeyType.VolumeDown,
        0xAD => RKKeyboardKeyType.VolumeMute,
        _ => RKKeyboardKeyType.Character,
    };

    private readonly record struct HookInput(TimeSpan Moment, bool IsMouse, uint Message, int X, int Y, uint VkCode, uint ScanCode);
}
