/*
 * Listens for a global shortcut registered against a hidden message-only window, and optionally
 * watches every keystroke through a low-level keyboard hook to spot two quick taps of Ctrl. Both
 * paths end in the Pressed event, raised on the window's dispatcher thread with a Stopwatch
 * timestamp. Take first releases whatever was held, then registers the parsed combo and installs
 * the hook if asked; Release undoes both and resets the tap state, and Dispose calls it before
 * destroying the window. Parse turns text into modifier and virtual-key codes, while Describe
 * builds such text from a WPF key press.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using Summon.Core;
using static Summon.Core.Native;

namespace Summon.Ui;

// A global shortcut through RegisterHotKey, and optionally a double tap of Ctrl through a low-level keyboard hook
public sealed class Hotkey : IDisposable
{
    readonly HwndSource _window;
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable for as long as the
    /// hook is installed.
    /// </summary>
    readonly HookProc _proc;
    IntPtr _hook;
    /// <summary>
    /// _ctrlDown ignores auto-repeated Ctrl downs during one hold; _otherSinceDown marks that
    /// another key went down during the hold, which spoils it as a tap.
    /// </summary>
    bool _ctrlDown, _otherSinceDown;
    /// <summary>
    /// Both in TickCount64 milliseconds; _downAt is when Ctrl went down, _tapAt is when the last
    /// valid tap ended, with 0 meaning no tap is pending.
    /// </summary>
    long _downAt, _tapAt;

    // Fired on the UI thread, with the moment the tick was taken
    public event Action<long>? Pressed;
    public IntPtr Handle => _window.Handle;
    public bool Held { get; private set; }
    public bool Hooked => _hook != IntPtr.Zero;
    public string Problem { get; private set; } = "";

    public Hotkey()
    {
        // HWND_MESSAGE makes a message-only window, never shown, whose only job is to receive
        // WM_HOTKEY.
        _window = new HwndSource(new HwndSourceParameters("Summon.Hotkey") { ParentWindow = HWND_MESSAGE, WindowStyle = 0 });
        _window.AddHook(WndProc);
        _proc = Hook;
    }

    nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Id 1 is the only id this class registers, so other hotkey messages are left unhandled.
        if (msg == WM_HOTKEY && wParam.ToInt32() == 1) { handled = true; Pressed?.Invoke(Stopwatch.GetTimestamp()); }
        return IntPtr.Zero;
    }

    // "Ctrl+Space", or nothing when it cannot be used
    public static (uint Mods, uint Key)? Parse(string combo)
    {
        uint mods = 0, key = 0;
        // Empty pieces are dropped, so "ctrl + space" and "Ctrl++Space" both give MOD_CONTROL and
        // the virtual key of Key.Space; a second key token overwrites the first.
        foreach (var part in combo.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            switch (part.ToLowerInvariant())
            {
                case "alt": mods |= MOD_ALT; break;
                case "ctrl" or "control": mods |= MOD_CONTROL; break;
                case "shift": mods |= MOD_SHIFT; break;
                case "win" or "windows": mods |= MOD_WIN; break;
                default:
                    // Any unknown token makes the whole combo unusable rather than being skipped.
                    if (!Enum.TryParse<Key>(part, true, out var k) || k == Key.None) return null;
                    key = (uint)KeyInterop.VirtualKeyFromKey(k);
                    break;
            }
        // Needs both a key and a modifier, so "Space" alone or "Ctrl+Shift" returns null.
        return key != 0 && mods != 0 ? (mods, key) : null;
    }

    // One key with at least one modifier other than Shift alone
    public static string? Describe(Key key, ModifierKeys mods)
    {
        // Modifier keys themselves, and Key.System which WPF reports while Alt is involved, cannot
        // be the main key.
        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin
            or Key.System) return null;
        if (mods == ModifierKeys.None || mods == ModifierKeys.Shift) return null;
        var parts = new List<string>();
        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        // The enum name, such as "Space", is what Parse reads back, so the text round-trips.
        parts.Add(key.ToString());
        return string.Join("+", parts);
    }

    public bool Take(string combo, bool doubleCtrl)
    {
        Release();
        Problem = "";
        // MOD_NOREPEAT stops a held combo from firing over and over; error 1409 is singled out to
        // tell the user another program owns the combo.
        if (Parse(combo) is var (mods, key)) { Held = RegisterHotKey(_window.Handle, 1, mods | MOD_NOREPEAT, key); if (!Held) Problem = Marshal.GetLastWin32Error() == 1409 ? combo + " is already taken by another program." : "Windows would not register " + combo + "."; }
        else Problem = "“" + combo + "” is not a usable shortcut.";
        if (doubleCtrl)
        {
            // Thread id 0 makes the hook system-wide; its callback runs on this thread, which must
            // pump messages.
            _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
            // Trim drops the leading space when the shortcut itself raised no problem.
            if (_hook == IntPtr.Zero) Problem = (Problem + " The double tap of Ctrl could not be set up.").Trim();
        }
        // Succeeds if either path works, while Problem may still describe the half that failed.
        return Held || Hooked;
    }

    public void Release()
    {
        if (Held) UnregisterHotKey(_window.Handle, 1);
        Held = false;
        if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _ctrlDown = false;
        // Clears a half-finished tap so it cannot pair with a press after the next Take.
        _tapAt = 0;
    }

    nint Hook(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            // The first field of the hook's struct is the virtual-key code.
            var which = (uint)Marshal.ReadInt32(lParam);
            var messageKey = wParam.ToInt32();
            var isCtrl = which is VK_LCONTROL or VK_RCONTROL;
            var now = Environment.TickCount64;
            if (messageKey is WM_KEYDOWN or WM_SYSKEYDOWN)
            {
                // Another key cancels any pending tap. A fresh Ctrl press less than 400 ms after a
                // tap ended fires: tap released at 1000, press at 1250 gives 250 and raises
                // Pressed on press, not release, posted to the dispatcher so the hook returns
                // quickly.
                if (!isCtrl) { _otherSinceDown = true; _tapAt = 0; }
                else if (!_ctrlDown) { _ctrlDown = true; _otherSinceDown = false; _downAt = now; if (_tapAt != 0 && now - _tapAt < 400) { _tapAt = 0; var at = Stopwatch.GetTimestamp(); _window.Dispatcher.BeginInvoke(() => Pressed?.Invoke(at)); } }
            }
            else if (messageKey is WM_KEYUP or WM_SYSKEYUP && isCtrl)
            {
                // A tap is a hold under 300 ms with no other key: down 1000, up 1200 sets _tapAt
                // to 1200; up at 1350 gives 0.
                _tapAt = _ctrlDown && !_otherSinceDown && now - _downAt < 300 ? now : 0;
                _ctrlDown = false;
            }
        }
        // Every key is passed on, so the hook never swallows input.
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    public void Dispose() { Release(); _window.Dispose(); }
}
