/*
 * Shows a small floating window in one of three states (idle, recording, processing), switched by
 * the public Show methods, which also set which clicks and hover changes apply. While recording,
 * audio levels posted from any thread drive seven animated bars, and a timer cycles a rotating
 * colour gradient. A left-button press that moves past a threshold drags the window, with opacity
 * changes as feedback. Clicks on the mode toggle, discard and submit controls are passed to the
 * owner through events. Native extended styles, set once the window handle exists, stop the window
 * from taking activation and mark it as a tool window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using WelriLor.Models;

namespace WelriLor.Windows;

public partial class FloatingIslandWindow : Window
{
    /// <summary>
    /// Raised from the click handlers, which mark the mouse event handled so it does not bubble
    /// further.
    /// </summary>
    public event Action? DiscardRequested;
    public event Action? SubmitRequested;
    public event Action<CleanupMode>? CleanupModeToggled;

    private readonly Rectangle[] _bars;
    private readonly DispatcherTimer _auroraTimer;
    private Storyboard? _spinnerStoryboard;
    /// <summary>
    /// Counts aurora ticks since recording started, so each recording restarts the gradient from
    /// the same colours.
    /// </summary>
    private int _auroraPhase;

    /// <summary>
    /// Pending means the button is down but has not yet moved past DragThreshold; the handlers
    /// never set both flags true at once.
    /// </summary>
    private bool _dragPending;
    private bool _isDragging;
    /// <summary>
    /// Kept in screen coordinates because the window itself moves during a drag, which would shift
    /// any window-relative reference point.
    /// </summary>
    private Point _dragStartScreen;
    private Point _dragWindowOrigin;
    private const double DragThreshold = 6;

    /// <summary>
    /// Bars sit vertically centred in a canvas of CanvasHeight, so top = (18 - h) / 2; a 3 px bar
    /// sits at 7.5.
    /// </summary>
    private const double MinBarHeight = 3;
    private const double MaxBarHeight = 18;
    private const double CanvasHeight = 18;
    /// <summary>
    /// Compared against the level after its gain of 16, so any raw level below 0.0003125 leaves
    /// every bar at its minimum.
    /// </summary>
    private const float VoiceThreshold = 0.005f;

    /// <summary>
    /// Eight stops that LerpAuroraColor cycles through; indexing wraps modulo the length, so stops
    /// can be added or removed.
    /// </summary>
    private static readonly Color[] AuroraColors = {
        Color.FromRgb(0x06, 0x0F, 0x1E),
        Color.FromRgb(0x0E, 0x2A, 0x5C),
        Color.FromRgb(0x14, 0x3A, 0x72),
        Color.FromRgb(0x24, 0x1A, 0x58),
        Color.FromRgb(0x0C, 0x1E, 0x45),
        Color.FromRgb(0x12, 0x30, 0x62),
        Color.FromRgb(0x1A, 0x28, 0x55),
        Color.FromRgb(0x0A, 0x18, 0x3A),
    };

    /// <summary>
    /// Idle and active are both 1.0, so only hover and drag make a visible difference.
    /// </summary>
    private const double IdleOpacity = 1.0;
    private const double HoverOpacity = 0.9;
    private const double DragOpacity = 0.6;
    private const double ActiveOpacity = 1.0;

    private CleanupMode _cleanupMode;
    private bool _isActive;

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    private const string QualityIcon = "\uE734";
    private const string FastIcon = "\uE945";

    public FloatingIslandWindow()
    {
        // Must run first, because Bar1 to Bar7, the panels and the gradient fields come from the
        // XAML.
        InitializeComponent();
        _bars = new[] { Bar1, Bar2, Bar3, Bar4, Bar5, Bar6, Bar7 };
        // 55 ms is about 18 gradient updates per second.
        _auroraTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(55)
        };
        _auroraTimer.Tick += OnAuroraTick;
        CenterBars(MinBarHeight);
        Opacity = IdleOpacity;

        // The native handle exists only from SourceInitialized onward; OR-ing in the new bits
        // keeps the styles WPF already set.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        };
    }

    /// <summary>
    /// A negative x or y means no usable position, and the window goes to the work area's
    /// bottom-right corner with margins of 20 and 16; a work area right edge of 1920 and width 200
    /// give Left 1700.
    /// </summary>
    public void SetPosition(double x, double y)
    {
        if (x >= 0 && y >= 0)
        {
            Left = x;
            Top = y;
            return;
        }

        var workArea = SystemParameters.WorkArea;
        Left = workArea.Right - Width - 20;
        Top = workArea.Bottom - Height - 16;
    }

    public (double X, double Y) GetPosition()
    {
        return (Left, Top);
    }

    /// <summary>
    /// Changes the glyph at once, with no animation and without raising CleanupModeToggled, unlike
    /// the click toggle.
    /// </summary>
    public void SetCleanupMode(CleanupMode mode)
    {
        _cleanupMode = mode;
        ModeIcon.Text = mode == CleanupMode.Fast ? FastIcon : QualityIcon;
    }

    /// <summary>
    /// Clearing _isActive affects both which presses start a drag and the opacity restored on mouse
    /// leave.
    /// </summary>
    public void ShowIdle()
    {
        _isActive = false;
        IdlePanel.Visibility = Visibility.Visible;
        RecordingPanel.Visibility = Visibility.Collapsed;
        ProcessingPanel.Visibility = Visibility.Collapsed;
        _auroraTimer.Stop();
        StopSpinner();
        AnimateOpacity(IdleOpacity);
        StatusText.Text = "WelriLor";
    }

    public void ShowRecording()
    {
        _isActive = true;
        IdlePanel.Visibility = Visibility.Collapsed;
        RecordingPanel.Visibility = Visibility.Visible;
        ProcessingPanel.Visibility = Visibility.Collapsed;
        CenterBars(MinBarHeight);
        _auroraPhase = 0;
        _auroraTimer.Start();
        AnimateOpacity(ActiveOpacity);
    }

    public void ShowProcessing()
    {
        _isActive = true;
        IdlePanel.Visibility = Visibility.Collapsed;
        RecordingPanel.Visibility = Visibility.Collapsed;
        ProcessingPanel.Visibility = Visibility.Visible;
        _auroraTimer.Stop();
        StartSpinner();
        AnimateOpacity(ActiveOpacity);
    }

    /// <summary>
    /// May be called off the UI thread; the work is queued to the dispatcher, so the panel check
    /// runs there, after any state change queued before it.
    /// </summary>
    public void UpdateAudioLevel(float level)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (RecordingPanel.Visibility != Visibility.Visible)
                return;

            // Gain of 16 capped at 1: a level of 0.03 gives 0.48, and any level of 0.0625 or more
            // gives 1.
            var normalized = Math.Min(level * 16f, 1f);

            if (normalized < VoiceThreshold)
            {
                foreach (var bar in _bars)
                    SetBarSmooth(bar, MinBarHeight);
                return;
            }

            var rnd = Random.Shared;
            for (var i = 0; i < _bars.Length; i++)
            {
                // Each bar gets a random factor from 0.3 to 1.0; at normalized 0.5 and factor 0.6
                // the target is 3 + 0.5 * 15 * 0.6 = 7.5.
                var variation = 0.3 + rnd.NextDouble() * 0.7;
                var target = MinBarHeight + (normalized * (MaxBarHeight - MinBarHeight) * variation);
                target = Math.Clamp(target, MinBarHeight, MaxBarHeight);
                SetBarSmooth(_bars[i], target);
            }
        });
    }

    /// <summary>
    /// Bounds test in the element's own coordinates; a hidden element never counts as hit.
    /// </summary>
    private static bool IsHitOver(FrameworkElement el, MouseButtonEventArgs e)
    {
        if (el.Visibility != Visibility.Visible)
            return false;
        var pos = e.GetPosition(el);
        return pos.X >= 0 && pos.Y >= 0 && pos.X <= el.ActualWidth && pos.Y <= el.ActualHeight;
    }

    /// <summary>
    /// Starts a possible drag; presses on the idle mode toggle, and presses within 36 px of either
    /// edge while recording, are left to their own handlers.
    /// </summary>
    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;
        if (!_isActive && IsHitOver(ModeToggleBtn, e))
            return;
        if (_isActive && RecordingPanel.Visibility == Visibility.Visible)
        {
            var relativePos = e.GetPosition(this);
            if (relativePos.X < 36 || relativePos.X > Width - 36)
                return;
        }

        _dragPending = true;
        _isDragging = false;
        _dragStartScreen = PointToScreen(e.GetPosition(this));
        _dragWindowOrigin = new Point(Left, Top);
        // Capturing keeps move and up events arriving when a fast drag leaves the window.
        RootBorder.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// The first move past 6 px in either axis turns a pending drag into a real one; from a start
    /// of (100,100), a move to (110,103) shifts the window by (10,3) from its original position.
    /// </summary>
    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragPending && !_isDragging)
            return;

        var currentScreen = PointToScreen(e.GetPosition(this));

        if (_dragPending && !_isDragging)
        {
            var deltaX = currentScreen.X - _dragStartScreen.X;
            var deltaY = currentScreen.Y - _dragStartScreen.Y;
            if (Math.Abs(deltaX) < DragThreshold && Math.Abs(deltaY) < DragThreshold)
                return;

            _isDragging = true;
            _dragPending = false;
            AnimateOpacity(DragOpacity);
        }

        if (_isDragging)
        {
            var dx = currentScreen.X - _dragStartScreen.X;
            var dy = currentScreen.Y - _dragStartScreen.Y;

            Left = _dragWindowOrigin.X + dx;
            Top = _dragWindowOrigin.Y + dy;
        }
    }

    /// <summary>
    /// Clears both flags on every release; opacity is restored only after a real drag, so a plain
    /// click changes nothing.
    /// </summary>
    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        var wasDragging = _isDragging;
        _isDragging = false;
        _dragPending = false;
        RootBorder.ReleaseMouseCapture();

        if (wasDragging)
        {
            AnimateOpacity(IdleOpacity);
        }
    }

    private void OnIslandMouseEnter(object sender, MouseEventArgs e)
    {
        if (!_isDragging && !_dragPending)
            AnimateOpacity(HoverOpacity);
    }

    private void OnIslandMouseLeave(object sender, MouseEventArgs e)
    {
        if (!_isDragging && !_dragPending)
            AnimateOpacity(_isActive ? ActiveOpacity : IdleOpacity);
    }

    /// <summary>
    /// Flips the mode and reports it at once, then animates: the glyph shrinks and fades over 100
    /// ms, is swapped when the shrink completes, and grows back over 150 ms.
    /// </summary>
    private void OnModeToggleClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _cleanupMode = _cleanupMode == CleanupMode.Quality ? CleanupMode.Fast : CleanupMode.Quality;
        CleanupModeToggled?.Invoke(_cleanupMode);
        var newIcon = _cleanupMode == CleanupMode.Fast ? FastIcon : QualityIcon;

        var scaleOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(100))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        var opacityOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(100));

        scaleOut.Completed += (_, _) =>
        {
            ModeIcon.Text = newIcon;
            var scaleIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var opacityIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
            ModeIcon.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleIn);
            ModeIcon.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleIn);
            ModeIcon.BeginAnimation(OpacityProperty, opacityIn);
        };

        // The scale animations need a ScaleTransform to target; the centred origin makes the glyph
        // shrink in place.
        if (!(ModeIcon.RenderTransform is ScaleTransform))
        {
            ModeIcon.RenderTransform = new ScaleTransform(1, 1);
            ModeIcon.RenderTransformOrigin = new Point(0.5, 0.5);
        }

        ModeIcon.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleOut);
        ModeIcon.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleOut);
        ModeIcon.BeginAnimation(OpacityProperty, opacityOut);
    }

    private void OnDiscardClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        DiscardRequested?.Invoke();
    }

    private void OnSubmitClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        SubmitRequested?.Invoke();
    }

    /// <summary>
    /// With no From value, each animation starts from the current animated opacity and replaces any
    /// running one, so quick state changes blend without jumps.
    /// </summary>
    private void AnimateOpacity(double target)
    {
        var anim = new DoubleAnimation
        {
            To = target,
            Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        BeginAnimation(OpacityProperty, anim);
    }

    private void CenterBars(double height)
    {
        foreach (var bar in _bars)
        {
            // A finished level animation still holds its value, so it is removed before the reset.
            bar.BeginAnimation(HeightProperty, null);
            bar.BeginAnimation(Canvas.TopProperty, null);
            bar.Height = height;
            Canvas.SetTop(bar, (CanvasHeight - height) / 2.0);
        }
    }

    /// <summary>
    /// Height and Top animate together with the same easing and duration, so the bar stays centred
    /// as it grows; each call replaces the previous animations from their current values.
    /// </summary>
    private static void SetBarSmooth(Rectangle bar, double targetHeight)
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        bar.BeginAnimation(HeightProperty, new DoubleAnimation
        {
            To = targetHeight,
            Duration = TimeSpan.FromMilliseconds(120),
            EasingFunction = ease
        });
        bar.BeginAnimation(Canvas.TopProperty, new DoubleAnimation
        {
            To = (CanvasHeight - targetHeight) / 2.0,
            Duration = TimeSpan.FromMilliseconds(120),
            EasingFunction = ease
        });
    }

    /// <summary>
    /// t rises 0.007 per tick, so moving one colour stop takes about 143 ticks, or about 7.9 s. The
    /// four gradient stops are offset by 0.6 stops from each other. Start and end points stay
    /// opposite each other on a circle of radius 0.5 around the centre.
    /// </summary>
    private void OnAuroraTick(object? sender, EventArgs e)
    {
        _auroraPhase++;
        var t = _auroraPhase * 0.007;

        G1.Color = LerpAuroraColor(t, 0);
        G2.Color = LerpAuroraColor(t, 2);
        G3.Color = LerpAuroraColor(t, 4);
        G4.Color = LerpAuroraColor(t, 6);

        var angle = t * 0.15;
        AuroraGradient.StartPoint = new Point(
            0.5 + 0.5 * Math.Cos(angle),
            0.5 + 0.5 * Math.Sin(angle));
        AuroraGradient.EndPoint = new Point(
            0.5 - 0.5 * Math.Cos(angle),
            0.5 - 0.5 * Math.Sin(angle));
    }

    /// <summary>
    /// For t = 7.5 and offset 2, index = 8.1 % 8 = 0.1, so i is 0, next is 1 and the colour is 10%
    /// of the way to the second stop; next wraps from 7 to 0, and the byte casts truncate.
    /// </summary>
    private static Color LerpAuroraColor(double t, int offset)
    {
        var n = AuroraColors.Length;
        var index = (t + offset * 0.3) % n;
        var i = (int)index % n;
        var next = (i + 1) % n;
        var frac = index - (int)index;

        var c1 = AuroraColors[i];
        var c2 = AuroraColors[next];
        return Color.FromRgb(
            (byte)(c1.R + (c2.R - c1.R) * frac),
            (byte)(c1.G + (c2.G - c1.G) * frac),
            (byte)(c1.B + (c2.B - c1.B) * frac));
    }

    /// <summary>
    /// The property path needs Spinner's RenderTransform to be a RotateTransform; the animation
    /// makes one full turn per second, repeating until stopped.
    /// </summary>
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
        Storyboard.SetTargetProperty(anim, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
        _spinnerStoryboard.Children.Add(anim);
        _spinnerStoryboard.Begin();
    }

    /// <summary>
    /// Stopping removes the rotation's effect; clearing the field lets the next StartSpinner build
    /// a new storyboard.
    /// </summary>
    private void StopSpinner()
    {
        _spinnerStoryboard?.Stop();
        _spinnerStoryboard = null;
    }

    /// <summary>
    /// Reads and writes the extended style through the 32-bit window-long calls.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);
}
