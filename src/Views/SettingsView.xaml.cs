/*
 * Backs a settings panel: Initialize receives the shared config (and optionally the audio
 * service), copies its values into the controls, and fills the device pickers while _loading
 * suppresses the change handlers. After that, each handler writes its control's value straight
 * back into _config.Config. A few handlers also apply side effects: the startup registry entry,
 * the UI culture, Whisper model files, or restarting the level meters. Three hotkey boxes capture
 * key combinations while focused by reading live modifier state through GetAsyncKeyState. The
 * output meter draws from a WASAPI loopback capture and the input meter from AudioService level
 * events. OnSaveSettings persists the config and raises SettingsSaved.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelriLor.Helpers;
using WelriLor.Models;
using WelriLor.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace WelriLor.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Holds the same config object that the host passes to Initialize; every handler below reads
    /// it and writes into it.
    /// </summary>
    private ConfigService _config;
    /// <summary>
    /// Optional, so the input meter and device switching are skipped when Initialize is given no
    /// audio service.
    /// </summary>
    private AudioService? _audio;
    /// <summary>
    /// Loopback capture of the selected output endpoint, kept from StartLevelMonitor until
    /// StopLevelMonitor stops and disposes it.
    /// </summary>
    private WasapiLoopbackCapture? _outputMonitor;
    /// <summary>
    /// True only while the main hotkey box has focus and no full combination has been recorded yet;
    /// the key handlers ignore input otherwise.
    /// </summary>
    private bool _isCapturingHotkey;
    private bool _isCapturingDiaryHotkey;
    private bool _isCapturingTranslateHotkey;
    /// <summary>
    /// Shorthand for the shared translation lookup used for the localized display strings.
    /// </summary>
    private static TranslationSource T => TranslationSource.Instance;
    public event Action? SettingsSaved;

    /// <summary>
    /// GetAsyncKeyState reports the physical state of a key at call time, independent of the WPF
    /// event that triggered the handler.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Starts true so control events fired while the XAML is built are ignored; Initialize sets it
    /// again around loading.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Last non-empty set of held modifiers for the main hotkey, used by OnHotkeyKeyUp to turn a
    /// released modifier-only combination into a hotkey.
    /// </summary>
    private List<string> _heldMods = new();
    private List<string> _diaryHeldMods = new();
    private List<string> _translateHeldMods = new();

    public SettingsView()
    {
        InitializeComponent();
        // Clearing the flag here means events raised after the XAML is built reach handlers.
        // Those handlers would use a config that has not been set yet, so Initialize must run
        // before the user interacts with the view.
        _loading = false;
    }

    /// <summary>
    /// Must run before the view is used. Setting the controls raises Checked and SelectionChanged
    /// events, and the _loading guard stops those handlers from writing back or restarting the
    /// meters.
    /// </summary>
    public void Initialize(ConfigService config, AudioService? audio = null)
    {
        _config = config;
        _audio = audio;
        _loading = true;
        LoadFromConfig();
        PopulateAudioDevices();
        _loading = false;
    }

    private void PopulateAudioDevices()
    {
        // Populate input devices (microphone)
        InputDevicePicker.Items.Clear();
        // Each device's position in this list becomes its Tag, and that index is what gets stored
        // in InputDeviceIndex and passed to SetDevice.
        var inputDevices = AudioService.GetInputDevices();
        for (int i = 0; i < inputDevices.Count; i++)
        {
            InputDevicePicker.Items.Add(new ComboBoxItem
            {
                Content = inputDevices[i],
                Tag = i
            });
        }
        // Keeps the picker from being empty; its Tag of 0 still parses as an index in
        // OnInputDeviceChanged.
        if (inputDevices.Count == 0)
            InputDevicePicker.Items.Add(new ComboBoxItem { Content = T["Settings_NoDevices"], Tag = 0 });

        // Clamps a stale saved index to the current device list. For example, a saved index 5 with
        // three devices gives min(5, 2) = 2, and with no devices max(-1, 0) = 0 selects the
        // placeholder.
        var inputIdx = Math.Min(_config.Config.InputDeviceIndex, Math.Max(inputDevices.Count - 1, 0));
        InputDevicePicker.SelectedIndex = inputIdx;

        // Populate output devices
        OutputDevicePicker.Items.Clear();
        try
        {
            // Only active render endpoints are listed, and each endpoint ID is stored as the Tag
            // so the selection can be saved and later reopened by ID.
            using var enumerator = new MMDeviceEnumerator();
            var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            int found = 0;
            for (int i = 0; i < devices.Count; i++)
            {
                var d = devices[i];
                OutputDevicePicker.Items.Add(new ComboBoxItem
                {
                    Content = d.FriendlyName,
                    Tag = d.ID
                });
                // If the saved ID matches no listed endpoint, found stays 0, so the first device
                // is selected.
                if (d.ID == _config.Config.OutputDeviceId)
                    found = i;
            }
            if (devices.Count == 0)
                OutputDevicePicker.Items.Add(new ComboBoxItem { Content = T["Settings_NoDevices"], Tag = "" });
            OutputDevicePicker.SelectedIndex = found;
        }
        catch
        {
            // Used when enumeration throws. The empty-string Tag makes StartLevelMonitor open the
            // default loopback device.
            OutputDevicePicker.Items.Add(new ComboBoxItem { Content = T["Settings_DefaultOutput"], Tag = "" });
            OutputDevicePicker.SelectedIndex = 0;
        }
    }

    private void OnOutputDeviceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (OutputDevicePicker.SelectedItem is not ComboBoxItem item) return;
        // A missing or non-string Tag becomes the empty string, which the output meter treats as
        // the default device.
        _config.Config.OutputDeviceId = item.Tag as string ?? "";
        // The loopback capture is tied to one device, so it is disposed and rebuilt for the new
        // endpoint.
        StopLevelMonitor();
        StartLevelMonitor();
    }

    private void OnInputDeviceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (InputDevicePicker.SelectedItem is not ComboBoxItem item) return;
        // Safe to unbox because every input item, including the placeholder, gets an int Tag in
        // PopulateAudioDevices.
        var idx = (int)item.Tag;
        _config.Config.InputDeviceIndex = idx;
        // The input meter is restarted after switching so that it reads from the newly chosen
        // microphone.
        _audio?.SetDevice(idx);
        _audio?.StopLevelMonitor();
        _audio?.StartLevelMonitor();
    }

    /// <summary>
    /// Pairs with StopLevelMonitor; calling it twice without a stop subscribes OnInputLevel twice
    /// and replaces _outputMonitor.
    /// </summary>
    public void StartLevelMonitor()
    {
        if (_audio == null) return;
        _audio.AudioLevelChanged += OnInputLevel;
        _audio.StartLevelMonitor();

        // Output level monitor
        try
        {
            // A stored endpoint ID is opened directly; otherwise the parameterless constructor
            // captures the default render device.
            var outputDeviceId = _config.Config.OutputDeviceId;
            if (!string.IsNullOrEmpty(outputDeviceId))
            {
                using var enumerator = new MMDeviceEnumerator();
                var device = enumerator.GetDevice(outputDeviceId);
                _outputMonitor = new WasapiLoopbackCapture(device);
            }
            else
            {
                _outputMonitor = new WasapiLoopbackCapture();
            }

            // The wave format is read once, before recording starts, and the DataAvailable handler
            // below captures these values.
            bool isFloat = _outputMonitor.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat;
            int bytesPerSample = _outputMonitor.WaveFormat.BitsPerSample / 8;
            int channels = _outputMonitor.WaveFormat.Channels;

            _outputMonitor.DataAvailable += (_, e) =>
            {
                float max = 0;
                // One stride covers a full frame, so only the first channel of each frame is
                // sampled. For 16-bit stereo, bytesPerSample is 2 and stride is 4, so the bytes at
                // offsets 0, 4, 8 and so on are read.
                int stride = bytesPerSample * channels;
                // The loop requires a whole frame to be left, so a trailing partial frame in the
                // buffer is never read.
                for (int i = 0; i + stride <= e.BytesRecorded; i += stride)
                {
                    // Float samples are used as is. Otherwise the bytes are read as a signed
                    // 16-bit value and divided by 32768 to reach roughly the range -1 to 1 before
                    // taking the magnitude.
                    float val = isFloat
                        ? Math.Abs(BitConverter.ToSingle(e.Buffer, i))
                        : Math.Abs(BitConverter.ToInt16(e.Buffer, i) / 32768f);
                    if (val > max) max = val;
                }
                // DataAvailable runs off the UI thread, so the width change is queued on the
                // dispatcher without blocking the capture.
                Dispatcher.BeginInvoke(() =>
                {
                    // The peak is amplified three times and clamped to the track width. With a
                    // 200-pixel track, a peak of 0.2 gives 120 pixels, and any peak of 1/3 or more
                    // fills the bar.
                    var trackW = OutputLevelTrack.ActualWidth;
                    if (trackW > 0)
                        OutputLevelFill.Width = Math.Min(max * 3f * trackW, trackW);
                });
            };
            _outputMonitor.StartRecording();
        }
        catch { }
    }

    /// <summary>
    /// Detaches and stops in the reverse order of StartLevelMonitor, then zeroes both bars
    /// synchronously on the UI thread.
    /// </summary>
    public void StopLevelMonitor()
    {
        if (_audio == null) return;
        _audio.AudioLevelChanged -= OnInputLevel;
        _audio.StopLevelMonitor();
        _outputMonitor?.StopRecording();
        _outputMonitor?.Dispose();
        _outputMonitor = null;
        Dispatcher.Invoke(() =>
        {
            AudioLevelFill.Width = 0;
            OutputLevelFill.Width = 0;
        });
    }

    /// <summary>
    /// Called from the audio service's level event; it uses the same times-three, clamp-to-width
    /// scaling as the output meter.
    /// </summary>
    private void OnInputLevel(float level)
    {
        Dispatcher.BeginInvoke(() =>
        {
            var trackW = AudioLevelTrack.ActualWidth;
            if (trackW > 0)
                AudioLevelFill.Width = Math.Min(level * 3f * trackW, trackW);
        });
    }

    private void LoadFromConfig()
    {
        // Only reads values into controls, except for the Whisper model path, which is corrected
        // in the config itself.
        var c = _config.Config;

        // Hotkey
        HotkeyDisplay.Text = $"{c.HotkeyModifiers}+{c.HotkeyKey}";
        // An unset diary hotkey shows a localized hint instead of a bare "+".
        DiaryHotkeyDisplay.Text = string.IsNullOrWhiteSpace(c.DiaryHotkeyModifiers) ? T["Settings_NotSetClick"] : $"{c.DiaryHotkeyModifiers}+{c.DiaryHotkeyKey}";
        HoldToRecordToggle.IsChecked = c.HoldToRecord;
        StartOnStartupToggle.IsChecked = c.StartOnStartup;

        // Cleanup mode
        CleanupQuality.IsChecked = c.CleanupMode == CleanupMode.Quality;
        CleanupFast.IsChecked = c.CleanupMode == CleanupMode.Fast;
        CleanupNone.IsChecked = c.CleanupMode == CleanupMode.None;

        // Island mode
        IslandMinimized.IsChecked = c.IslandMode == IslandMode.Minimized;
        IslandOnScreen.IsChecked = c.IslandMode == IslandMode.OnScreen;

        // Translation hotkey / languages
        TranslateHotkeyDisplay.Text = string.IsNullOrWhiteSpace(c.TranslateHotkeyModifiers) ? "Not set — click to assign" : $"{c.TranslateHotkeyModifiers}+{c.TranslateHotkeyKey}";
        // Selects the picker item whose Tag equals the saved code; if none matches, the XAML
        // default selection stays.
        foreach (ComboBoxItem item in TranslateSourcePicker.Items)
        {
            if (item.Tag as string == c.TranslateSourceLang) { TranslateSourcePicker.SelectedItem = item; break; }
        }
        foreach (ComboBoxItem item in TranslateTargetPicker.Items)
        {
            if (item.Tag as string == c.TranslateTargetLang) { TranslateTargetPicker.SelectedItem = item; break; }
        }

        // STT engine
        SttCloud.IsChecked = c.SttEngine == SttEngine.Groq;
        SttLocal.IsChecked = c.SttEngine == SttEngine.WhisperLocal;
        // The local Whisper options are shown only when the local engine is the saved choice,
        // matching what OnSttModeChanged does later.
        LocalSttPanel.Visibility = c.SttEngine == SttEngine.WhisperLocal ? Visibility.Visible : Visibility.Collapsed;

        // Whisper model selection
        foreach (ComboBoxItem item in WhisperModelPicker.Items)
        {
            if (item.Tag as string == c.WhisperModelSize)
            {
                WhisperModelPicker.SelectedItem = item;
                break;
            }
        }
        // Validate model path (clear if deleted)
        if (string.IsNullOrEmpty(c.WhisperModelPath))
        {
            // Check if selected model exists anyway
            var path = Path.Combine(_config.GetWhisperModelsDir(), $"ggml-{c.WhisperModelSize}.bin");
            // Adopts a model file that already exists in the models directory under the standard
            // name, for example ggml-base.bin when the size is "base".
            if (File.Exists(path))
                c.WhisperModelPath = path;
        }
        // A stored path whose file has been deleted is cleared, so an empty path always means that
        // no model is available.
        if (!string.IsNullOrEmpty(c.WhisperModelPath) && !File.Exists(c.WhisperModelPath))
            c.WhisperModelPath = "";

        // Language
        foreach (ComboBoxItem item in LanguagePicker.Items)
        {
            if (item.Tag as string == c.Language)
            {
                LanguagePicker.SelectedItem = item;
                break;
            }
        }

        // App language
        foreach (ComboBoxItem item in AppLanguagePicker.Items)
        {
            if (item.Tag as string == c.AppLanguage)
            {
                AppLanguagePicker.SelectedItem = item;
                break;
            }
        }
    }

    /// <summary>
    /// Entering the box starts capture and clears any modifiers left from an earlier attempt.
    /// </summary>
    private void OnHotkeyGotFocus(object sender, RoutedEventArgs e)
    {
        _isCapturingHotkey = true;
        _heldMods = new List<string>();
        HotkeyDisplay.Text = T["Settings_PressKeyCombination"];
    }

    /// <summary>
    /// Leaving the box without completing a combination restores the display from the saved config,
    /// so a partial capture changes nothing.
    /// </summary>
    private void OnHotkeyLostFocus(object sender, RoutedEventArgs e)
    {
        _isCapturingHotkey = false;
        HotkeyDisplay.Text = $"{_config.Config.HotkeyModifiers}+{_config.Config.HotkeyKey}";
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState's result is set while the key is down.
    /// </summary>
    private static bool IsKeyHeld(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// Completes the hotkey when a non-modifier key is pressed while at least one modifier is held.
    /// </summary>
    private void OnHotkeyKeyDown(object sender, KeyEventArgs e)
    {
        if (!_isCapturingHotkey) return;
        // Marked handled so the captured keys do not also act as shortcuts elsewhere in the
        // window.
        e.Handled = true;

        // Alt combinations arrive as Key.System, and the real key is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Modifiers are always collected in the order Ctrl, Alt, Shift, Win, which fixes their
        // order in the saved string.
        var mods = new List<string>();
        if (IsKeyHeld(0x11)) mods.Add("Ctrl");
        if (IsKeyHeld(0x12)) mods.Add("Alt");
        if (IsKeyHeld(0x10)) mods.Add("Shift");
        if (IsKeyHeld(0x5B) || IsKeyHeld(0x5C)) mods.Add("Win");

        bool isModifierOnly = key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin
                or Key.ImeProcessed or Key.DeadCharProcessed;

        // A modifier press only updates the hint and records the held set. Capture stays open so a
        // later key, or the release logic in OnHotkeyKeyUp, can finish it.
        if (isModifierOnly)
        {
            if (mods.Count > 0)
            {
                _heldMods = new List<string>(mods);
                HotkeyDisplay.Text = string.Join("+", mods) + T["Settings_ReleaseOrPress"];
            }
            return;
        }

        // A plain key with no modifier is ignored, so the main hotkey always has at least one
        // modifier.
        if (mods.Count == 0) return;

        _config.Config.HotkeyModifiers = string.Join("+", mods);
        _config.Config.HotkeyKey = key.ToString();
        HotkeyDisplay.Text = $"{string.Join("+", mods)}+{key}";
        _isCapturingHotkey = false;
        // Clearing focus fires OnHotkeyLostFocus. Because the config was already updated, that
        // handler redisplays the new combination.
        Keyboard.ClearFocus();
    }

    private void OnHotkeyKeyUp(object sender, KeyEventArgs e)
    {
        if (!_isCapturingHotkey) return;
        e.Handled = true;

        // Runs at Input priority with a 30 ms wait, so the async key state reflects the release
        // before the modifiers are re-read. The flag is checked again after the wait in case a key
        // press finished capture in the meantime.
        Dispatcher.InvokeAsync(async () =>
        {
            if (!_isCapturingHotkey) return;
            await Task.Delay(30);
            if (!_isCapturingHotkey) return;

            var mods = new List<string>();
            if (IsKeyHeld(0x11)) mods.Add("Ctrl");
            if (IsKeyHeld(0x12)) mods.Add("Alt");
            if (IsKeyHeld(0x10)) mods.Add("Shift");
            if (IsKeyHeld(0x5B) || IsKeyHeld(0x5C)) mods.Add("Win");

            // When every modifier is up and at least two were held, the last one becomes the key.
            // For example, holding Ctrl+Shift and releasing saves "Ctrl" as modifiers and "Shift"
            // as the key, and shows "Ctrl+Shift".
            if (mods.Count == 0 && _heldMods.Count >= 2)
            {
                var lastMod = _heldMods[^1];
                var remainingMods = _heldMods[..^1];
                _config.Config.HotkeyModifiers = string.Join("+", remainingMods);
                _config.Config.HotkeyKey = lastMod;
                HotkeyDisplay.Text = string.Join("+", _heldMods);
                _isCapturingHotkey = false;
                _heldMods = new List<string>();
                Keyboard.ClearFocus();
            }
            else if (mods.Count > 0)
            {
                _heldMods = mods;
                HotkeyDisplay.Text = string.Join("+", mods) + T["Settings_ReleaseOrPress"];
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// The diary and translate boxes use the same press-to-capture flow as the main hotkey, but
    /// without release-to-assign. Their KeyUp handlers only swallow the event.
    /// </summary>
    private void OnDiaryHotkeyGotFocus(object sender, RoutedEventArgs e)
    {
        _isCapturingDiaryHotkey = true;
        DiaryHotkeyDisplay.Text = T["Settings_PressKeyCombination"];
    }

    private void OnDiaryHotkeyLostFocus(object sender, RoutedEventArgs e)
    {
        _isCapturingDiaryHotkey = false;
        // An unset diary hotkey shows the localized "not set" hint again.
        DiaryHotkeyDisplay.Text = string.IsNullOrWhiteSpace(_config.Config.DiaryHotkeyModifiers) ? T["Settings_NotSetClick"] : $"{_config.Config.DiaryHotkeyModifiers}+{_config.Config.DiaryHotkeyKey}";
    }

    private void OnDiaryHotkeyKeyDown(object sender, KeyEventArgs e)
    {
        if (!_isCapturingDiaryHotkey) return;
        e.Handled = true;

        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        var mods = new List<string>();
        // Unlike the main hotkey, only Ctrl, Alt and Shift are recorded here, so a Win key is
        // never saved as part of this combination.
        if (IsKeyHeld(0x11)) mods.Add("Ctrl");
        if (IsKeyHeld(0x12)) mods.Add("Alt");
        if (IsKeyHeld(0x10)) mods.Add("Shift");

        bool isModifierOnly = key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin
                or Key.ImeProcessed or Key.DeadCharProcessed;

        if (isModifierOnly)
        {
            if (mods.Count > 0)
            {
                _diaryHeldMods = new List<string>(mods);
                DiaryHotkeyDisplay.Text = string.Join("+", mods) + " + ...";
            }
            return;
        }

        // As with the main hotkey, at least one modifier is required before a key is accepted.
        if (mods.Count == 0) return;

        _config.Config.DiaryHotkeyModifiers = string.Join("+", mods);
        _config.Config.DiaryHotkeyKey = key.ToString();
        DiaryHotkeyDisplay.Text = $"{string.Join("+", mods)}+{key}";
        _isCapturingDiaryHotkey = false;
        Keyboard.ClearFocus();
    }

    private void OnDiaryHotkeyKeyUp(object sender, KeyEventArgs e)
    {
        if (!_isCapturingDiaryHotkey) return;
        e.Handled = true;
    }

    private void OnTranslateHotkeyGotFocus(object sender, RoutedEventArgs e)
    {
        _isCapturingTranslateHotkey = true;
        TranslateHotkeyDisplay.Text = T["Settings_PressKeyCombination"];
    }

    private void OnTranslateHotkeyLostFocus(object sender, RoutedEventArgs e)
    {
        _isCapturingTranslateHotkey = false;
        // Leaving without completing a combination restores either the saved translate hotkey or
        // the unset hint.
        TranslateHotkeyDisplay.Text = string.IsNullOrWhiteSpace(_config.Config.TranslateHotkeyModifiers) ? "Not set — click to assign" : $"{_config.Config.TranslateHotkeyModifiers}+{_config.Config.TranslateHotkeyKey}";
    }

    private void OnTranslateHotkeyKeyDown(object sender, KeyEventArgs e)
    {
        if (!_isCapturingTranslateHotkey) return;
        e.Handled = true;

        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        var mods = new List<string>();
        // Only Ctrl, Alt and Shift are recorded, the same set as for the diary hotkey.
        if (IsKeyHeld(0x11)) mods.Add("Ctrl");
        if (IsKeyHeld(0x12)) mods.Add("Alt");
        if (IsKeyHeld(0x10)) mods.Add("Shift");

        bool isModifierOnly = key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin
                or Key.ImeProcessed or Key.DeadCharProcessed;

        if (isModifierOnly)
        {
            if (mods.Count > 0)
            {
                _translateHeldMods = new List<string>(mods);
                TranslateHotkeyDisplay.Text = string.Join("+", mods) + " + ...";
            }
            return;
        }

        if (mods.Count == 0) return;

        _config.Config.TranslateHotkeyModifiers = string.Join("+", mods);
        _config.Config.TranslateHotkeyKey = key.ToString();
        TranslateHotkeyDisplay.Text = $"{string.Join("+", mods)}+{key}";
        _isCapturingTranslateHotkey = false;
        Keyboard.ClearFocus();
    }

    private void OnTranslateHotkeyKeyUp(object sender, KeyEventArgs e)
    {
        if (!_isCapturingTranslateHotkey) return;
        e.Handled = true;
    }

    /// <summary>
    /// The fallbacks "auto" and "es" apply only when the selected item has no string Tag.
    /// </summary>
    private void OnTranslateSourceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (TranslateSourcePicker.SelectedItem is ComboBoxItem item)
            _config.Config.TranslateSourceLang = item.Tag as string ?? "auto";
    }

    private void OnTranslateTargetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (TranslateTargetPicker.SelectedItem is ComboBoxItem item)
            _config.Config.TranslateTargetLang = item.Tag as string ?? "es";
    }

    /// <summary>
    /// IsChecked is a nullable bool, so comparing with true treats the indeterminate state as off.
    /// </summary>
    private void OnHoldModeToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _config.Config.HoldToRecord = HoldToRecordToggle.IsChecked == true;
    }

    private void OnStartupToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var enabled = StartOnStartupToggle.IsChecked == true;
        _config.Config.StartOnStartup = enabled;
        try
        {
            // The per-user Run key lists programs launched at sign-in. When the key cannot be
            // opened, nothing changes beyond the config flag.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", writable: true);
            if (key == null) return;
            if (enabled)
            {
                // The path is quoted so that a path containing spaces stays one command, and the
                // value is written only when the process path is known.
                var exePath = Environment.ProcessPath ?? "";
                if (!string.IsNullOrEmpty(exePath))
                    key.SetValue("WelriLor", $"\"{exePath}\"");
            }
            else
                key.DeleteValue("WelriLor", false);
        }
        catch { }
    }

    /// <summary>
    /// Fired by either radio button; reading only SttLocal decides the engine, and any other state
    /// maps to Groq.
    /// </summary>
    private void OnSttModeChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var isLocal = SttLocal.IsChecked == true;
        _config.Config.SttEngine = isLocal ? SttEngine.WhisperLocal : SttEngine.Groq;
        LocalSttPanel.Visibility = isLocal ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnWhisperModelChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (WhisperModelPicker.SelectedItem is ComboBoxItem item)
        {
            var modelSize = item.Tag as string ?? "base";
            _config.Config.WhisperModelSize = modelSize;
            // The file name follows the same ggml-size.bin pattern used in LoadFromConfig and
            // OnDownloadModel, so the status reflects the actual file on disk.
            var modelPath = Path.Combine(_config.GetWhisperModelsDir(), $"ggml-{modelSize}.bin");
            if (File.Exists(modelPath))
            {
                _config.Config.WhisperModelPath = modelPath;
                WhisperStatus.Text = $"Model '{modelSize}' ready!";
            }
            else
            {
                _config.Config.WhisperModelPath = "";
                WhisperStatus.Text = "Model not downloaded yet";
            }
        }
    }

    /// <summary>
    /// async void because it is an event handler. The button stays disabled until finally runs,
    /// which blocks overlapping downloads from this view.
    /// </summary>
    private async void OnDownloadModel(object sender, RoutedEventArgs e)
    {
        DownloadModelBtn.IsEnabled = false;
        DownloadModelBtn.Content = "Downloading...";
        WhisperStatus.Text = "Starting download...";
        try
        {
            var modelSize = _config.Config.WhisperModelSize;
            var modelsDir = _config.GetWhisperModelsDir();
            var modelPath = Path.Combine(modelsDir, $"ggml-{modelSize}.bin");
            // An existing file is removed first, so a failed download leaves no old model behind
            // at this path.
            if (File.Exists(modelPath))
                File.Delete(modelPath);

            await TranscriptionService.DownloadWhisperModel(
                modelSize,
                modelsDir,
                progress => Dispatcher.Invoke(() => WhisperStatus.Text = $"Downloading: {progress:P0}"));
            _config.Config.WhisperModelPath = modelPath;
            // Persists right away, unlike the other handlers, which only change the in-memory
            // config until OnSaveSettings runs.
            _config.SaveConfig();
            WhisperStatus.Text = $"Model '{modelSize}' ready!";
        }
        catch (Exception ex)
        {
            // A failed download clears the path, matching the rule that an empty path means no
            // usable model.
            _config.Config.WhisperModelPath = "";
            WhisperStatus.Text = $"Download failed: {ex.Message}";
        }
        finally
        {
            DownloadModelBtn.IsEnabled = true;
            DownloadModelBtn.Content = "Download";
        }
    }

    public event Action<IslandMode>? IslandModeChanged;
    /// <summary>
    /// Hosts subscribe to IslandModeChanged so the new mode applies at once, before the settings
    /// are saved.
    /// </summary>
    private void OnIslandModeChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var mode = IslandOnScreen.IsChecked == true ? IslandMode.OnScreen : IslandMode.Minimized;
        _config.Config.IslandMode = mode;
        IslandModeChanged?.Invoke(mode);
    }

    public event Action<CleanupMode>? CleanupModeChanged;
    private void OnCleanupModeChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Checked in order Quality, then Fast; if neither radio button is checked, the mode falls
        // back to None.
        var mode = CleanupQuality.IsChecked == true ? CleanupMode.Quality
                 : CleanupFast.IsChecked == true ? CleanupMode.Fast
                 : CleanupMode.None;
        _config.Config.CleanupMode = mode;
        CleanupModeChanged?.Invoke(mode);
    }

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (LanguagePicker.SelectedItem is ComboBoxItem item)
            _config.Config.Language = item.Tag as string ?? "en";
    }

    private void OnAppLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (AppLanguagePicker.SelectedItem is ComboBoxItem item)
        {
            var cultureCode = item.Tag as string ?? "en";
            _config.Config.AppLanguage = cultureCode;
            // "en" maps to the invariant culture and every other tag to a named culture. Assigning
            // CurrentCulture on the translation source changes the UI language immediately.
            var culture = cultureCode == "en" ? CultureInfo.InvariantCulture : new CultureInfo(cultureCode);
            TranslationSource.Instance.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// The config is written to disk here, and subscribers are told only after SaveConfig returns.
    /// </summary>
    private void OnSaveSettings(object sender, RoutedEventArgs e)
    {
        _config.SaveConfig();
        SettingsSaved?.Invoke();
    }

    public event Action? RedoOnboardingRequested;
    /// <summary>
    /// Raises an event only; the host decides what restarting onboarding means.
    /// </summary>
    private void OnRedoOnboarding(object sender, MouseButtonEventArgs e)
    {
        RedoOnboardingRequested?.Invoke();
    }
}
