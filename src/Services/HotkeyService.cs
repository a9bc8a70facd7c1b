using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace WelriLor.Services;

/// <summary>
/// Global hotkeys through RegisterHotKey: dictation (with key-up for hold-to-record), diary and
/// translate. A dictation hotkey made of modifiers only (modifiers "Ctrl", key "Shift") cannot be
/// registered with Windows, so its keys are polled instead.
/// </summary>
public class HotkeyService : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const int DictationId = 1, DiaryId = 2, TranslateId = 3;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    public event Action? HotkeyPressed;
    public event Action? HotkeyReleased;
    public event Action? DiaryHotkeyPressed;
    public event Action? TranslateHotkeyPressed;

    private HwndSource? _source;
    private IntPtr _hwnd;
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(30) };
    private bool _holdMode;
    private int[] _comboKeys = [];
    private bool _modifierOnly;
    private bool _comboDown;

    public HotkeyService()
    {
        _poll.Tick += OnPoll;
    }

    public bool Register(IntPtr hwnd, string modifiers, string key)
    {
        Attach(hwnd);
        var mods = ParseModifiers(modifiers);
        var keyModifierVk = ModifierVk(key);
        _comboKeys = [.. modifiers.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(m => ModifierVk(m) ?? 0), keyModifierVk ?? KeyVk(key)];

        _modifierOnly = keyModifierVk != null;
        if (_modifierOnly)
        {
            _comboDown = false;
            _poll.Start();
            return true;
        }
        return RegisterHotKey(hwnd, DictationId, mods | MOD_NOREPEAT, (uint)KeyVk(key));
    }

    public void SetHoldMode(bool holdMode) => _holdMode = holdMode;

    public bool RegisterDiaryHotkey(IntPtr hwnd, string modifiers, string key) => RegisterExtra(hwnd, DiaryId, modifiers, key);

    public bool RegisterTranslateHotkey(IntPtr hwnd, string modifiers, string key) => RegisterExtra(hwnd, TranslateId, modifiers, key);

    /// <summary>
    /// An empty modifier or key means the hotkey is not set.
    /// </summary>
    private bool RegisterExtra(IntPtr hwnd, int id, string modifiers, string key)
    {
        if (string.IsNullOrWhiteSpace(modifiers) || string.IsNullOrWhiteSpace(key)) return false;
        Attach(hwnd);
        return RegisterHotKey(hwnd, id, ParseModifiers(modifiers) | MOD_NOREPEAT, (uint)KeyVk(key));
    }

    public void Unregister()
    {
        _poll.Stop();
        _comboDown = false;
        if (_hwnd == IntPtr.Zero) return;
        UnregisterHotKey(_hwnd, DictationId);
        UnregisterHotKey(_hwnd, DiaryId);
        UnregisterHotKey(_hwnd, TranslateId);
        _source?.RemoveHook(WndProc);
        _source = null;
        _hwnd = IntPtr.Zero;
    }

    private void Attach(IntPtr hwnd)
    {
        if (_source != null) return;
        _hwnd = hwnd;
        _source = HwndSource.FromHwnd(hwnd);
        _source?.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_HOTKEY) return IntPtr.Zero;
        switch (wParam.ToInt32())
        {
            case DictationId:
                HotkeyPressed?.Invoke();
                // Windows reports only the key-down; in hold mode the key is watched until it is let go.
                if (_holdMode)
                {
                    _comboDown = true;
                    _poll.Start();
                }
                break;
            case DiaryId:
                DiaryHotkeyPressed?.Invoke();
                break;
            case TranslateId:
                TranslateHotkeyPressed?.Invoke();
                break;
            default:
                return IntPtr.Zero;
        }
        handled = true;
        return IntPtr.Zero;
    }

    private void OnPoll(object? sender, EventArgs e)
    {
        bool down = _comboKeys.Length > 0 && _comboKeys.All(IsHeld);
        if (down && !_comboDown && _modifierOnly)
        {
            _comboDown = true;
            HotkeyPressed?.Invoke();
        }
        else if (!down && _comboDown)
        {
            _comboDown = false;
            if (!_modifierOnly) _poll.Stop();
            if (_holdMode) HotkeyReleased?.Invoke();
        }
    }

    private static bool IsHeld(int vk) =>
        (GetAsyncKeyState(vk) & 0x8000) != 0 || (vk == 0x5B && (GetAsyncKeyState(0x5C) & 0x8000) != 0);

    private static uint ParseModifiers(string modifiers)
    {
        uint mods = 0;
        foreach (var m in modifiers.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            mods |= m switch
            {
                "Ctrl" => MOD_CONTROL,
                "Alt" => MOD_ALT,
                "Shift" => MOD_SHIFT,
                "Win" => MOD_WIN,
                _ => 0u
            };
        }
        return mods;
    }

    /// <summary>
    /// The virtual key of a modifier name, or null for any other key.
    /// </summary>
    private static int? ModifierVk(string name) => name switch
    {
        "Ctrl" => 0x11,
        "Alt" => 0x12,
        "Shift" => 0x10,
        "Win" => 0x5B,
        _ => null
    };

    /// <summary>
    /// Keys are saved by their WPF name (Key.ToString()), for example "Q", "D1" or "F5".
    /// </summary>
    private static int KeyVk(string key) =>
        Enum.TryParse<Key>(key, out var k) ? KeyInterop.VirtualKeyFromKey(k) : 0;

    public void Dispose() => Unregister();
}
