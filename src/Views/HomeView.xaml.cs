/*
 * Fills a WPF home dashboard from usage statistics and configuration: totals, week-over-week
 * changes, an estimate of time saved against typing, recording time, a free-tier usage bar, a
 * readiness light, a seven-day bar chart and a month-of-days grid. Callers push data through the
 * public Update methods, and each method writes straight into named XAML elements without keeping
 * the data. The bar and label arrays are filled on Loaded, or by UpdateChart itself if it runs
 * first. OnViewHistoryClicked only forwards to the ViewHistoryRequested event.
 */
using System.Windows;
using System.Windows.Controls;

using WelriLor.Helpers;
using WelriLor.Models;

namespace WelriLor.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Shared translation lookup, used both by indexer for plain strings and by Get for strings
    /// with format arguments.
    /// </summary>
    private static TranslationSource T => TranslationSource.Instance;
    /// <summary>
    /// Raised without arguments and only when someone has subscribed, hence the null-conditional
    /// invoke.
    /// </summary>
    public event Action? ViewHistoryRequested;
    /// <summary>
    /// The busiest of the seven days gets the full 80 units, while any day with words stays at
    /// least 3 units tall so it remains visible.
    /// </summary>
    private const double MaxBarHeight = 80;
    private const double MinBarHeight = 3;
    /// <summary>
    /// Marked null! because the arrays are assigned in Loaded or lazily by UpdateChart rather than
    /// in the constructor.
    /// </summary>
    private Border[] _bars = null!;
    private TextBlock[] _labels = null!;

    public HomeView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Index order must match UpdateChart's dates: index 0 is six days ago and index 6 is
            // today.
            _bars = [Bar0, Bar1, Bar2, Bar3, Bar4, Bar5, Bar6];
            _labels = [Label0, Label1, Label2, Label3, Label4, Label5, Label6];
        };
    }

    /// <summary>
    /// Recomputes every card from scratch on each call, so it can be called again after any stats
    /// change.
    /// </summary>
    public void UpdateStats(Stats stats, string hotkeyDisplay)
    {
        StatTranscriptions.Text = stats.TotalTranscriptions.ToString("N0");
        StatWords.Text          = stats.TotalWordsTranscribed.ToString("N0");
        StatCleaned.Text        = stats.TotalCharactersCleaned.ToString("N0");
        HotkeyLabel.Text       = " " + hotkeyDisplay;

        // Fixed green and red for up and down changes, plus the theme's secondary brush for the
        // no-data case.
        var accentGreen  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x34, 0xD3, 0x99));
        var accentRed    = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF8, 0x71, 0x71));
        var muted        = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");

        int thisWeekWords = 0, lastWeekWords = 0;
        int thisWeekChars = 0, lastWeekChars = 0;

        // Sums this week as today back to six days ago, and last week as 7 to 13 days ago. Days
        // missing from DailyData add nothing.
        for (int i = 0; i < 7; i++)
        {
            var thisDay = DateTime.Today.AddDays(-i).ToString("yyyy-MM-dd");
            var lastDay = DateTime.Today.AddDays(-7 - i).ToString("yyyy-MM-dd");
            if (stats.DailyData.TryGetValue(thisDay, out var td))
            {
                thisWeekWords += td.WordsTranscribed;
                thisWeekChars += td.CharactersCleaned;
            }
            if (stats.DailyData.TryGetValue(lastDay, out var ld))
            {
                lastWeekWords += ld.WordsTranscribed;
                lastWeekChars += ld.CharactersCleaned;
            }
        }

        // A percentage needs a nonzero baseline. For example, 200 words last week and 150 this
        // week give (150-200)/200*100 = -25, shown in red. The "+" is added by hand because only
        // negative numbers carry their own sign.
        if (lastWeekWords > 0)
        {
            var pctWords = ((double)thisWeekWords - lastWeekWords) / lastWeekWords * 100;
            WordsDailyChange.Text = $"{(pctWords >= 0 ? "+" : "")}{pctWords:F0}% this week";
            WordsDailyChange.Foreground = pctWords >= 0 ? accentGreen : accentRed;
        }
        else if (thisWeekWords > 0)
        {
            // With no baseline, the raw count is shown instead of an undefined percentage.
            WordsDailyChange.Text = $"+{thisWeekWords:N0} this week";
            WordsDailyChange.Foreground = accentGreen;
        }
        else
        {
            WordsDailyChange.Text = T["Home_StartTranscribing"];
            WordsDailyChange.Foreground = muted;
        }

        // Applies the same three-way logic as the words card, but to cleaned characters.
        if (lastWeekChars > 0)
        {
            var pctChars = ((double)thisWeekChars - lastWeekChars) / lastWeekChars * 100;
            CleanedDailyChange.Text = $"{(pctChars >= 0 ? "+" : "")}{pctChars:F0}% this week";
            CleanedDailyChange.Foreground = pctChars >= 0 ? accentGreen : accentRed;
        }
        else if (thisWeekChars > 0)
        {
            CleanedDailyChange.Text = $"+{thisWeekChars:N0} this week";
            CleanedDailyChange.Foreground = accentGreen;
        }
        else
        {
            CleanedDailyChange.Text = T["Home_NoDataYet"];
            CleanedDailyChange.Foreground = muted;
        }

        // Hero status
        HeroStatusText.Text = T.Get("Home_ReadyHotkey", hotkeyDisplay);

        // Hours saved (vs 40 WPM typing)
        var typingMinutes = (double)stats.TotalWordsTranscribed / 40;
        // Speaking takes time too, so recording minutes are subtracted from the typing estimate.
        // For example, 2,400 words give 60 typing minutes, and 900 recording seconds give 15, so
        // 45m is saved.
        var recordingMinutes = stats.TotalRecordingSeconds / 60;
        // Clamps to zero when recording took longer than typing would have.
        var savedMinutes = Math.Max(typingMinutes - recordingMinutes, 0);
        // Example: 1,500 saved minutes give 1 day with 60 minutes left, shown as "1d 1h". The hour
        // part is dropped when it truncates to zero.
        if (savedMinutes >= 1440)
        {
            var days = (int)(savedMinutes / 1440);
            var hours = (int)((savedMinutes % 1440) / 60);
            HoursSaved.Text = hours > 0 ? $"{days}d {hours}h" : $"{days}d";
        }
        else if (savedMinutes >= 60)
        {
            // Both parts are truncated, so 125.7 minutes shows as "2h 5m".
            var hours = (int)(savedMinutes / 60);
            var mins = (int)(savedMinutes % 60);
            HoursSaved.Text = $"{hours}h {mins}m";
        }
        else
        {
            // Below an hour, minutes are rounded to whole numbers rather than truncated.
            HoursSaved.Text = $"{savedMinutes:F0}m";
        }
        HoursSavedDetail.Text = T["Home_VsTyping"];

        // Re-attach once (prevent duplicate event registrations)
        WordsCard.MouseEnter -= OnWordsCardEnter;
        WordsCard.MouseLeave -= OnWordsCardLeave;
        // Removing a handler that is not attached does nothing, so this pair leaves exactly one
        // subscription however often UpdateStats runs.
        WordsCard.MouseEnter += OnWordsCardEnter;
        WordsCard.MouseLeave += OnWordsCardLeave;

        // Recording time
        var totalSec = stats.TotalRecordingSeconds;
        // Uses the same tiering as time saved, but down to seconds. For example, 3,725 s shows as
        // "1h 2m" and 90 s as "1m 30s".
        if (totalSec >= 86400)
        {
            var recDays = (int)(totalSec / 86400);
            var recHours = (int)(totalSec % 86400 / 3600);
            RecordingTime.Text = recHours > 0 ? $"{recDays}d {recHours}h" : $"{recDays}d";
        }
        else if (totalSec >= 3600)
            RecordingTime.Text = $"{(int)(totalSec / 3600)}h {(int)(totalSec % 3600 / 60)}m";
        else if (totalSec >= 60)
            RecordingTime.Text = $"{(int)(totalSec / 60)}m {(int)(totalSec % 60)}s";
        else
            RecordingTime.Text = $"{totalSec:F0}s";

        // Recordings card hover
        TranscriptionsCard.MouseEnter -= OnTranscriptionsCardEnter;
        TranscriptionsCard.MouseLeave -= OnTranscriptionsCardLeave;
        TranscriptionsCard.MouseEnter += OnTranscriptionsCardEnter;
        TranscriptionsCard.MouseLeave += OnTranscriptionsCardLeave;
    }

    /// <summary>
    /// Hour bands: 0–4 night, 5–11 morning, 12–16 afternoon, 17–20 evening, 21–23 night again.
    /// </summary>
    public void UpdateGreeting(AppConfig config)
    {
        var hour = DateTime.Now.Hour;
        var timeGreeting = hour switch
        {
            < 5  => T["Home_GoodNight"],
            < 12 => T["Home_GoodMorning"],
            < 17 => T["Home_GoodAfternoon"],
            < 21 => T["Home_GoodEvening"],
            _    => T["Home_GoodNight"]
        };

        // A blank or whitespace-only first name falls back to the literal "User".
        var name = string.IsNullOrWhiteSpace(config.UserFirstName) ? "User" : config.UserFirstName;
        GreetingText.Text = $"{timeGreeting}, {name}.";

        // Pro hides the usage bar entirely. Free shows zero used until UpdateUsage overwrites the
        // label with the real count.
        if (config.IsPro)
        {
            UsageBarPanel.Visibility = Visibility.Collapsed;
            UsageLabel.Text = "";
        }
        else
        {
            UsageBarPanel.Visibility = Visibility.Visible;
            UsageLabel.Text = T.Get("Home_UsageOf", "0", config.FreeWordLimit.ToString("N0"));
        }
    }

    public void UpdateUsage(int usedWords, int limit, bool isPro)
    {
        if (isPro)
        {
            UsageBarPanel.Visibility = Visibility.Collapsed;
            UsageLabel.Text = "";
            return;
        }
        UsageBarPanel.Visibility = Visibility.Visible;

        // The cap keeps the fill within the panel. With a zero limit and some words used, the
        // division gives infinity, which the cap turns into 1.
        var ratio = Math.Min((double)usedWords / limit, 1.0);
        var maxWidth = UsageBarPanel.ActualWidth;
        // ActualWidth is zero before layout has run, and in that case the fill width keeps its
        // previous value.
        if (maxWidth > 0)
        {
            UsageFill.Width = (ratio * maxWidth);
        }

        // Colour thresholds use the capped ratio. For example, 800 of 1,000 gives 0.8, which is
        // amber; 0.9 and above is red.
        UsageLabel.Text = T.Get("Home_UsageOf", usedWords.ToString("N0"), limit.ToString("N0"));

        // Color based on usage
        if (ratio >= 0.9)
            UsageFill.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26));
        else if (ratio >= 0.7)
            UsageFill.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD9, 0x77, 0x06));
        else
            UsageFill.Background = (System.Windows.Media.Brush)FindResource("AccentBlueBrush");
    }

    /// <summary>
    /// Sets the badge text to the given colour and the badge background to the same hue at alpha 32
    /// out of 255. Any exception from parsing or unboxing the hex string falls back to a fixed blue
    /// pair.
    /// </summary>
    public void UpdateActiveStyle(string styleName, string colorHex)
    {
        StyleName.Text = styleName;
        try
        {
            var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex);
            StyleBadgeBg.Color = System.Windows.Media.Color.FromArgb(32, color.R, color.G, color.B);
            StyleNameFg.Color = color;
        }
        catch
        {
            StyleBadgeBg.Color = System.Windows.Media.Color.FromArgb(32, 88, 166, 255);
            StyleNameFg.Color = System.Windows.Media.Color.FromRgb(88, 166, 255);
        }
    }

    /// <summary>
    /// Each handler cross-fades the two views over 150 ms, starting from fixed 1 and 0 values. A
    /// quick leave therefore snaps to those start values rather than reversing from the current
    /// opacity. Each BeginAnimation replaces the previous animation on that view.
    /// </summary>
    private void OnWordsCardEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var exit = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
        var enter = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));

        WordsNormalView.BeginAnimation(OpacityProperty, exit);
        WordsHoverView.BeginAnimation(OpacityProperty, enter);
    }

    private void OnWordsCardLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var exit = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
        var enter = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));

        WordsHoverView.BeginAnimation(OpacityProperty, exit);
        WordsNormalView.BeginAnimation(OpacityProperty, enter);
    }

    private void OnTranscriptionsCardEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var exit = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
        var enter = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));

        TranscriptionsNormalView.BeginAnimation(OpacityProperty, exit);
        TranscriptionsHoverView.BeginAnimation(OpacityProperty, enter);
    }

    private void OnTranscriptionsCardLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var exit = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
        var enter = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));

        TranscriptionsHoverView.BeginAnimation(OpacityProperty, exit);
        TranscriptionsNormalView.BeginAnimation(OpacityProperty, enter);
    }

    /// <summary>
    /// Ready means either a non-blank Groq key or the local Whisper engine selected; the key's
    /// content is not checked.
    /// </summary>
    public void UpdateReadiness(AppConfig config)
    {
        // Determine readiness: STT key present OR local engine set
        bool hasStt = !string.IsNullOrWhiteSpace(config.GroqApiKey) || config.SttEngine == SttEngine.WhisperLocal;

        if (hasStt)
        {
            StatusDot.Fill = (System.Windows.Media.Brush)FindResource("AccentGreenBrush");
            StatusText.Text = T["Home_Ready"];
        }
        else
        {
            StatusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD2, 0x99, 0x22));
            StatusText.Text = T["Home_AwaitingSetup"];
        }
    }

    /// <summary>
    /// Rebuilds the seven-bar chart for the six days before today plus today, along with day labels
    /// and per-day tooltips.
    /// </summary>
    public void UpdateChart(Stats stats)
    {
        // Covers a call that arrives before Loaded has filled the arrays.
        _bars ??= [Bar0, Bar1, Bar2, Bar3, Bar4, Bar5, Bar6];
        _labels ??= [Label0, Label1, Label2, Label3, Label4, Label5, Label6];

        var today = DateTime.Today;
        // Monday-first order, matching the monIdx mapping below.
        var dayNames = new[] { T["Day_Mon"], T["Day_Tue"], T["Day_Wed"], T["Day_Thu"], T["Day_Fri"], T["Day_Sat"], T["Day_Sun"] };

        var words = new int[7];
        var chars = new int[7];
        var secs = new double[7];
        var dates = new DateTime[7];

        for (int i = 0; i < 7; i++)
        {
            // i - 6 runs from six days ago at index 0 to today at index 6.
            dates[i] = today.AddDays(i - 6);
            var key = dates[i].ToString("yyyy-MM-dd");
            if (stats.DailyData.TryGetValue(key, out var d))
            {
                words[i] = d.WordsTranscribed;
                chars[i] = d.CharactersCleaned;
                secs[i] = d.RecordingSeconds;
            }
        }

        // Starting at 1 avoids dividing by zero when all seven days are empty, and then every bar
        // gets MinBarHeight.
        int maxWords = 1;
        for (int i = 0; i < 7; i++)
            if (words[i] > maxWords) maxWords = words[i];

        for (int i = 0; i < 7; i++)
        {
            var dow = (int)dates[i].DayOfWeek; // 0=Sun..6=Sat
            // Shifts Sunday-first DayOfWeek to Monday-first, so Sunday (0) maps to 6 and Monday
            // (1) maps to 0.
            var monIdx = dow == 0 ? 6 : dow - 1; // 0=Mon..6=Sun
            _labels[i].Text = dayNames[monIdx];

            var ratio = (double)words[i] / maxWords;
            // Example: with a busiest day of 500 words, a 10-word day scales to 1.6 units and is
            // raised to 3.
            var h = words[i] > 0 ? Math.Max(ratio * MaxBarHeight, MinBarHeight) : MinBarHeight;
            _bars[i].Height = h;

            // Uses the same 40-words-per-minute estimate as the hours-saved card, applied to one
            // day.
            var wordsMin = (double)words[i] / 40;
            var recMin = secs[i] / 60;
            var savedMin = Math.Max(wordsMin - recMin, 0);
            var tooltip = $"Words: {words[i]:N0}\n" +
                         $"Chars cleaned: {chars[i]:N0}\n" +
                         $"Time saved: {savedMin:F1} min";
            _bars[i].ToolTip = tooltip;
        }
    }

    /// <summary>
    /// Defaults to the error state, so a caller must pass false to show green and "Ready".
    /// </summary>
    public void UpdateStatus(string status, bool isError = true)
    {
        HeroStatusText.Text = status;
        StatusDot.Fill = isError
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF8, 0x51, 0x49))
            : (System.Windows.Media.Brush)FindResource("AccentGreenBrush");
        StatusText.Text = isError ? T["Home_Error"] : T["Home_Ready"];
    }

    /// <summary>
    /// Draws the current calendar month as one small square per day, coloured by words transcribed
    /// that day.
    /// </summary>
    public void UpdateContribGraph(Stats stats)
    {
        // Clearing first makes repeated calls replace the grid instead of appending another month.
        ContribGrid.Children.Clear();
        var today = DateTime.Today;

        // Add month label
        var monthDate = new DateTime(today.Year, today.Month, 1);
        // Formatted with the translation culture, so month names follow the selected language.
        ContribMonthLabel.Text = today.ToString("MMMM yyyy", T.CurrentCulture);

        // Pad leading empty cells for the first week if month start isn't Monday
        var firstDayOffset = ((int)monthDate.DayOfWeek + 6) % 7;
        // Counts weekdays before day 1, starting from Monday. A month starting on Wednesday
        // (DayOfWeek 3) gives (3+6)%7 = 2 blank cells, and one starting on Sunday gives 6.
        for (int i = 0; i < firstDayOffset; i++)
        {
            var empty = new Border
            {
                Width = 14,
                Height = 14,
                Margin = new Thickness(1),
                Background = System.Windows.Media.Brushes.Transparent
            };
            ContribGrid.Children.Add(empty);
        }

        var daysInMonth = DateTime.DaysInMonth(today.Year, today.Month);

        // Days: 1 → month end
        for (int d = 1; d <= daysInMonth; d++)
        {
            var date = new DateTime(today.Year, today.Month, d);
            var key = date.ToString("yyyy-MM-dd");
            int wordsTranscribed = 0, charsCleaned = 0, count = 0;

            if (stats.DailyData.TryGetValue(key, out var daily))
            {
                wordsTranscribed = daily.WordsTranscribed;
                charsCleaned = daily.CharactersCleaned;
                count = daily.TranscriptionCount;
            }

            // Bands: 0 is grey, 1–25 darkest green, 26–100, 101–300, and above 300 brightest.
            var color = wordsTranscribed switch
            {
                0              => System.Windows.Media.Color.FromRgb(0xE8, 0xE8, 0xEE),
                <= 25          => System.Windows.Media.Color.FromRgb(0x0E, 0x44, 0x29),
                > 25 and <= 100 => System.Windows.Media.Color.FromRgb(0x00, 0x6D, 0x32),
                > 100 and <= 300 => System.Windows.Media.Color.FromRgb(0x26, 0xA6, 0x41),
                > 300           => System.Windows.Media.Color.FromRgb(0x39, 0xD3, 0x53)
            };

            // Comparing only the day number is enough because every date here falls in today's
            // month.
            var isToday = d == today.Day;
            // Future days get a near-transparent fill and no tooltip, whatever data they hold.
            var isFuture = date > today;

            var border = new Border
            {
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(3),
                Background = isFuture
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x08, 0x00, 0x00, 0x00))
                    : new System.Windows.Media.SolidColorBrush(color),
                Margin = new Thickness(1),
                ToolTip = isFuture ? null :
                    $"{date.ToString("dddd, MMM d", T.CurrentCulture)}\n" +
                    T.Get("Home_WordsCount", wordsTranscribed.ToString("N0")) + "\n" +
                    T.Get("Home_CharsCount", charsCleaned.ToString("N0")) + "\n" +
                    T.Get("Home_TranscriptionCount", count)
            };

            // Today is outlined in blue on top of its activity colour.
            if (isToday)
            {
                border.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3B, 0x82, 0xF6));
                border.BorderThickness = new Thickness(1.5);
            }

            ContribGrid.Children.Add(border);
        }
    }

    /// <summary>
    /// Forwards the click to the host through ViewHistoryRequested; nothing happens if no one has
    /// subscribed.
    /// </summary>
    private void OnViewHistoryClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        ViewHistoryRequested?.Invoke();
    }
}
