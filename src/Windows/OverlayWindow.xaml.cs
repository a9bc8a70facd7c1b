/*
 * Drives a floating overlay through three states: a capsule with audio bars while recording, a
 * spinner while processing, and a larger toast card with text to copy. A 100 ms timer moves the
 * window when the cursor changes monitor, and a 55 ms timer cycles the gradient. ShowRecording
 * starts both timers, ShowProcessing stops only the first, and ShowToast and HideOverlay stop
 * both. Each size change rebuilds the outline, background and content clip, and clicks leave
 * through SubmitRequested and DiscardRequested.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using WelriLor.Helpers;

namespace WelriLor.Windows;

public partial class OverlayWindow : Window
{
    #region Private Fields

    private static readonly Color[] AuroraColors =
    [
        Color.FromRgb(0x06, 0x0F, 0x1E),
        Color.FromRgb(0x0E, 0x2A, 0x5C),
        Color.FromRgb(0x14, 0x3A, 0x72),
        Color.FromRgb(0x24, 0x1A, 0x58),
        Color.FromRgb(0x0C, 0x1E, 0x45),
        Color.FromRgb(0x12, 0x30, 0x62),
        Color.FromRgb(0x1A, 0x28, 0x55),
        Color.FromRgb(0x0A, 0x18, 0x3A)
    ];

    private const  double      MinBarHeight = 3;
    private const  double      MaxBarHeight = 18;
    private const  double      CanvasHeight = 18;
    /// <summary>
    /// Compared with the level after scaling by 16, so raw levels below 0.0003125 count as silence.
    /// </summary>
    private const  float       VoiceThreshold = 0.005f;
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _auroraTimer;
    private          DateTime        _recordingStart;
    private readonly Rectangle[]     _bars;
    private          Storyboard?     _spinnerStoryboard;
    private          int             _auroraPhase;
    private          IntPtr          _lastMonitor;

    #endregion

    #region Private Properties

    private static TranslationSource T => TranslationSource.Instance;

    #endregion

    #region Constructors

    public OverlayWindow()
    {
        InitializeComponent();
        _bars = [Bar1, Bar2, Bar3, Bar4, Bar5, Bar6, Bar7];

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += OnTimerTick;

        _auroraTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(55) };
        _auroraTimer.Tick += OnAuroraTick;

        CenterBars(MinBarHeight);
        PositionAtBottom();
        // Rebuilding on every size change is how the sizes set in ShowToast and HideOverlay switch
        // between card and capsule shapes.
        Loaded += (_, _) => UpdateSquircle();
        SizeChanged += (_, _) => UpdateSquircle();
    }

    #endregion

    #region Private Methods
    private void UpdateSquircle()
    {
        var w = Width;
        var h = Height;

        // Ensure we have valid dimensions
        if (w <= 0 || h <= 0) return;

        // Card style when height > 50 (toast) vs capsule style (e.g., 36)
        var isToastCard = h > 50;
        // For the 108x36 capsule, ratio 0.48 gives min(18, 51.84) = 18, half the height, so the
        // ends are fully rounded. For the 300x180 toast, 0.08 gives min(90, 24) = 24.
        var cornerRadiusRatio = isToastCard ? 0.08 : 0.48;
        var curviness = isToastCard ? 0.5 : 0.25;

        // Outline
        var outlineRadius = Math.Min(h * 0.5, w * cornerRadiusRatio);
        OutlineShape.Data = SquircleGeometry.Create(w, h, outlineRadius, curviness);

        // Background (inset by 1px)
        var bgWidth = w - 2;
        var bgHeight = h - 2;
        var bgRadius = Math.Min(bgHeight * 0.5, bgWidth * cornerRadiusRatio);
        BgShape.Data = SquircleGeometry.Create(bgWidth, bgHeight, bgRadius, curviness);

        // Content clip
        ContentGrid.Clip = SquircleGeometry.Create(bgWidth, bgHeight, bgRadius, curviness);
    }

    private void PositionAtBottom()
    {
        PositionOnActiveMonitor();
    }

    private void PositionOnActiveMonitor()
    {
        Win32.GetCursorPos(out var pt);
        var hMonitor = Win32.MonitorFromPoint(pt, Win32.MONITOR_DEFAULTTONEAREST);

        var mi = new Win32.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Win32.MONITORINFO>() };
        if (!Win32.GetMonitorInfo(hMonitor, ref mi))
        {
            // Fallback to SystemParameters
            var screenWidth = SystemParameters.WorkArea.Width;
            var screenHeight = SystemParameters.WorkArea.Height;
            Left = (screenWidth - Width) / 2;
            Top = screenHeight - Height - 10;
            return;
        }

        // Calculate DPI scale factor (physical/DPI-aware → logical/DIP)
        var primaryHandle = Win32.MonitorFromPoint(new Win32.POINT { X = 0, Y = 0 }, Win32.MONITOR_DEFAULTTONEAREST);
        var primaryMi = new Win32.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Win32.MONITORINFO>() };
        Win32.GetMonitorInfo(primaryHandle, ref primaryMi);
        double monitorWidth = primaryMi.rcMonitor.Right - primaryMi.rcMonitor.Left;
        double dpiScale = SystemParameters.PrimaryScreenWidth / monitorWidth;

        // rcWork excludes the taskbar. A work area at left 2560, 1920 wide, at scale 0.667 gives
        // the 108-wide capsule Left = 1706.7 + (1280 - 108) / 2 = 2292.7.
        var monitorLeft = mi.rcWork.Left * dpiScale;
        var monitorTop = mi.rcWork.Top * dpiScale;
        var monitorWidthLogical = (mi.rcWork.Right - mi.rcWork.Left) * dpiScale;
        var monitorHeight = (mi.rcWork.Bottom - mi.rcWork.Top) * dpiScale;

        Left = monitorLeft + (monitorWidthLogical - Width) / 2;
        Top = monitorTop + monitorHeight - Height - 10;
    }

    /// <summary>
    /// Resets to the capsule state: the spinner stops, the shapes collapsed by ShowToast reappear
    /// and the bars drop to minimum. Storing the current monitor means the timer moves the window
    /// only after the cursor reaches another screen.
    /// </summary>
    public void ShowRecording()
    {
        RecordingPanel.Visibility = Visibility.Visible;
        ProcessingPanel.Visibility = Visibility.Collapsed;
        ToastPanel.Visibility = Visibility.Collapsed;
        StopSpinner();

        OutlineShape.Visibility = Visibility.Visible;
        BgShape.Visibility = Visibility.Visible;

        CenterBars(MinBarHeight);
        _recordingStart = DateTime.Now;
        _auroraPhase = 0;
        _timer.Start();
        _auroraTimer.Start();
        Win32.GetCursorPos(out var pt);
        _lastMonitor = Win32.MonitorFromPoint(pt, Win32.MONITOR_DEFAULTTONEAREST);
        PositionOnActiveMonitor();
        Show();
    }

    public event Action? SubmitRequested;

    private void OnSubmitClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SubmitRequested?.Invoke();
    }

    /// <summary>
    /// Stops only the monitor-tracking timer, so the window stays put while the gradient keeps
    /// animating behind the spinner.
    /// </summary>
    public void ShowProcessing()
    {
        _timer.Stop();
        RecordingPanel.Visibility = Visibility.Collapsed;
        ProcessingPanel.Visibility = Visibility.Visible;
        StartSpinner();
    }

    public void HideOverlay()
    {
        _timer.Stop();
        _auroraTimer.Stop();
        StopSpinner();
        ToastPanel.Visibility = Visibility.Collapsed;

        // restore capsule geometry
        OutlineShape.Visibility = Visibility.Visible;
        BgShape.Visibility = Visibility.Visible;
        Width = 108;
        Height = 36;
        Hide();
    }

    public void UpdateAudioLevel(float level)
    {
        // Queued to the dispatcher, so it may be called from a non-UI thread; the bars change
        // after the call returns.
        Dispatcher.BeginInvoke(() =>
        {
            var normalized = Math.Min(level * 16f, 1f);
            if (normalized < VoiceThreshold)
            {
                // Silence — animate all bars to collapsed
                foreach (var bar in _bars)
                    SetBarSmooth(bar, MinBarHeight);
                return;
            }

            // Live speech — animated wave pattern
            var rng = Random.Shared;
            for (var i = 0; i < _bars.Length; i++)
            {
                // Each bar gets a slightly randomized height around audio level
                var variation = 0.3 + rng.NextDouble() * 0.7;
                // Scaling by 16 and capping at 1 turns level 0.02 into 0.32. With variation 0.65
                // the height is then 3 + 0.32 * 18 * 0.65 = 6.74. At full level a variation near 1
                // would give 21, which the clamp cuts to 18.
                var height = MinBarHeight + normalized * MaxBarHeight * variation;
                height = Math.Clamp(height, MinBarHeight, MaxBarHeight);
                SetBarSmooth(_bars[i], height);
            }
        });
    }

    private void CenterBars(double height)
    {
        foreach (var bar in _bars)
        {
            // A finished level animation still holds its value, so it is removed before the reset.
            bar.BeginAnimation(FrameworkElement.HeightProperty, null);
            bar.BeginAnimation(Canvas.TopProperty, null);
            bar.Height = height;
            Canvas.SetTop(bar, (CanvasHeight - height) / 2);
        }
    }

    /// <summary>
    /// With no From value, each animation starts at the bar's current animated height and top, so a
    /// newer call replaces a running one without a jump. Animating top alongside height keeps the
    /// bar centered.
    /// </summary>
    private static void SetBarSmooth(Rectangle bar, double targetHeight)
    {
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        var heightAnim = new DoubleAnimation
        {
            To = targetHeight,
            Duration = TimeSpan.FromMilliseconds(120),
            EasingFunction = easing
        };
        var topAnim = new DoubleAnimation
        {
            To = (CanvasHeight - targetHeight) / 2,
            Duration = TimeSpan.FromMilliseconds(120),
            EasingFunction = easing
        };
        bar.BeginAnimation(FrameworkElement.HeightProperty, heightAnim);
        bar.BeginAnimation(Canvas.TopProperty, topAnim);
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        Win32.GetCursorPos(out var pt);
        var hMonitor = Win32.MonitorFromPoint(pt, Win32.MONITOR_DEFAULTTONEAREST);
        // Repositioning only when the monitor handle differs from the last one seen leaves the
        // window in place while the cursor moves within one screen.
        if (hMonitor != _lastMonitor)
        {
            _lastMonitor = hMonitor;
            PositionOnActiveMonitor();
        }
    }

    #region Reflecting Aurora

    private void OnAuroraTick(object? sender, EventArgs e)
    {
        _auroraPhase++;
        // At one tick per 55 ms, t grows by about 0.127 a second, so each color stop lasts about
        // 7.9 seconds.
        var t = _auroraPhase * 0.007;

        G1.Color = LerpAuroraColor(t, 0);
        G2.Color = LerpAuroraColor(t, 2);
        G3.Color = LerpAuroraColor(t, 4);
        G4.Color = LerpAuroraColor(t, 6);

        // rotate gradient direction slowly for organic movement
        var angle = t * 0.15;
        // Start and end points sit opposite each other on a circle of radius 0.5 around the brush
        // center. One full turn takes about 5,980 ticks, roughly 5.5 minutes.
        AuroraGradient.StartPoint = new Point(
            0.5 + 0.5 * Math.Cos(angle),
            0.5 + 0.5 * Math.Sin(angle));
        AuroraGradient.EndPoint = new Point(
            0.5 - 0.5 * Math.Cos(angle),
            0.5 - 0.5 * Math.Sin(angle));
    }

    #endregion

    private static Color LerpAuroraColor(double t, int offset)
    {
        var len = AuroraColors.Length;
        // pos wraps into [0, 8). For t = 7.5 and offset 2 it is 8.1 % 8 = 0.1, giving a color 10%
        // of the way from stop 0 to stop 1; next wraps from stop 7 back to stop 0.
        var pos = (t + offset * 0.3) % len;
        var index = (int)pos % len;
        var next = (index + 1) % len;
        var frac = pos - (int)pos;
        var a = AuroraColors[index];
        var b = AuroraColors[next];
        return Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * frac),
            (byte)(a.G + (b.G - a.G) * frac),
            (byte)(a.B + (b.B - a.B) * frac));
    }

    /// <summary>
    /// The full text is kept for copying, while the snippet shows at most 150 characters plus an
    /// ellipsis. The 300x180 size makes the SizeChanged handler build card geometry, since the
    /// height is above 50. Positioning follows resizing so centering uses the new size.
    /// </summary>
    public void ShowToast(string text)
    {
        _toastFullText = text;
        _timer.Stop();
        _auroraTimer.Stop();
        StopSpinner();
        RecordingPanel.Visibility = Visibility.Collapsed;
        ProcessingPanel.Visibility = Visibility.Collapsed;
        ToastPanel.Visibility = Visibility.Visible;

        // Morph into toast window shape
        OutlineShape.Visibility = Visibility.Collapsed;
        BgShape.Visibility = Visibility.Collapsed;
        ToastTitle.Text = T["Overlay_NoTextBox"];
        CopyButtonText.Text = T["Overlay_CopyToClipboard"];
        ToastSnippet.Text = text.Length > 150 ? text[..150] + "..." : text;

        // Size for the toast card
        Width = 300;
        Height = 180;

        PositionOnActiveMonitor();
        Show();
    }

    private string _toastFullText = "";


    private void OnToastCloseClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        HideOverlay();
    }

    private void OnToastCopyClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The stored full text is copied, not the shortened snippet; with nothing stored, the
        // labels stay unchanged.
        if (!string.IsNullOrEmpty(_toastFullText))
        {
            Clipboard.SetText(_toastFullText);
            CopyButtonText.Text = T["Overlay_Copied"];
            ToastTitle.Text = T["Overlay_CopiedTitle"];
        }
    }

    private void OnDiscardClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DiscardRequested?.Invoke();
    }

    public event Action? DiscardRequested;

    private void StartSpinner()
    {
        _spinnerStoryboard = new Storyboard();
        var anim = new DoubleAnimation
        {
            From = 0,
            To = 360,
            Duration = TimeSpan.FromSeconds(1),
            RepeatBehavior = RepeatBehavior.Forever
        };
        Storyboard.SetTarget(anim, Spinner);
        // The path expects Spinner's RenderTransform to be a RotateTransform; the angle turns 0 to
        // 360 once a second without end.
        Storyboard.SetTargetProperty(anim, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
        _spinnerStoryboard.Children.Add(anim);
        _spinnerStoryboard.Begin();
    }

    private void StopSpinner()
    {
        // Stopping removes the storyboard's effect on the angle, and clearing the field makes
        // later calls do nothing.
        _spinnerStoryboard?.Stop();
        _spinnerStoryboard = null;
    }

    #endregion
}
