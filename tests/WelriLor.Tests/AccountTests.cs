/*
 * Tests SupabaseService's account flows end to end against the CloudStub server that CloudFixture
 * runs in-process at SupabaseService.ProjectUrl. Most tests make a fresh user through
 * cloud.SignUpAsync, then drive the service and check its properties, or read and change the
 * server's State directly, such as its mail log or a user's plan. Random Guid addresses keep users
 * apart, because the server's in-memory state is shared by every test in the collection.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using WelriLor.Services;
using Xunit;

namespace WelriLor.Tests;

/// <summary>
/// Sign-up, sign-in, sessions, usage limits, stats sync and the account's plan, through
/// SupabaseService against the cloud stand-in.
/// </summary>
[Collection("cloud")]
public class AccountTests(CloudFixture cloud)
{
    /// <summary>
    /// The current month's key in "yyyy-MM" form, e.g. "2026-11", so the usage written below lands
    /// in the month CheckUsageAllowed reports on.
    /// </summary>
    private static string ThisMonth => DateTime.Now.ToString("yyyy-MM");

    [Fact]
    public async Task SignUpWithTheMailedCodeCreatesTheProfileWithTheNames()
    {
        // A new random address on each run, so the sign-up never meets an existing user in the
        // shared in-memory state.
        var email = $"new{Guid.NewGuid():N}@example.test";
        var supabase = new SupabaseService();

        // Sign-up alone does not sign in: the account waits for the six-digit code found in the
        // server's log.
        Assert.Equal((true, null), await supabase.SignUp(email, "secret-pw", "Grace", "Hopper"));
        Assert.False(supabase.IsLoggedIn);
        var code = cloud.MailedCode(email);
        // Picks a code that surely differs from the mailed one: "111111" if the mailed code is
        // "000000", otherwise "000000".
        var (wrongOk, wrongError) = await supabase.VerifyOtp(email, code == "000000" ? "111111" : "000000");
        Assert.False(wrongOk);
        Assert.False(string.IsNullOrEmpty(wrongError));

        Assert.Equal((true, null), await supabase.VerifyOtp(email, code));

        Assert.True(supabase.IsLoggedIn);
        Assert.Equal(email, supabase.UserEmail);
        using var http = new HttpClient();
        // Reads the profile row from the REST table with the user's own token, so the names are
        // checked on the server and not in SupabaseService's properties.
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{SupabaseService.ProjectUrl}/rest/v1/profiles?id=eq.{supabase.UserId}&select=first_name,last_name");
        req.Headers.Add("apikey", SupabaseService.AnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", supabase.AccessToken);
        using var doc = JsonDocument.Parse(await (await http.SendAsync(req)).Content.ReadAsStringAsync());
        // Assert.Single fails on zero or several rows, so this also checks that exactly one
        // profile exists for the user.
        var profile = Assert.Single(doc.RootElement.EnumerateArray());
        Assert.Equal("Grace", profile.GetProperty("first_name").GetString());
        Assert.Equal("Hopper", profile.GetProperty("last_name").GetString());
    }

    [Fact]
    public async Task SignInWorksWithThePasswordAndIsRefusedWithAWrongOne()
    {
        // first is already signed in; its UserId is what the later password sign-in must match.
        var (first, email) = await cloud.SignUpAsync("Alan", "Turing");

        var wrong = new SupabaseService();
        var (ok, error) = await wrong.SignIn(email, "not-the-password");
        Assert.False(ok);
        // The server's error text is passed through unchanged.
        Assert.Equal("Invalid login credentials", error);
        Assert.False(wrong.IsLoggedIn);

        var supabase = new SupabaseService();
        Assert.Equal((true, null), await supabase.SignIn(email, "secret-pw"));
        Assert.Equal(first.UserId, supabase.UserId);
        Assert.Equal(("Alan", "Turing"), (supabase.FirstName, supabase.LastName));
    }

    [Fact]
    public async Task GoogleSignInCompletesThroughTheLocalCallbackOnASecondTry()
    {
        var supabase = new SupabaseService();
        // A short timeout makes a hung request count as one failed try instead of stalling the
        // loop.
        using var browser = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        // The browser's part: open an address, and retry while the app's listener may still be
        // starting, until the page reads as expected.
        async Task<string> Open(string address, string expected)
        {
            string page = "";
            // Up to 50 tries: a refused connection waits 100 ms before retrying, a timeout retries
            // at once, and the loop ends once the page contains the expected text.
            for (int i = 0; i < 50 && !page.Contains(expected); i++)
            {
                try { page = await browser.GetStringAsync(address); }
                catch (HttpRequestException) { await Task.Delay(100); }
                catch (TaskCanceledException) { }
            }
            return page;
        }

        // A first attempt is left waiting in the browser; the user starts again and finishes.
        await supabase.GetGoogleOAuthUrl();
        Assert.Contains("could not be completed", await Open("http://localhost:54321/auth/callback", "could not be completed"));
        // The second URL is opened in full and must end at a page reading "Signed in!", meaning
        // the callback completed.
        var url = await supabase.GetGoogleOAuthUrl();
        Assert.Contains("Signed in!", await Open(url!, "Signed in!"));

        var signedIn = false;
        // The session is taken up after the callback is served, so it is polled: up to 50 checks
        // 100 ms apart, about five seconds.
        for (int i = 0; i < 50 && !signedIn; i++)
        {
            signedIn = await supabase.CheckSessionFromCallback();
            if (!signedIn) await Task.Delay(100);
        }
        Assert.True(signedIn);
        // The address comes from the server's Google user, not from anything this test created.
        Assert.Equal("google.user@example.test", supabase.UserEmail);
    }

    [Fact]
    public async Task ASavedSessionIsRefreshedAndARefusedRefreshSignsOut()
    {
        var (signedUp, _) = await cloud.SignUpAsync();

        var restored = new SupabaseService();
        // LoadSession only restores saved tokens; RefreshSession is the call that reaches the
        // server.
        restored.LoadSession(signedUp.AccessToken!, signedUp.RefreshToken!);
        Assert.True(await restored.RefreshSession());
        Assert.Equal(signedUp.UserId, restored.UserId);
        // A successful refresh hands out a new refresh token, which makes the saved one outdated.
        Assert.NotEqual(signedUp.RefreshToken, restored.RefreshToken);

        // The refresh token was rotated, so the old one is refused.
        var stale = new SupabaseService();
        stale.LoadSession(signedUp.AccessToken!, signedUp.RefreshToken!);
        // A refusal from the server signs the service out, unlike the network failure in
        // OfflineSessionTests, which keeps the session.
        Assert.False(await stale.RefreshSession());
        Assert.False(stale.IsLoggedIn);
    }

    [Fact]
    public async Task TheFreePlanStopsAt18000WordsAMonthAndProDoesNot()
    {
        var (supabase, email) = await cloud.SignUpAsync();

        // The tuple is (allowed, used, limit): 17,999 words against 18,000 is allowed, and exactly
        // 18,000 is refused, so the limit is reached at 18,000 rather than exceeded.
        await supabase.SetUsage(ThisMonth, 17_999, 0, 10, 60);
        Assert.Equal((true, 17_999L, 18_000L), await supabase.CheckUsageAllowed());

        await supabase.SetUsage(ThisMonth, 18_000, 0, 11, 60);
        Assert.Equal((false, 18_000L, 18_000L), await supabase.CheckUsageAllowed());

        // The plan is changed only on the server; CheckUsageAllowed must pick it up itself, as
        // Plan reads "pro" afterwards.
        cloud.State.SetPlan(email, "pro");
        var (allowed, _, limit) = await supabase.CheckUsageAllowed();
        Assert.True(allowed);
        Assert.Equal("pro", supabase.Plan);
        // Only checks that the pro limit is above the free one, not its exact value.
        Assert.True(limit > 18_000);
    }

    [Fact]
    public async Task DailyStatsAndMonthlyUsageSyncBothWays()
    {
        var (supabase, _) = await cloud.SignUpAsync();

        await supabase.SetDailyStats("2026-11-02", 10, 50, 2, 3.5);
        // Writing the same day again replaces its row instead of adding to it: the fetched values
        // are 12, 60, 3 and 4.5, not the sums.
        await supabase.SetDailyStats("2026-11-02", 12, 60, 3, 4.5);
        await supabase.SetDailyStats("2026-11-03", 7, 30, 1, 2);
        await supabase.SetUsage("2026-11", 19, 90, 4, 6.5);

        var daily = await supabase.FetchAllDailyStats();
        Assert.Equal(["2026-11-02", "2026-11-03"], daily.Keys.Order());
        var day = daily["2026-11-02"];
        Assert.Equal((12L, 60L, 3, 4.5), (day.WordsTranscribed, day.CharactersCleaned, day.TranscriptionCount, day.RecordingSeconds));
        var month = await supabase.GetUsageForMonth("2026-11");
        Assert.Equal((19L, 90L, 4, 6.5), (month.WordsTranscribed, month.CharactersCleaned, month.TranscriptionCount, month.RecordingSeconds));
        // A service that never signed in reads zero words for the month instead of failing.
        Assert.Equal(0, (await new SupabaseService().GetUsageForMonth("2026-11")).WordsTranscribed);
    }

    [Fact]
    public async Task CheckoutGivesAUrlAndLeavesThePlanFree()
    {
        var (supabase, email) = await cloud.SignUpAsync();

        // Creating a checkout only returns a URL on the project host; nothing is paid, so the plan
        // stays free.
        var url = await supabase.CreateCheckoutSession(email);

        Assert.StartsWith(SupabaseService.ProjectUrl, url);
        // FetchProfile reloads Plan from the server, so the assertion reads the server's value
        // after checkout.
        await supabase.FetchProfile();
        Assert.Equal("free", supabase.Plan);
        Assert.Equal(18_000L, (await supabase.CheckUsageAllowed()).LimitWords);
    }

    [Fact]
    public async Task ADeletedAccountCannotSignInAgain()
    {
        var (supabase, email) = await cloud.SignUpAsync();

        // After deletion the service is signed out and the same email and password are refused.
        Assert.Equal((true, null), await supabase.DeleteAccount());

        Assert.False(supabase.IsLoggedIn);
        var (ok, _) = await new SupabaseService().SignIn(email, "secret-pw");
        Assert.False(ok);
    }
}

/// <summary>
/// Outside the "cloud" collection, so the stand-in is not running and the cloud is out of reach.
/// </summary>
public class OfflineSessionTests
{
    [Fact]
    public async Task ARefreshThatCannotReachTheCloudKeepsTheSavedSession()
    {
        var supabase = new SupabaseService();
        // These tokens never reach a server; the test only checks that they survive.
        supabase.LoadSession("saved-access", "saved-refresh");

        // No server listens at the configured URL in this class, so the refresh fails on the
        // network, and that failure leaves IsLoggedIn and the saved refresh token as they were.
        Assert.False(await supabase.RefreshSession());

        Assert.True(supabase.IsLoggedIn);
        Assert.Equal("saved-refresh", supabase.RefreshToken);
    }
}
