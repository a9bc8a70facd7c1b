/*
 * Runs a first-run wizard of eight screens in one window: sign-in or registration, microphone
 * choice with a live level meter, hotkey capture, three dictation demos and a finish screen.
 * ShowScreen switches the visible panel and sets _currentScreen, which the window-level key
 * handlers read to decide whether the saved hotkey should toggle the current demo's recording. The
 * services passed to Initialize are shared by every step: the auth service supplies tokens that
 * are copied into the config and the cleanup service, and the audio, transcription and cleanup
 * services process each demo take. Initialize has to run before the window loads, because it fills
 * the mic picker and attaches the Loaded handler that starts the first animation. Config changes
 * stay in memory until a step's Next handler saves them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using WelriLor.Helpers;
using WelriLor.Services;
using NAudio.Wave;

namespace WelriLor.Windows;

public partial class OnboardingWindow : Window
{
    /// <summary>
    /// Win32 call whose result has its high bit set while the key is physically down. IsKeyHeld
    /// reads it so that capture sees held modifiers whichever element received the event.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Shorthand for the shared TranslationSource instance, whose indexer supplies the texts shown
    /// on each screen.
    /// </summary>
    private static TranslationSource T => TranslationSource.Instance;

    /// <summary>
    /// The service fields are set only by Initialize and are null until then, despite the
    /// null-forgiving initializers.
    /// </summary>
    private ConfigService _config = null!;
    private AudioService _audio = null!;
    private TranscriptionService _stt = null!;
    private CleanupService _cleanup = null!;
    private SupabaseService _supabase = null!;
    /// <summary>
    /// One flag shared by all three demos that says whether the audio service has a take in
    /// progress, so a Next handler or closing the window can stop it.
    /// </summary>
    private bool _isRecording;
    /// <summary>
    /// 1-based index of the visible screen, matching Screen1 to Screen8 and the dot at index screen
    /// minus 1.
    /// </summary>
    private int _currentScreen = 1;
    private readonly Ellipse[] _dots;
    /// <summary>
    /// Level-meter capture that is open only on the mic screen and is separate from the audio
    /// service's recording.
    /// </summary>
    private WaveInEvent? _micMonitor;
    /// <summary>
    /// True while the hotkey box is collecting a new combination. The window-level key handler
    /// stands aside meanwhile, so keys pressed during capture do not start a demo.
    /// </summary>
    private bool _capturingHotkey;
    private bool _isRegisterMode;
    /// <summary>
    /// Set by SetAuthOnly before the window loads. It skips the welcome screen and closes the
    /// window after sign-in.
    /// </summary>
    private bool _authOnly;
    /// <summary>
    /// Kept after a registration that returned no token, so the OTP step verifies against the same
    /// address.
    /// </summary>
    private string _signupEmail = "";
    private string _signupPassword = "";
    /// <summary>
    /// Modifier state tracked from window key events for the demo hotkey. It is separate from the
    /// physical-state polling used during capture.
    /// </summary>
    private bool _hotkeyCtrl;
    private bool _hotkeyAlt;
    private bool _hotkeyShift;
    /// <summary>
    /// Modifiers seen during capture, always in Ctrl, Alt, Shift order because they are collected
    /// in that order.
    /// </summary>
    private List<string> _heldMods = [];

    public bool OnboardingCompleted { get; private set; }

    public OnboardingWindow()
    {
        InitializeComponent();
        // One dot per screen, in screen order.
        _dots = [Dot1, Dot2, Dot3, Dot4, Dot5, Dot6, Dot7, Dot8];
    }

    public void Initialize(ConfigService config, AudioService audio, TranscriptionService stt, CleanupService cleanup, SupabaseService supabase)
    {
        _config = config;
        _audio = audio;
        _stt = stt;
        _cleanup = cleanup;
        _supabase = supabase;

        // Each item's Tag holds the device's position in the list. That same index is stored in
        // the config and passed to the audio service and to the level monitor.
        var devices = AudioService.GetInputDevices();
        for (int i = 0; i < devices.Count; i++)
            OnboardMicPicker.Items.Add(new ComboBoxItem { Content = devices[i], Tag = i });
        // A saved index past the end is clamped to the last device; for example, saved index 5
        // with three devices selects index 2. With no devices nothing is selected.
        if (devices.Count > 0)
            OnboardMicPicker.SelectedIndex = Math.Min(_config.Config.InputDeviceIndex, devices.Count - 1);

        // Shows the saved combination as modifiers plus key, joined by "+".
        OnboardHotkeyBox.Text = _config.Config.HotkeyModifiers + "+" + _config.Config.HotkeyKey;

        Loaded += async (_, _) =>
        {
            // Auth-only mode opens straight on the sign-in screen in sign-in mode and skips the
            // welcome text.
            if (_authOnly)
            {
                ShowScreen(2);
                SetAuthMode(false);
                await TypewriterEffect(AuthText, "Welcome back to WelriLor");
                return;
            }
            await TypewriterEffect(WelcomeText, T["Onboard_Welcome"]);
            await Task.Delay(300);
            await TypewriterEffect(WelcomeSubtext, T["Onboard_WelcomeSub"]);
        };
    }

    public void SetAuthOnly() => _authOnly = true;

    /// <summary>
    /// Window-level handler that lets the saved hotkey toggle recording on the three demo screens,
    /// 5 to 7.
    /// </summary>
    private void OnGlobalKeyDown(object sender, KeyEventArgs e)
    {
        if (_capturingHotkey) return;
        if (_currentScreen < 5 || _currentScreen > 7) return;

        // While Alt is held WPF reports Key.System and puts the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;

        switch (key)
        {
            case Key.LeftCtrl or Key.RightCtrl:
                _hotkeyCtrl = true;
                break;
            case Key.LeftAlt or Key.RightAlt:
                _hotkeyAlt = true;
                break;
            case Key.LeftShift or Key.RightShift:
                _hotkeyShift = true;
                break;
        }

        // Builds the modifiers in the same Ctrl, Alt, Shift order that capture uses, so the two
        // strings compare equal.
        var mods = new List<string>();
        if (_hotkeyCtrl) mods.Add("Ctrl");
        if (_hotkeyAlt) mods.Add("Alt");
        if (_hotkeyShift) mods.Add("Shift");
        string currentMods = string.Join("+", mods);
        bool isModifierKey = key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift;

        string saved = _config.Config.HotkeyModifiers;
        string savedKey = _config.Config.HotkeyKey;
        // Two saved forms match. A modifier-only hotkey is stored as modifiers plus a final
        // modifier key: saved "Ctrl" and "Alt" match when Alt goes down with Ctrl held, which
        // gives "Ctrl+Alt". An ordinary key matches when exactly the saved modifiers are held:
        // saved "Ctrl+Shift" and "Space" match when Space is pressed with Ctrl and Shift down.
        bool claim = isModifierKey && currentMods == saved + "+" + savedKey
                  || !isModifierKey && currentMods == saved && key.ToString() == savedKey;
        if (claim)
        {
            e.Handled = true;
            // Auto-repeat while the hotkey is held would toggle the take again.
            if (!e.IsRepeat) TriggerDemoMic();
        }
    }

    /// <summary>
    /// Clears the tracked flag on release. Without this a modifier would count as held for every
    /// later key press.
    /// </summary>
    private void OnGlobalKeyUp(object sender, KeyEventArgs e)
    {
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;

        switch (key)
        {
            case Key.LeftCtrl or Key.RightCtrl:
                _hotkeyCtrl = false;
                break;
            case Key.LeftAlt or Key.RightAlt:
                _hotkeyAlt = false;
                break;
            case Key.LeftShift or Key.RightShift:
                _hotkeyShift = false;
                break;
        }
    }

    /// <summary>
    /// Calls the handler of the visible demo. Its event arguments are passed as null, and the
    /// handlers do not read them.
    /// </summary>
    private void TriggerDemoMic()
    {
        if (_currentScreen == 5) OnDemo1Mic(this, null!);
        else if (_currentScreen == 6) OnDemo2Mic(this, null!);
        else if (_currentScreen == 7) OnDemo3Mic(this, null!);
    }

    /// <summary>
    /// Appends one character per delay, so a 20-character string takes about 800 ms at the default
    /// 40 ms. Callers await it to chain texts one after another.
    /// </summary>
    private async Task TypewriterEffect(TextBlock target, string text, int delayMs = 40)
    {
        target.Text = "";
        foreach (char c in text)
        {
            target.Text += c;
            await Task.Delay(delayMs);
        }
    }

    /// <summary>
    /// Shows exactly one of the eight panels and darkens only the matching dot.
    /// </summary>
    private void ShowScreen(int screen)
    {
        _currentScreen = screen;
        Screen1.Visibility = screen == 1 ? Visibility.Visible : Visibility.Collapsed;
        Screen2.Visibility = screen == 2 ? Visibility.Visible : Visibility.Collapsed;
        Screen3.Visibility = screen == 3 ? Visibility.Visible : Visibility.Collapsed;
        Screen4.Visibility = screen == 4 ? Visibility.Visible : Visibility.Collapsed;
        Screen5.Visibility = screen == 5 ? Visibility.Visible : Visibility.Collapsed;
        Screen6.Visibility = screen == 6 ? Visibility.Visible : Visibility.Collapsed;
        Screen7.Visibility = screen == 7 ? Visibility.Visible : Visibility.Collapsed;
        Screen8.Visibility = screen == 8 ? Visibility.Visible : Visibility.Collapsed;

        for (int i = 0; i < _dots.Length; i++)
            _dots[i].Fill = new SolidColorBrush(i == screen - 1 ? Color.FromRgb(26, 26, 26) : Color.FromRgb(220, 220, 220));
    }

    /// <summary>
    /// A demo's Next handler returns early while its button is disabled. This enables the button
    /// and gives it a dark fill and a white label.
    /// </summary>
    private void UnlockNextButton(Border btn)
    {
        btn.Background = new SolidColorBrush(Color.FromRgb(26, 26, 26));
        btn.IsEnabled = true;
        if (btn.Child is TextBlock label)
            label.Foreground = Brushes.White;
    }

    private async void OnGetStarted(object sender, MouseButtonEventArgs e)
    {
        ShowScreen(2);
        SetAuthMode(false);
        await TypewriterEffect(AuthText, "Sign in to WelriLor");
    }

    /// <summary>
    /// Switches the form between sign-in and register, showing the name fields only for register,
    /// and clears any error. OnAuthSubmit also calls it to restore the button text after a failure.
    /// </summary>
    private void SetAuthMode(bool register)
    {
        _isRegisterMode = register;
        NameFields.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
        AuthSubmitText.Text = register ? "Create Account" : "Sign In";
        AuthToggleHint.Text = register ? "Already have an account? " : "Don't have an account? ";
        AuthToggleLink.Text = register ? "Sign In" : "Register";
        AuthError.Text = "";
    }

    private void OnAuthToggle(object sender, MouseButtonEventArgs e) => SetAuthMode(!_isRegisterMode);

    private async void OnAuthSubmit(object sender, MouseButtonEventArgs e)
    {
        string email = AuthEmail.Text.Trim();
        string password = AuthPassword.Password;
        // Empty fields and passwords under 6 characters are refused locally, before any network
        // call.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            AuthError.Text = "Please enter your email and password.";
            return;
        }
        if (password.Length < 6)
        {
            AuthError.Text = "Password must be at least 6 characters.";
            return;
        }

        AuthError.Text = "";
        // Disables the button during the request. It is re-enabled at the end whatever the
        // outcome.
        AuthSubmitBtn.IsEnabled = false;
        AuthSubmitText.Text = "Please wait...";

        bool success;
        string? error;
        if (_isRegisterMode)
        {
            string firstName = AuthFirstName.Text.Trim();
            string lastName = AuthLastName.Text.Trim();
            (success, error) = await _supabase.SignUp(email, password, firstName, lastName);
        }
        else
        {
            (success, error) = await _supabase.SignIn(email, password);
        }

        if (success)
        {
            // A successful registration without an access token means the account still needs an
            // emailed code, so the OTP panel replaces the form. Otherwise the session is usable at
            // once.
            if (_isRegisterMode && string.IsNullOrEmpty(_supabase.AccessToken))
            {
                _signupEmail = email;
                _signupPassword = password;
                ShowOtpPanel(email);
            }
            else
            {
                SaveSessionAndContinue(email);
            }
        }
        else
        {
            // Resets the submit text from "Please wait..." before the error is shown. It must come
            // first, because SetAuthMode clears AuthError.
            SetAuthMode(_isRegisterMode);
            AuthError.Text = error ?? "Authentication failed.";
        }
        AuthSubmitBtn.IsEnabled = true;
    }

    private void ShowOtpPanel(string email)
    {
        AuthFormPanel.Visibility = Visibility.Collapsed;
        OtpPanel.Visibility = Visibility.Visible;
        OtpSubtext.Text = "We sent a 6-digit code to " + email + ".\nEnter it below to verify your account.";
        OtpCodeBox.Focus();
    }

    private async void OnOtpSubmit(object sender, MouseButtonEventArgs e)
    {
        string code = OtpCodeBox.Text.Trim();
        // Codes shorter than six characters are refused locally.
        if (string.IsNullOrWhiteSpace(code) || code.Length < 6)
        {
            OtpError.Text = "Please enter the verification code.";
            return;
        }

        OtpError.Text = "";
        OtpSubmitBtn.IsEnabled = false;
        OtpSubmitText.Text = "Verifying...";

        // Verifies against the address saved at registration, not whatever the email box holds
        // now.
        var (success, error) = await _supabase.VerifyOtp(_signupEmail, code);
        if (success)
            SaveSessionAndContinue(_signupEmail);
        else
            OtpError.Text = error ?? "Invalid code. Please try again.";

        OtpSubmitBtn.IsEnabled = true;
        OtpSubmitText.Text = "Verify";
    }

    /// <summary>
    /// Copies the session from the auth service into the config and saves it. Missing values become
    /// empty, the email falls back to the one typed, and the user is marked pro only when the plan
    /// is exactly "pro".
    /// </summary>
    private void SaveSessionAndContinue(string email)
    {
        _config.Config.SupabaseAccessToken = _supabase.AccessToken ?? "";
        _config.Config.SupabaseRefreshToken = _supabase.RefreshToken ?? "";
        _config.Config.UserFirstName = _supabase.FirstName ?? "";
        _config.Config.UserLastName = _supabase.LastName ?? "";
        _config.Config.UserEmail = _supabase.UserEmail ?? email;
        _config.Config.IsPro = _supabase.Plan == "pro";
        _config.SaveConfig();
        // Hands the token to the cleanup service so its cloud calls can use it.
        _cleanup.AccessToken = _supabase.AccessToken;

        // In auth-only mode sign-in is the whole job: the completion flag is set on both the
        // window and the config, and the window closes. Otherwise the wizard moves on to the mic
        // screen.
        if (_authOnly)
        {
            OnboardingCompleted = true;
            _config.Config.OnboardingCompleted = true;
            _config.SaveConfig();
            Close();
            return;
        }
        ShowMicSetup();
    }

    /// <summary>
    /// Opens the Google sign-in page in the default browser, then polls the auth service for a
    /// session created by that sign-in.
    /// </summary>
    private async void OnGoogleSignIn(object sender, MouseButtonEventArgs e)
    {
        string? url = await _supabase.GetGoogleOAuthUrl();
        // Without a URL nothing happens and the form stays as it was.
        if (url == null) return;

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        AuthError.Text = "";
        AuthSubmitText.Text = "Waiting for Google sign-in...";
        AuthSubmitBtn.IsEnabled = false;

        // Makes up to 60 checks two seconds apart, about two minutes in all, before giving up and
        // restoring the button.
        for (int i = 0; i < 60; i++)
        {
            await Task.Delay(2000);
            if (await _supabase.CheckSessionFromCallback())
            {
                await _supabase.FetchProfile();
                SaveSessionAndContinue(_supabase.UserEmail ?? "");
                return;
            }
        }

        AuthError.Text = "Google sign-in timed out. Please try again.";
        AuthSubmitText.Text = _isRegisterMode ? "Create Account" : "Sign In";
        AuthSubmitBtn.IsEnabled = true;
    }

    /// <summary>
    /// Starts the level meter as soon as the mic screen appears, before the title finishes typing.
    /// </summary>
    private async void ShowMicSetup()
    {
        ShowScreen(3);
        StartMicMonitor();
        await TypewriterEffect(MicText, T["Onboard_MicSetup"]);
    }

    /// <summary>
    /// Stores the chosen device and restarts the level meter on it. The config is written to disk
    /// only when the user presses Next.
    /// </summary>
    private void OnMicChanged(object sender, SelectionChangedEventArgs e)
    {
        if (OnboardMicPicker.SelectedItem is ComboBoxItem item)
        {
            int deviceIndex = (int)item.Tag;
            _config.Config.InputDeviceIndex = deviceIndex;
            _audio.SetDevice(deviceIndex);
            StopMicMonitor();
            StartMicMonitor();
        }
    }

    /// <summary>
    /// Opens a separate 16 kHz, 16-bit mono capture with 50 ms buffers, used only to drive the
    /// level bar.
    /// </summary>
    private void StartMicMonitor()
    {
        StopMicMonitor();
        _micMonitor = new WaveInEvent
        {
            DeviceNumber = _config.Config.InputDeviceIndex,
            WaveFormat = new WaveFormat(16000, 16, 1),
            BufferMilliseconds = 50
        };
        _micMonitor.DataAvailable += (_, e) =>
        {
            float max = 0f;
            // Each sample is two bytes, read as a signed 16-bit value and scaled to 0..1; for
            // example, -16384 gives 0.5. Only the loudest sample in the buffer is kept.
            for (int i = 0; i < e.BytesRecorded; i += 2)
            {
                float sample = Math.Abs(BitConverter.ToInt16(e.Buffer, i) / 32768f);
                if (sample > max) max = sample;
            }
            // Capture callbacks arrive off the UI thread, so the bar is updated through the
            // dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                double trackWidth = OnboardLevelTrack.ActualWidth;
                // The peak is amplified threefold and capped at the track width. A 0.2 peak on a
                // 300-pixel track fills 180 pixels, while a 0.5 peak would give 450 and is capped
                // at 300. Before layout the width is 0 and nothing is drawn.
                if (trackWidth > 0)
                    OnboardLevelFill.Width = Math.Min(max * 3f * trackWidth, trackWidth);
            }));
        };
        // Without an input device capture cannot start, and the screen stays without a level.
        try { _micMonitor.StartRecording(); }
        catch (NAudio.MmException) { StopMicMonitor(); }
    }

    /// <summary>
    /// Does nothing when no monitor exists. StartMicMonitor calls it first, so a restart never
    /// leaves the previous capture open.
    /// </summary>
    private void StopMicMonitor()
    {
        _micMonitor?.StopRecording();
        _micMonitor?.Dispose();
        _micMonitor = null;
    }

    /// <summary>
    /// Releases the monitor's device before leaving the screen and writes the chosen device to
    /// disk.
    /// </summary>
    private async void OnMicNext(object sender, MouseButtonEventArgs e)
    {
        StopMicMonitor();
        _config.SaveConfig();
        ShowScreen(4);
        await TypewriterEffect(ShortcutText, T["Onboard_ShortcutSetup"]);
    }

    /// <summary>
    /// Bit 0x8000 of the result means the key is down at this moment.
    /// </summary>
    private static bool IsKeyHeld(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// Focusing or clicking the box enters capture mode and clears any partial modifier list.
    /// </summary>
    private void OnOnboardHotkeyGotFocus(object sender, RoutedEventArgs e)
    {
        _capturingHotkey = true;
        _heldMods = [];
        OnboardHotkeyBox.Text = T["Onboard_PressKeyCombination"];
        OnboardHotkeyBox.BorderBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246));
    }

    private void OnOnboardHotkeyLostFocus(object sender, RoutedEventArgs e)
    {
        _capturingHotkey = false;
        OnboardHotkeyBox.BorderBrush = new SolidColorBrush(Color.FromArgb(32, 0, 0, 0));
        // Leaving the box shows the saved combination again, or "Ctrl+Alt" when no modifiers are
        // saved. An unfinished capture changes nothing in the config.
        if (string.IsNullOrWhiteSpace(_config.Config.HotkeyModifiers))
            OnboardHotkeyBox.Text = "Ctrl+Alt";
        else
            OnboardHotkeyBox.Text = _config.Config.HotkeyModifiers + "+" + _config.Config.HotkeyKey;
    }

    private void OnOnboardHotkeyClick(object sender, MouseButtonEventArgs e)
    {
        _capturingHotkey = true;
        _heldMods = [];
        OnboardHotkeyBox.Text = T["Onboard_PressKeyCombination"];
        OnboardHotkeyBox.BorderBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246));
        OnboardHotkeyBox.Focus();
    }

    /// <summary>
    /// Handles presses while capturing. The event is marked handled so the keys are not typed into
    /// the box.
    /// </summary>
    private void OnOnboardHotkeyKeyDown(object sender, KeyEventArgs e)
    {
        if (!_capturingHotkey) return;
        e.Handled = true;

        Key key = e.Key == Key.System ? e.SystemKey : e.Key;

        var mods = new List<string>();
        // Virtual-key codes 0x11, 0x12 and 0x10 are Ctrl, Alt and Shift, read from their physical
        // state rather than from the event.
        if (IsKeyHeld(0x11)) mods.Add("Ctrl");
        if (IsKeyHeld(0x12)) mods.Add("Alt");
        if (IsKeyHeld(0x10)) mods.Add("Shift");

        // Modifiers, the Windows keys, and the IME and dead-key placeholder keys never finish a
        // combination.
        bool isModifierKey = key is Key.LWin or Key.RWin
            or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.ImeProcessed or Key.DeadCharProcessed;

        // A modifier press only records and shows the modifiers held so far, such as "Ctrl+Alt +
        // ...", for the key-up path to use.
        if (isModifierKey)
        {
            if (mods.Count > 0)
            {
                _heldMods = new List<string>(mods);
                OnboardHotkeyBox.Text = string.Join("+", mods) + " + ...";
            }
            return;
        }

        // A plain key pressed without any modifier is ignored, and capture continues.
        if (mods.Count == 0) return;

        // An ordinary key pressed with modifiers finishes capture; Ctrl+Shift+Space stores
        // "Ctrl+Shift" and "Space". Clearing focus runs the lost-focus handler, which then shows
        // the new value.
        _config.Config.HotkeyModifiers = string.Join("+", mods);
        _config.Config.HotkeyKey = key.ToString();
        OnboardHotkeyBox.Text = $"{string.Join("+", mods)}+{key}";
        _capturingHotkey = false;
        Keyboard.ClearFocus();
    }

    /// <summary>
    /// Handles a combination made only of modifiers, which is finished by releasing all of them.
    /// </summary>
    private void OnOnboardHotkeyKeyUp(object sender, KeyEventArgs e)
    {
        if (!_capturingHotkey) return;
        e.Handled = true;

        // Runs at Input priority and checks capture again around a 30 ms wait. A release that
        // already finished capture is skipped, and keys still going up have time to clear.
        Dispatcher.InvokeAsync(async () =>
        {
            if (!_capturingHotkey) return;
            await Task.Delay(30);
            if (!_capturingHotkey) return;

            var stillHeld = new List<string>();
            if (IsKeyHeld(0x11)) stillHeld.Add("Ctrl");
            if (IsKeyHeld(0x12)) stillHeld.Add("Alt");
            if (IsKeyHeld(0x10)) stillHeld.Add("Shift");

            // Needs every modifier released and at least two recorded. The last one in Ctrl, Alt,
            // Shift order becomes the key: [Ctrl, Alt] stores modifiers "Ctrl" and key "Alt", the
            // form the window-level modifier-only match expects.
            if (stillHeld.Count == 0 && _heldMods.Count >= 2)
            {
                string lastMod = _heldMods[^1];
                List<string> mods = _heldMods[..^1];
                _config.Config.HotkeyModifiers = string.Join("+", mods);
                _config.Config.HotkeyKey = lastMod;
                OnboardHotkeyBox.Text = string.Join("+", _heldMods);
                _capturingHotkey = false;
                _heldMods = [];
                Keyboard.ClearFocus();
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Writes the captured hotkey to disk before the first demo, where the hotkey can now toggle
    /// recording.
    /// </summary>
    private async void OnShortcutNext(object sender, MouseButtonEventArgs e)
    {
        _config.SaveConfig();
        ShowScreen(5);
        await TypewriterEffect(Demo1Text, T["Onboard_Demo1Title"]);
    }

    /// <summary>
    /// The first call starts a take on the configured device. The next call stops it, transcribes
    /// it and shows the text after default cleanup.
    /// </summary>
    private async void OnDemo1Mic(object sender, MouseButtonEventArgs e)
    {
        if (_isRecording)
        {
            _isRecording = false;
            float[] samples = _audio.StopRecording().samples;
            Demo1Result.Text = T["Onboard_Processing"];
            try
            {
                byte[] wav = _audio.SamplesToWav(samples);
                string? raw = await _stt.TranscribeCloud(wav, _config.Config.Language, _supabase.AccessToken);
                // An empty or whitespace transcription reports no speech and leaves Next locked.
                if (string.IsNullOrWhiteSpace(raw))
                {
                    Demo1Result.Text = T["Onboard_NoSpeech"];
                    return;
                }
                // Clears any style prompt so this demo shows the default cleanup.
                _cleanup.SetStylePrompt(null);
                string cleaned = await _cleanup.CleanupCloud(raw);
                Demo1Result.Text = cleaned;
                Demo1Verify.Text = T["Onboard_Demo1Verify"];
                UnlockNextButton(Demo1NextBtn);
            }
            catch (Exception ex)
            {
                // A failure in conversion, transcription or cleanup is shown in the result box,
                // and Next stays locked.
                Demo1Result.Text = T.Get("Error_Prefix", ex.Message);
            }
        }
        else
        {
            _isRecording = true;
            _audio.SetDevice(_config.Config.InputDeviceIndex);
            _audio.StartRecording();
            Demo1Result.Text = T["Onboard_Recording"];
        }
    }

    /// <summary>
    /// Does nothing until a demo has succeeded. A take still running is stopped and its samples
    /// dropped before moving on.
    /// </summary>
    private async void OnDemo1Next(object sender, MouseButtonEventArgs e)
    {
        if (!Demo1NextBtn.IsEnabled) return;
        if (_isRecording)
        {
            _audio.StopRecording();
            _isRecording = false;
        }
        ShowScreen(6);
        await TypewriterEffect(Demo2Text, T["Onboard_Demo2Title"]);
    }

    /// <summary>
    /// Same toggle as the first demo, but the raw transcript is shown without cleanup, prefixed
    /// with a timestamp wrapped in double asterisks.
    /// </summary>
    private async void OnDemo2Mic(object sender, MouseButtonEventArgs e)
    {
        if (_isRecording)
        {
            _isRecording = false;
            float[] samples = _audio.StopRecording().samples;
            Demo2Result.Text = T["Onboard_Processing"];
            try
            {
                byte[] wav = _audio.SamplesToWav(samples);
                string? raw = await _stt.TranscribeCloud(wav, _config.Config.Language, _supabase.AccessToken);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    Demo2Result.Text = T["Onboard_NoSpeech"];
                    return;
                }
                // Abbreviated month, day and 24-hour time, formatted in the current culture.
                string timestamp = DateTime.Now.ToString("MMM dd, HH:mm");
                Demo2Result.Text = "**" + timestamp + "** — " + raw.Trim();
                Demo2Verify.Text = T["Onboard_Demo2Verify"];
                UnlockNextButton(Demo2NextBtn);
            }
            catch (Exception ex)
            {
                Demo2Result.Text = T.Get("Error_Prefix", ex.Message);
            }
        }
        else
        {
            _isRecording = true;
            _audio.SetDevice(_config.Config.InputDeviceIndex);
            _audio.StartRecording();
            Demo2Result.Text = T["Onboard_Recording"];
        }
    }

    private async void OnDemo2Next(object sender, MouseButtonEventArgs e)
    {
        if (!Demo2NextBtn.IsEnabled) return;
        if (_isRecording)
        {
            _audio.StopRecording();
            _isRecording = false;
        }
        ShowScreen(7);
        await TypewriterEffect(Demo3Text, T["Onboard_Demo3Title"]);
    }

    /// <summary>
    /// Runs one take through cleanup twice, once in the default style and once with a
    /// development-editor prompt, and shows the two results side by side.
    /// </summary>
    private async void OnDemo3Mic(object sender, MouseButtonEventArgs e)
    {
        if (_isRecording)
        {
            _isRecording = false;
            float[] samples = _audio.StopRecording().samples;
            Demo3Default.Text = T["Onboard_Processing"];
            Demo3AppDev.Text = T["Onboard_Processing"];
            try
            {
                byte[] wav = _audio.SamplesToWav(samples);
                string? raw = await _stt.TranscribeCloud(wav, _config.Config.Language, _supabase.AccessToken);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    Demo3Default.Text = T["Onboard_NoSpeechShort"];
                    Demo3AppDev.Text = T["Onboard_NoSpeechShort"];
                    return;
                }

                _cleanup.SetStylePrompt(null);
                Demo3Default.Text = await _cleanup.CleanupCloud(raw);

                // The custom prompt is set only for the second call and cleared right after it, so
                // later cleanups use the default again.
                _cleanup.SetStylePrompt("You are a technical editor for Windows application development.\nConvert spoken text into clear WPF/XAML instructions.\nRemove fillers, resolve self-corrections, use WPF property names.\nOutput ONLY the cleaned text.");
                Demo3AppDev.Text = await _cleanup.CleanupCloud(raw);
                _cleanup.SetStylePrompt(null);

                Demo3Verify.Text = T["Onboard_Demo3Verify"];
                UnlockNextButton(Demo3NextBtn);
            }
            catch (Exception ex)
            {
                Demo3Default.Text = T.Get("Error_Prefix", ex.Message);
                // On failure the error appears once, in the default box, and the second box is
                // emptied.
                Demo3AppDev.Text = "";
            }
        }
        else
        {
            _isRecording = true;
            _audio.SetDevice(_config.Config.InputDeviceIndex);
            _audio.StartRecording();
            Demo3Default.Text = T["Onboard_RecordingShort"];
            Demo3AppDev.Text = T["Onboard_RecordingShort"];
        }
    }

    /// <summary>
    /// Stops any running take and moves to the finish screen, typing its title and then its
    /// subtext.
    /// </summary>
    private async void OnDemo3Next(object sender, MouseButtonEventArgs e)
    {
        if (!Demo3NextBtn.IsEnabled) return;
        if (_isRecording)
        {
            _audio.StopRecording();
            _isRecording = false;
        }
        ShowScreen(8);
        await TypewriterEffect(FinishText, T["Onboard_FinishTitle"]);
        await Task.Delay(300);
        await TypewriterEffect(FinishSubtext, T["Onboard_FinishSub"]);
    }

    /// <summary>
    /// Sets only the window's completion property, then saves and closes. The auth-only path, by
    /// contrast, also sets the config's completion flag.
    /// </summary>
    private void OnFinish(object sender, MouseButtonEventArgs e)
    {
        OnboardingCompleted = true;
        _config.SaveConfig();
        Close();
    }

    /// <summary>
    /// Closing at any step releases the level monitor and stops a running take. Errors from
    /// stopping the take are ignored so that closing still proceeds.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        StopMicMonitor();
        if (_isRecording)
        {
            try { _audio.StopRecording(); } catch { }
            _isRecording = false;
        }
        base.OnClosed(e);
    }
}
