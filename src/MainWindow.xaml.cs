using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WelriLor.Services;

namespace WelriLor;

public partial class MainWindow : Window
{
    private readonly ConfigService _config;
    private readonly UserControl[] _views;
    private UserControl? _currentView;
    private string _updateUrl = "";

    public MainWindow(ConfigService config)
    {
        InitializeComponent();
        _config = config;
        // Same order as the items in NavList.
        _views = [HomeTab, HistoryTab, DiaryTab, WordsTab, SpaceTab, SettingsTab, AccountTab];
        NavList.SelectedIndex = 0;

        HomeTab.ViewHistoryRequested += () => NavList.SelectedIndex = Array.IndexOf(_views, HistoryTab);
        SettingsTab.SettingsSaved += () =>
        {
            ((App)Application.Current).ReRegisterHotkey();
            RefreshViews();
        };
        SettingsTab.RedoOnboardingRequested += () => ((App)Application.Current).LaunchOnboarding();

        // The usage bars take their width from their laid-out track, which is 0 before the first
        // layout, so everything is filled once more when the window has been measured.
        Loaded += (_, _) => RefreshViews();

        // The level meters run only while Settings is on screen.
        IsVisibleChanged += (_, _) =>
        {
            if (_currentView != SettingsTab) return;
            if (IsVisible) SettingsTab.StartLevelMonitor();
            else SettingsTab.StopLevelMonitor();
        };
    }

    public void SetAudioService(AudioService audio)
    {
        SettingsTab.Initialize(_config, audio);
    }

    private void OnNavSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ctrl+click can clear a single-selection ListBox; the current view stays selected.
        if (NavList.SelectedIndex < 0)
        {
            NavList.SelectedIndex = Array.IndexOf(_views, _currentView);
            return;
        }

        var view = _views[NavList.SelectedIndex];
        if (view == _currentView) return;

        if (_currentView == SettingsTab) SettingsTab.StopLevelMonitor();
        foreach (var v in _views)
            v.Visibility = v == view ? Visibility.Visible : Visibility.Collapsed;
        _currentView = view;
        if (view == SettingsTab) SettingsTab.StartLevelMonitor();

        // A collapsed view has no width, so the account usage bar is sized again after layout.
        if (view == AccountTab)
            Dispatcher.BeginInvoke(AccountTab.UpdateAccount, DispatcherPriority.Loaded);
    }

    public void RefreshViews()
    {
        var config = _config.Config;
        var stats = _config.Stats;

        HomeTab.UpdateGreeting(config);
        HomeTab.UpdateStats(stats, $"{config.HotkeyModifiers}+{config.HotkeyKey}");
        // The same local count App.CheckUsage falls back to: this month's words.
        var month = DateTime.Today.ToString("yyyy-MM");
        var usedWords = stats.DailyData.Where(d => d.Key.StartsWith(month)).Sum(d => d.Value.WordsTranscribed);
        HomeTab.UpdateUsage(usedWords, config.FreeWordLimit, config.IsPro);
        HomeTab.UpdateReadiness(config);
        HomeTab.UpdateChart(stats);
        HomeTab.UpdateContribGraph(stats);
        if (SpaceTab.GetActiveStyle() is { } style)
            HomeTab.UpdateActiveStyle(style.Name, style.Color);

        HistoryTab.LoadHistory(_config.History);
        DiaryTab.LoadDiary();
        AccountTab.UpdateAccount();
    }

    public void ShowUpdateAvailable(string version, string changelog, string url, bool required)
    {
        _updateUrl = url;
        UpdateTitle.Text = $"Version {version} is available";
        UpdateChangelog.Text = changelog;
        UpdateChangelog.Visibility = string.IsNullOrWhiteSpace(changelog) ? Visibility.Collapsed : Visibility.Visible;
        UpdateDismissButton.Visibility = required ? Visibility.Collapsed : Visibility.Visible;
        UpdateBanner.Visibility = Visibility.Visible;
    }

    public void SetUpdateProgress(string text)
    {
        UpdateProgressText.Text = text;
        UpdateProgressText.Visibility = Visibility.Visible;
        UpdateButton.Visibility = Visibility.Collapsed;
    }

    private async void OnUpdateClick(object sender, RoutedEventArgs e)
    {
        UpdateButton.Visibility = Visibility.Collapsed;
        await ((App)Application.Current).AutoUpdate(_updateUrl);
        // AutoUpdate only returns here after a failure (a successful one shuts the app down),
        // so the button comes back for a retry next to the error text.
        UpdateButton.Visibility = Visibility.Visible;
    }

    private void OnUpdateDismiss(object sender, RoutedEventArgs e)
    {
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    public void ShowHotkeyError(string label, int error)
    {
        HomeTab.UpdateStatus($"Hotkey {label} could not be registered (error {error}). Choose another in Settings.");
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing only hides to the tray; the tray's Exit shuts the app down, and WPF ignores this
        // cancel during shutdown.
        e.Cancel = true;
        Hide();
    }
}
