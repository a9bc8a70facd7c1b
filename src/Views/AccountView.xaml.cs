/*
 * Shows the user's name, plan, word usage and sign-in state, and runs the upgrade, billing-portal,
 * sign-out and two-step account deletion flows. Initialize must be called first, because until
 * then _config is null and UpdateAccount and the click handlers return without doing anything.
 * State is held in the ConfigService settings and the optional SupabaseService. Handlers write
 * their changes back through SaveConfig and then raise SignOutRequested, PlanUpgraded or
 * AccountDeleted so the host can react. An upgrade starts a background poll that refreshes the
 * profile until the plan reads "pro".
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelriLor.Helpers;
using WelriLor.Services;

namespace WelriLor.Views;

public partial class AccountView : UserControl
{
    private static TranslationSource T => TranslationSource.Instance;

    /// <summary>
    /// Each event is raised only after the matching local changes have been saved, so handlers see
    /// the updated config.
    /// </summary>
    public event Action? SignOutRequested;
    public event Action? PlanUpgraded;
    public event Action? AccountDeleted;

    private ConfigService? _config;
    private SupabaseService? _supabase;
    /// <summary>
    /// Tracks the deletion dialog. OnDeleteAccount sets it to 1 and the first confirm moves it to
    /// 2. A confirm at any value other than 1 performs the deletion, and a failed deletion resets
    /// it to 1.
    /// </summary>
    private int _deleteStep;

    public AccountView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The Supabase service is optional. Without it, upgrade and delete return early, and the
    /// signed-in state rests only on the stored email.
    /// </summary>
    public void Initialize(ConfigService config, SupabaseService? supabase = null)
    {
        _config = config;
        _supabase = supabase;
        UpdateAccount();
    }

    public void UpdateAccount()
    {
        if (_config == null) return;

        // A stored email alone counts as signed in, so the Sign Out label shows even when the
        // service has no live session.
        bool loggedIn = (_supabase?.IsLoggedIn == true) || !string.IsNullOrEmpty(_config.Config.UserEmail);
        bool isPro = _config.Config.IsPro;
        int wordsUsed = _config.Stats.TotalWordsTranscribed;
        int wordLimit = _config.Config.FreeWordLimit;
        // The ratio is capped at 1 so the percentage and bar never run past full. For example,
        // 1,500 of 2,000 words gives 0.75, shown as 75, while 2,600 of 2,000 gives 1.0, shown as
        // 100.
        double usageRatio = Math.Min((double)wordsUsed / wordLimit, 1.0);

        // Profile
        string firstName = _config.Config.UserFirstName;
        // A blank or whitespace first name falls back to the translated generic user label.
        AccUserName.Text = string.IsNullOrWhiteSpace(firstName) ? T["Account_User"] : firstName;
        // Plan badge
        AccPlanText.Text = isPro ? T["Account_ProPlan"] : T["Account_FreePlan"];
        // Both badges use the same low alpha (0x15) for a faint tint and differ only in colour.
        AccPlanBadge.Background = isPro
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x15, 0x7C, 0x3A, 0xED))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x15, 0x3B, 0x82, 0xF6));

        // Subscription
        AccSubTitle.Text = isPro ? T["Account_ManageSub"] : T["Account_UpgradeToPro"];
        AccSubDesc.Text = isPro ? T["Account_ProDesc"] : T["Account_UpgradeDesc"];
        AccSubBtnText.Text = isPro ? T["Account_ManagePlan"] : T["Account_UpgradePlan"];

        // Usage
        AccUsageText.Text = isPro
            ? T["Account_Unlimited"]
            : T.Get("Account_UsageFormat", wordsUsed.ToString("N0"), wordLimit.ToString("N0"), (int)(usageRatio * 100));

        // Usage fill width
        double barWidth;
        // The bar width is the parent Grid's rendered width, which is 0 before layout has run. A
        // parent that is not a Grid gets a fixed 200.
        if (AccUsageFill.Parent is Grid barGrid)
            barWidth = barGrid.ActualWidth;
        else
            barWidth = 200;

        // Free users get a fill proportional to usage, for example 0.75 × 240 = 180. Pro users get
        // the full width. A zero width (before layout) leaves the fill at 0.
        if (barWidth > 0 && !isPro)
            AccUsageFill.Width = usageRatio * barWidth;
        else
            AccUsageFill.Width = isPro ? barWidth : 0;

        // Sign out
        if (loggedIn)
        {
            // The icon, text and colour all switch between a red sign-out action and an
            // accent-blue sign-in action depending on loggedIn.
            SignOutIcon.Text = "\uE7E8";
            SignOutText.Text = T["Account_SignOut"];
            SignOutText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26));
            SignOutIcon.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26));
        }
        else
        {
            SignOutIcon.Text = "\uE77B";
            SignOutText.Text = "Sign In";
            SignOutText.Foreground = (System.Windows.Media.Brush)FindResource("AccentBlueBrush");
            SignOutIcon.Foreground = (System.Windows.Media.Brush)FindResource("AccentBlueBrush");
        }
    }

    /// <summary>
    /// Pro users are sent to the billing portal and free users to checkout. Both open the returned
    /// URL in the default browser through shell execute.
    /// </summary>
    private async void OnUpgradeClick(object sender, MouseButtonEventArgs e)
    {
        if (_config == null || _supabase == null) return;

        if (_config.Config.IsPro)
        {
            // Manage existing plan
            AccSubBtnText.Text = "Opening portal...";
            // Any failure to create or open the portal is ignored, and the button label is
            // restored either way.
            try
            {
                string url = await _supabase.CreatePortalSession();
                if (!string.IsNullOrEmpty(url))
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
            AccSubBtnText.Text = T["Account_ManagePlan"];
            return;
        }

        // Free user — open checkout
        AccSubBtnText.Text = "Opening checkout...";
        try
        {
            // The checkout session is created for the stored email. The label only moves to the
            // waiting state when a non-empty URL comes back.
            string url = await _supabase.CreateCheckoutSession(_config.Config.UserEmail);
            if (!string.IsNullOrEmpty(url))
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                AccSubBtnText.Text = "Waiting for payment...";
                // The poll is deliberately not awaited so the click handler returns at once. The
                // button keeps its waiting text until the poll finishes.
                _ = PollForUpgrade();
            }
        }
        catch
        {
            AccSubBtnText.Text = T["Account_UpgradePlan"];
        }
    }

    /// <summary>
    /// Refetches the profile every 3 seconds, up to 100 times (about five minutes). It stops as
    /// soon as the plan is "pro", and uses Dispatcher.Invoke to touch the UI.
    /// </summary>
    private async Task PollForUpgrade()
    {
        for (int i = 0; i < 100; i++)
        {
            await Task.Delay(3000);
            await _supabase!.FetchProfile();
            if (_supabase.Plan == "pro")
            {
                // IsPro is saved before UpdateAccount runs, because UpdateAccount reads the plan
                // from config.
                _config!.Config.IsPro = true;
                _config.SaveConfig();
                Dispatcher.Invoke(() =>
                {
                    UpdateAccount();
                    PlanUpgraded?.Invoke();
                });
                return;
            }
        }
        // The poll ran out without an upgrade, so the button goes back to its upgrade label.
        Dispatcher.Invoke(() => AccSubBtnText.Text = T["Account_UpgradePlan"]);
    }

    /// <summary>
    /// Ends the remote session first, then clears the stored tokens and identity. IsPro is reset to
    /// false, so the view shows the free plan until the next sign-in.
    /// </summary>
    private void OnSignOut(object sender, MouseButtonEventArgs e)
    {
        if (_config == null) return;

        // Clear Supabase session
        _supabase?.SignOut();

        // Clear local tokens
        _config.Config.SupabaseAccessToken = "";
        _config.Config.SupabaseRefreshToken = "";
        _config.Config.UserFirstName = "";
        _config.Config.UserLastName = "";
        _config.Config.UserEmail = "";
        _config.Config.IsPro = false;
        _config.SaveConfig();

        SignOutRequested?.Invoke();
    }

    private void OnAccountDetails(object sender, MouseButtonEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://dictation-app.example/account") { UseShellExecute = true });
    }

    /// <summary>
    /// Opens the first of two confirmation steps. The confirm handler swaps the texts for the
    /// second step.
    /// </summary>
    private void OnDeleteAccount(object sender, MouseButtonEventArgs e)
    {
        if (_config == null || _supabase == null) return;

        _deleteStep = 1;
        DeleteTitle.Text = "Delete your account?";
        DeleteDesc.Text = "This will permanently delete your profile, personal data, usage history, and subscription. This action cannot be undone.";
        DeleteConfirmText.Text = "Yes, delete my account";
        DeleteOverlay.Visibility = Visibility.Visible;
    }

    private async void OnDeleteConfirm(object sender, MouseButtonEventArgs e)
    {
        if (_deleteStep == 1)
        {
            _deleteStep = 2;
            DeleteTitle.Text = "Are you absolutely sure?";
            DeleteDesc.Text = "All your data will be permanently erased. There is no way to recover your account after this.";
            DeleteConfirmText.Text = "Permanently delete everything";
            return;
        }

        DeleteConfirmText.Text = "Deleting...";
        // DeleteAccount returns a success flag and an optional error message instead of throwing.
        var (ok, error) = await _supabase!.DeleteAccount();

        if (ok)
        {
            // Clears local data, the same fields as sign-out, LastUserId, and OnboardingCompleted.
            // The host then sees a first-run state after AccountDeleted.
            _config!.ClearLocalData();
            _config.Config.SupabaseAccessToken = "";
            _config.Config.SupabaseRefreshToken = "";
            _config.Config.UserFirstName = "";
            _config.Config.UserLastName = "";
            _config.Config.UserEmail = "";
            _config.Config.LastUserId = "";
            _config.Config.IsPro = false;
            _config.Config.OnboardingCompleted = false;
            _config.SaveConfig();
            DeleteOverlay.Visibility = Visibility.Collapsed;
            AccountDeleted?.Invoke();
        }
        else
        {
            DeleteTitle.Text = "Deletion failed";
            // Shows the server's message when there is one. Resetting the step to 1 means the next
            // "Try again" asks for the second confirmation again.
            DeleteDesc.Text = error ?? "Something went wrong. Please try again.";
            DeleteConfirmText.Text = "Try again";
            _deleteStep = 1;
        }
    }

    /// <summary>
    /// Cancel only hides the overlay. OnDeleteAccount resets the step the next time the dialog
    /// opens.
    /// </summary>
    private void OnDeleteCancel(object sender, MouseButtonEventArgs e)
    {
        DeleteOverlay.Visibility = Visibility.Collapsed;
    }
}
