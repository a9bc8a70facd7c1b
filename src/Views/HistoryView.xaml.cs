/*
 * A WPF user control that shows a transcription history as a paged timeline grouped by day, plus a
 * detail panel that animates a word diff between an entry's raw and cleaned text as a slider
 * moves. LoadHistory resets paging, and LoadNextPage appends date headers, entry rows and a "load
 * more" sentinel string into one flat object list, which TimelineTemplateSelector maps to
 * templates. Clicking a row calls ShowDetail, which builds one Run per diff segment through
 * BuildDiffRuns and then restyles those runs through ApplyAtPosition. Each run's last applied
 * state is cached in DiffRunInfo so unchanged runs are not rewritten. OnBackClick returns to the
 * list and drops the runs, so slider changes are ignored until another entry is opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using WelriLor.Helpers;
using WelriLor.Models;

namespace WelriLor.Views;

public partial class HistoryView : UserControl
{
    /// <summary>
    /// Entry shown in the detail panel, or null while the list is shown; OnSliderChanged checks it
    /// before restyling.
    /// </summary>
    private HistoryEntry? _currentEntry;
    /// <summary>
    /// One item per diff segment, in the same order as DetailText's inlines; rebuilt by
    /// BuildDiffRuns and cleared on back.
    /// </summary>
    private List<DiffRunInfo> _runInfos = new();
    private List<HistoryEntry> _fullHistory = new();
    /// <summary>
    /// Totals from the last BuildDiffRuns; ApplyAtPosition scales phase progress by these to decide
    /// how many words are revealed.
    /// </summary>
    private int _totalRemovals;
    private int _totalAdditions;
    /// <summary>
    /// Number of _fullHistory entries already placed in the list; used as the Skip offset for the
    /// next page.
    /// </summary>
    private int _loadedCount;
    private const int PageSize = 25;

    private static TranslationSource T => TranslationSource.Instance;

    public HistoryView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Keeps a reference to the given list, not a copy, and rebuilds from its first page.
    /// </summary>
    public void LoadHistory(List<HistoryEntry> history)
    {
        _fullHistory = history;
        _loadedCount = 0;
        // Clearing ItemsSource matters because LoadNextPage carries over any existing item list;
        // without it, rows from a previous history would stay.
        HistoryList.ItemsSource = null;
        HistoryCount.Text = T.Get("History_Transcriptions", history.Count);
        // With zero entries the first LoadNextPage returns early, so ItemsSource stays null and
        // only the empty state shows.
        EmptyState.Visibility = history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LoadNextPage();
    }

    private void LoadNextPage()
    {
        // With 60 entries, successive calls take 25, 25 and 10; after the third, _loadedCount is
        // 60 and no sentinel is added.
        var page = _fullHistory.Skip(_loadedCount).Take(PageSize).ToList();
        // An extra load-more call after the last page leaves the list untouched.
        if (page.Count == 0) return;
        _loadedCount += page.Count;

        // Build flat item list: date headers + entry rows interleaved by group
        var items = new List<object>();

        // Preserve previously loaded items if we already have a list
        if (HistoryList.ItemsSource is List<object> existing)
            items.AddRange(existing);

        // Remove any "Load More" sentinel from the end
        items.RemoveAll(i => i is string s && s == "__LOAD_MORE__");

        var today = DateTime.Today;
        var yesterday = today.AddDays(-1);

        // Grouping is done per page only, so one day can span two pages; the label check below
        // then keeps a single header for it.
        var groups = page.GroupBy(e => e.Timestamp.Date).OrderByDescending(g => g.Key);
        foreach (var group in groups)
        {
            // Today and yesterday use translated labels; other days show month and day, with the
            // year added outside the current year, upper-cased.
            var label = group.Key == today ? T["History_Today"]
                       : group.Key == yesterday ? T["History_Yesterday"]
                       : group.Key.ToString(group.Key.Year == today.Year ? "MMM dd" : "MMM dd, yyyy").ToUpperInvariant();

            // Only add date header if not already present
            var alreadyHasHeader = items.OfType<TimelineDateHeader>().Any(h => h.Label == label);
            if (!alreadyHasHeader)
                items.Add(new TimelineDateHeader { Label = label });

            // Rows within a day run newest first, with a 24-hour time label.
            foreach (var entry in group.OrderByDescending(e => e.Timestamp))
                items.Add(new TimelineEntryRow { Entry = entry, TimeLabel = entry.Timestamp.ToString("HH:mm") });
        }

        // Append "Load More" sentinel if there are more entries
        if (_loadedCount < _fullHistory.Count)
            items.Add("__LOAD_MORE__");

        HistoryList.ItemsSource = null; // force refresh
        HistoryList.ItemsSource = items;
    }

    private void OnLoadMoreClick(object sender, MouseButtonEventArgs e)
    {
        // Appends the next page; does nothing when all entries are already loaded.
        LoadNextPage();
    }

    private void OnEntryClick(object sender, MouseButtonEventArgs e)
    {
        // Only elements whose Tag holds a HistoryEntry open the detail view; other clicks are
        // ignored.
        if (sender is not FrameworkElement el ||
            el.Tag is not HistoryEntry entry) return;
        ShowDetail(entry);
    }

    // ── Detail view ───────────────────────────────────────────────────────

    private void ShowDetail(HistoryEntry entry)
    {
        _currentEntry = entry;

        // Hides the list, its header and the empty state so only the detail panel is visible.
        HistoryHeader.Visibility = Visibility.Collapsed;
        HistoryListScroller.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Collapsed;
        DetailPanel.Visibility = Visibility.Visible;

        DetailTimestamp.Text = entry.Timestamp.ToString("MMM dd, yyyy  HH:mm");
        // Only the exact engine string "Groq" shows as Cloud; any other value, null included,
        // shows as Local.
        DetailEngine.Text = entry.SttEngine == "Groq" ? "Cloud" : "Local";
        // One decimal place, so 3.46 seconds shows as "3.5s".
        DetailDuration.Text = $"{entry.DurationSeconds:F1}s";

        // The model tag is hidden when no model name is recorded.
        if (!string.IsNullOrEmpty(entry.AiModel))
        {
            DetailModelTag.Visibility = Visibility.Visible;
            DetailModel.Text = entry.AiModel;
        }
        else
        {
            DetailModelTag.Visibility = Visibility.Collapsed;
        }

        // Runs must exist before ApplyAtPosition walks _runInfos. The explicit call also covers a
        // slider already at 0, where setting the value raises no change event.
        BuildDiffRuns(entry);
        BeforeAfterSlider.Value = 0;
        ApplyAtPosition(0);
    }

    private void BuildDiffRuns(HistoryEntry entry)
    {
        // Inlines and run infos are cleared together so the list of infos stays aligned with the
        // runs in the text.
        DetailText.Inlines.Clear();
        _runInfos.Clear();

        var segments = DiffEngine.ComputeWordDiff(entry.RawText, entry.CleanedText);

        // Removals and additions are numbered separately, in text order. For example, the segments
        // Equal, Removed, Added, Removed give removal indexes 0 and 1 and addition index 0.
        // Equal runs get -1.
        int rIdx = 0, aIdx = 0;
        foreach (var seg in segments)
        {
            // Runs start with no text. Every DiffRunInfo starts with LastState -1, so the first
            // ApplyAtPosition writes every run.
            var run = new Run
            {
                FontSize = 14
            };

            // The trailing space keeps adjacent word runs apart in the flowing text.
            _runInfos.Add(new DiffRunInfo
            {
                Run = run,
                Text = seg.Text + " ",
                Type = seg.Type,
                Index = seg.Type switch
                {
                    DiffType.Removed => rIdx++,
                    DiffType.Added => aIdx++,
                    _ => -1
                }
            });

            DetailText.Inlines.Add(run);
        }

        _totalRemovals = rIdx;
        _totalAdditions = aIdx;
    }

    // ── Timeline phases ────────────────────────────────────────────────────
    //
    //  Phase 1 (5% – 30%):  removals are revealed one by one as red strikethrough
    //  Phase 2 (30% – 65%): additions are revealed one by one in green
    //  Phase 3 (65% – 92%): removals fade out, additions settle to TextNormal

    private const double P1_START = 0.05;   // first removal reveals at slider 5%
    private const double P1_END = 0.30;   // all removals revealed at 30%
    private const double P2_START = 0.30;   // additions start at 30%
    private const double P2_END = 0.65;   // all additions revealed at 65%
    private const double P3_START = 0.65;   // cleanup starts at 65%
    /// <summary>
    /// From 0.92 upward p3 is 1, so every changed run is in its final state.
    /// </summary>
    private const double P3_END = 0.92;   // cleanup done at 92% – leaves padding before final snap

    /// <summary>
    /// At t = 0 removed words show as plain text and added words are empty, which reads as the raw
    /// text. At t ≥ 0.92 removed words are empty and added words are plain, which reads as the
    /// cleaned text.
    /// </summary>
    private void ApplyAtPosition(double t)
    {
        // Label highlight follows the slider's midpoint
        var accentBrush = (SolidColorBrush)FindResource("AccentBlueBrush");
        var secondaryBrush = (SolidColorBrush)FindResource("TextSecondaryBrush");
        // The Before and After labels swap emphasis at the slider midpoint, 0.5.
        LabelBefore.Foreground = t < 0.5 ? accentBrush : secondaryBrush;
        LabelBefore.FontWeight = t < 0.5 ? FontWeights.Bold : FontWeights.SemiBold;
        LabelAfter.Foreground = t >= 0.5 ? accentBrush : secondaryBrush;
        LabelAfter.FontWeight = t >= 0.5 ? FontWeights.Bold : FontWeights.SemiBold;

        // Compute counts from the linear 0→1 slider, NOT eased t.
        // Easing only affects cosmetic effects (decoration color, background fade),
        // never the structural state (visible text, strikethrough).
        double p1 = Clamp01((t - P1_START) / (P1_END - P1_START));
        double p2 = Clamp01((t - P2_START) / (P2_END - P2_START));
        double p3Linear = Clamp01((t - P3_START) / (P3_END - P3_START));
        // Ease only P3 (the cleanup fade) — this is purely cosmetic, can never strand text
        double p3 = Ease(p3Linear);

        // Example: t = 0.175 gives p1 = 0.125 / 0.25 = 0.5; with 4 removals, Round(2.0) = 2, so
        // removal indexes 0 and 1 are struck. Math.Round rounds halves to even, so 0.5 × 5 = 2.5
        // gives 2.
        int removalsVisible = (int)Math.Round(p1 * _totalRemovals);
        int additionsVisible = (int)Math.Round(p2 * _totalAdditions);

        for (int i = 0; i < _runInfos.Count; i++)
        {
            var info = _runInfos[i];
            var run = info.Run;

            // Equal words look the same in every phase, so they are written once and then skipped.
            if (info.Type == DiffType.Equal)
            {
                if (info.LastState != RunState.Raw)
                {
                    run.Text = info.Text;
                    run.Foreground = TextNormal;
                    run.Background = Brushes.Transparent;
                    run.TextDecorations = null;
                    info.LastState = RunState.Raw;
                }
                continue;
            }

            if (info.Type == DiffType.Removed)
            {
                // p3 reaches 1 only when t ≥ 0.92, where the removed word's text is emptied.
                if (p3 >= 1.0)
                {
                    // Fully gone — structural change, snap immediately, no gradual fade
                    if (info.LastState != RunState.Clean)
                    {
                        run.Text = "";
                        info.LastState = RunState.Clean;
                    }
                }
                else if (p3 > 0)
                {
                    // Dissolving cosmetic effect — color/background fade only, text stays
                    run.Text = info.Text;
                    // At p3 = 0.5, 255 × 0.5 = 127.5 truncates to 127, and the background alpha is
                    // 50.
                    byte fgAlpha = (byte)(255 * (1.0 - p3));
                    byte bgAlpha = (byte)(100 * (1.0 - p3));
                    run.Foreground = new SolidColorBrush(Color.FromArgb(fgAlpha, 220, 38, 38));
                    run.Background = new SolidColorBrush(Color.FromArgb(bgAlpha, 220, 38, 38));
                    run.TextDecorations = TextDecorations.Strikethrough;
                    info.LastState = RunState.Fading;
                }
                else if (info.Index < removalsVisible)
                {
                    // Revealed red strikethrough
                    if (info.LastState != RunState.Revealed)
                    {
                        run.Text = info.Text;
                        run.Foreground = TextRemovedFg;
                        run.Background = BgRemovedBrush;
                        run.TextDecorations = TextDecorations.Strikethrough;
                        info.LastState = RunState.Revealed;
                    }
                }
                else
                {
                    // Not yet appeared — structural, snap back to normal
                    if (info.LastState != RunState.Raw)
                    {
                        run.Text = info.Text;
                        run.Foreground = TextNormal;
                        run.Background = Brushes.Transparent;
                        run.TextDecorations = null;
                        info.LastState = RunState.Raw;
                    }
                }
            }
            else // Added
            {
                // In the final state added words look like ordinary text.
                if (p3 >= 1.0)
                {
                    if (info.LastState != RunState.Clean)
                    {
                        run.Text = info.Text;
                        run.Foreground = TextNormal;
                        run.Background = Brushes.Transparent;
                        run.TextDecorations = null;
                        info.LastState = RunState.Clean;
                    }
                }
                else if (p3 > 0)
                {
                    // Cosmetic color shift with fading green background
                    run.Text = info.Text;
                    // At p3 = 0.5 the red channel is 0x3F + (0xE6 − 0x3F) × 0.5 = 146.5, truncated
                    // to 146. The color heads toward E6EDF3 and is replaced by TextNormal once p3
                    // reaches 1.
                    byte r = Lerp(0x3F, 0xE6, p3);
                    byte g = Lerp(0xB9, 0xED, p3);
                    byte b = Lerp(0x50, 0xF3, p3);
                    byte a = (byte)(100 * (1.0 - p3));
                    run.Foreground = new SolidColorBrush(Color.FromRgb(r, g, b));
                    run.Background = new SolidColorBrush(Color.FromArgb(a, 22, 163, 74));
                    // TextDecorations is not touched here, so whatever the last branch set stays
                    // in place.
                    info.LastState = RunState.Fading;
                }
                else if (info.Index < additionsVisible)
                {
                    if (info.LastState != RunState.Revealed)
                    {
                        run.Text = info.Text;
                        run.Foreground = TextAddedFg;
                        run.Background = BgAddedBrush;
                        run.TextDecorations = null;
                        info.LastState = RunState.Revealed;
                    }
                }
                else
                {
                    // Not yet appeared — structural, keep hidden
                    if (info.LastState != RunState.Hidden)
                    {
                        // Added words not yet reached have empty text, so cleaned-text words stay
                        // out of the flow until their turn.
                        run.Text = "";
                        info.LastState = RunState.Hidden;
                    }
                }
            }
        }
    }

    // ── Easing and math helpers ──────────────────────────────────────────

    private static double Clamp01(double v) => Math.Clamp(v, 0.0, 1.0);

    /// <summary>
    /// Smoothstep keeps the ends fixed, Ease(0) = 0 and Ease(1) = 1, so the p3 ≥ 1 test still fires
    /// when t = 0.92. Midway values bend, for example Ease(0.25) = 0.15625.
    /// </summary>
    private static double Ease(double t) => t * t * (3.0 - 2.0 * t); // smoothstep

    // Per-run cached state: avoids redundant Run property writes that cause
    // the WPF layout thread to re-measure the entire inline tree every frame.
    public enum RunState { Raw, Revealed, Fading, Clean, Hidden }


    /// <summary>
    /// Works in double arithmetic and truncates on the cast to byte; with t between 0 and 1 the
    /// result stays between a and b.
    /// </summary>
    private static byte Lerp(byte a, byte b, double t) =>
        (byte)(a + (b - a) * t);

    // ── Slider event ──────────────────────────────────────────────────────

    public static readonly IMultiValueConverter SliderFillConverter = new SliderFillWidthConverter();

    private void OnSliderChanged(object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores the slider after back, before any entry is opened, or for an entry whose diff
        // gave no segments.
        if (_currentEntry == null || _runInfos.Count == 0) return;
        ApplyAtPosition(e.NewValue);
    }

    // ── Back ──────────────────────────────────────────────────────────────

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        // Returns to the list. The old runs stay in DetailText until the next BuildDiffRuns clears
        // them.
        HistoryHeader.Visibility = Visibility.Visible;
        HistoryListScroller.Visibility = Visibility.Visible;
        DetailPanel.Visibility = Visibility.Collapsed;
        _currentEntry = null;
        _runInfos.Clear();
    }

    // Shared brushes — avoids per-frame allocations on the UI thread
    private static readonly SolidColorBrush TextNormal = new(Color.FromRgb(0x22, 0x22, 0x22));
    /// <summary>
    /// The two background brushes use alpha 0x28 over the same red and green as the foreground
    /// brushes, a light tint behind the word.
    /// </summary>
    private static readonly SolidColorBrush TextRemovedFg = new(Color.FromRgb(0xDC, 0x26, 0x26));
    private static readonly SolidColorBrush TextAddedFg = new(Color.FromRgb(0x16, 0xA3, 0x4A));
    private static readonly SolidColorBrush BgRemovedBrush = new(Color.FromArgb(0x28, 0xDC, 0x26, 0x26));
    private static readonly SolidColorBrush BgAddedBrush = new(Color.FromArgb(0x28, 0x16, 0xA3, 0x4A));
}

// ── Timeline items ────────────────────────────────────────────────────────────

internal class TimelineDateHeader
{
    /// <summary>
    /// Headers are deduplicated by comparing this text, so equal labels merge into one header.
    /// </summary>
    public string Label { get; set; } = "";
}

internal class TimelineEntryRow
{
    /// <summary>
    /// OnEntryClick reads the HistoryEntry from the clicked element's Tag, not from this row
    /// object.
    /// </summary>
    public HistoryEntry? Entry { get; set; }
    public string TimeLabel { get; set; } = "";
}

/// <summary>
/// Maps the three kinds of list item to their templates; any other item falls back to the base
/// selector.
/// </summary>
internal class TimelineTemplateSelector : DataTemplateSelector
{
    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        // FindResource throws when the named template cannot be found from the container.
        var el = (FrameworkElement)container;
        return item switch
        {
            TimelineDateHeader _ => (DataTemplate)el.FindResource("DateHeaderTemplate"),
            TimelineEntryRow   _ => (DataTemplate)el.FindResource("EntryRowTemplate"),
            string s when s == "__LOAD_MORE__" => (DataTemplate)el.FindResource("LoadMoreTemplate"),
            _ => base.SelectTemplate(item, container)
        };
    }
}

/// <summary>
/// Per-run animation record: Index counts removals and additions separately in text order and is -1
/// for Equal segments.
/// </summary>
internal class DiffRunInfo
{
    public Run Run { get; set; } = null!;
    public string Text { get; set; } = "";
    public DiffType Type { get; set; }
    public int Index { get; set; }

    // Last applied visual state — used by ApplyAtPosition to skip redundant updates.
    // -1 = never set (forces first apply).
    public HistoryView.RunState LastState { get; set; } = (HistoryView.RunState)(-1);
}

// ── Converters ───────────────────────────────────────────────────────────

public class NotEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
    {
        // Any non-string value counts as empty and yields Collapsed.
        return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Multi-value converter: (TotalWidth, SliderValue) → fill Width.
/// Pixel-exact — no proportional assumptions, works for any track length.
/// </summary>
public class SliderFillWidthConverter : IMultiValueConverter
{
    /// <summary>
    /// Multiplies track width by the slider value, so the value is expected as a fraction: a 300 px
    /// track at 0.4 gives 120. A wrong count or a non-double input gives 0.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
    {
        if (values.Length == 2 && values[0] is double total && values[1] is double value)
            return total * value;
        return 0.0;
    }

    /// <summary>
    /// One-way only; converting back throws.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
        System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
