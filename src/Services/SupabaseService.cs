/*
 * Wraps a Supabase project's auth endpoints, REST tables and edge functions behind one stateful
 * client. Sign-up, code verification, password sign-in, the Google PKCE flow and refresh all pass
 * their token responses to ParseAuthResponse, which fills the session properties, and then usually
 * call FetchProfile, which reads or creates the profiles row and sets the plan. Table calls go
 * through AuthGet, AuthPost and AuthPatch, which send the anon key and the current access token,
 * so they need a session with a user id first. Monthly usage and daily stats are kept by reading
 * the row for a month or date, then patching it or inserting a new one.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelriLor.Services;

/// <summary>
/// One instance holds one user's session in mutable properties, and every method reads and writes
/// those same values; the Google listener runs on a background task and writes them too.
/// </summary>
public class SupabaseService
{
    /// <summary>
    /// The WELRILOR_SUPABASE_URL environment variable, when set, points the app at another server
    /// (a local stand-in). TranscriptionService and CleanupService use the same URL and key.
    /// </summary>
    public static readonly string ProjectUrl = Environment.GetEnvironmentVariable("WELRILOR_SUPABASE_URL") ?? "https://project.supabase.example";
    /// <summary>
    /// Sent as the apikey header on every request; calls that act as the user add the access token
    /// as a Bearer header as well.
    /// </summary>
    public const string AnonKey = "YOUR_SUPABASE_ANON_KEY";
    /// <summary>
    /// Shared by all instances and calls, with a 15 second timeout; a timed-out request surfaces as
    /// an exception, which the methods with a try block turn into a failed result and the others
    /// pass on to their callers.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }
    public string? UserId { get; private set; }
    public string? UserEmail { get; private set; }
    public string? FirstName { get; private set; }
    public string? LastName { get; private set; }
    /// <summary>
    /// Starts as "free" and goes back to it on sign-out; FetchProfile sets it from the profile row,
    /// and CheckUsageAllowed gives the higher word limit only to "pro".
    /// </summary>
    public string Plan { get; private set; } = "free";
    /// <summary>
    /// Only the access token counts; a session holding just a refresh token reports logged out, and
    /// no token expiry is checked here.
    /// </summary>
    public bool IsLoggedIn => !string.IsNullOrEmpty(AccessToken);

    /// <summary>
    /// Restores only the two tokens, so UserId stays null and FetchProfile, usage and stats calls
    /// return early until an auth response such as the one RefreshSession receives sets the user.
    /// </summary>
    public void LoadSession(string accessToken, string refreshToken)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
    }

    // ========================================================================
    // AUTH
    // ========================================================================

    public async Task<(bool Success, string? Error)> SignUp(string email, string password, string firstName, string lastName)
    {
        // The names go under data, which the auth server keeps as user metadata; ParseAuthResponse
        // reads them back from user_metadata on later sign-ins.
        var body = JsonSerializer.Serialize(new { email, password, data = new { first_name = firstName, last_name = lastName } });
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{ProjectUrl}/auth/v1/signup");
        req.Headers.Add("apikey", AnonKey);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        try
        {
            var resp = await Http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            // The error text is taken from msg, then error_description, then message, with a fixed
            // fallback; a body that is not JSON makes Parse throw, and the catch returns the
            // exception message instead.
            if (!resp.IsSuccessStatusCode)
            {
                var err = JsonDocument.Parse(json);
                var msg = err.RootElement.TryGetProperty("msg", out var m) ? m.GetString() :
                          err.RootElement.TryGetProperty("error_description", out var e) ? e.GetString() :
                          err.RootElement.TryGetProperty("message", out var s) ? s.GetString() : "Sign up failed";
                return (false, msg);
            }
            var doc = JsonDocument.Parse(json);
            ParseAuthResponse(doc);
            // Set after ParseAuthResponse so the names typed in the form win over any values
            // copied from metadata.
            FirstName = firstName;
            LastName = lastName;
            // Without an access token in the response the profile fetch is skipped; VerifyOtp
            // fetches it once the emailed code is confirmed.
            if (!string.IsNullOrEmpty(AccessToken))
                await FetchProfile();
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public async Task<(bool Success, string? Error)> VerifyOtp(string email, string token)
    {
        // The type is fixed to signup, so this confirms only a sign-up code, and a success signs
        // the user in through the returned tokens.
        var body = JsonSerializer.Serialize(new { type = "signup", email, token });
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{ProjectUrl}/auth/v1/verify");
        req.Headers.Add("apikey", AnonKey);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        try
        {
            var resp = await Http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                var err = JsonDocument.Parse(json);
                var msg = err.RootElement.TryGetProperty("msg", out var m) ? m.GetString() :
                          err.RootElement.TryGetProperty("error_description", out var e) ? e.GetString() :
                          err.RootElement.TryGetProperty("message", out var s) ? s.GetString() : "Verification failed";
                return (false, msg);
            }
            var doc = JsonDocument.Parse(json);
            ParseAuthResponse(doc);
            // For a new account FetchProfile finds no profile row and inserts one with the names
            // taken from metadata.
            await FetchProfile();
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public async Task<(bool Success, string? Error)> SignIn(string email, string password)
    {
        var body = JsonSerializer.Serialize(new { email, password });
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{ProjectUrl}/auth/v1/token?grant_type=password");
        req.Headers.Add("apikey", AnonKey);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        try
        {
            var resp = await Http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                var err = JsonDocument.Parse(json);
                // Unlike the other auth calls, sign-in checks error_description before msg, so
                // that field's wording is shown when the server sends both.
                var msg = err.RootElement.TryGetProperty("error_description", out var e) ? e.GetString() :
                          err.RootElement.TryGetProperty("msg", out var m) ? m.GetString() :
                          err.RootElement.TryGetProperty("message", out var s) ? s.GetString() : "Sign in failed";
                return (false, msg);
            }
            var doc = JsonDocument.Parse(json);
            ParseAuthResponse(doc);
            await FetchProfile();
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    // ========================================================================
    // GOOGLE OAUTH
    // ========================================================================

    private string? _codeVerifier;
    private HttpListener? _oauthListener;
    private bool _oauthCompleted;

    public async Task<string?> GetGoogleOAuthUrl()
    {
        // 32 random bytes become a 43-character base64url verifier (44 base64 characters less one
        // padding sign), kept in the field so the listener can read it.
        _codeVerifier = Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        // The challenge is the base64url SHA-256 of the verifier's ASCII text: 32 hash bytes give
        // 43 characters, which the server later checks against the verifier sent with the code.
        var codeChallenge = Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(_codeVerifier)));
        var redirectTo = "http://localhost:54321/auth/callback";
        // The redirect address is escaped because it goes inside another URL's query string.
        var url = $"{ProjectUrl}/auth/v1/authorize?provider=google&redirect_to={Uri.EscapeDataString(redirectTo)}&code_challenge={codeChallenge}&code_challenge_method=s256";

        // Start local listener in background
        _ = Task.Run(() => StartOAuthListener(redirectTo));

        // The URL comes back at once while the listener starts on the thread pool; callers learn
        // the outcome from CheckSessionFromCallback.
        return url;
    }

    /// <summary>
    /// Answers browser redirects on the fixed local port until one of them carries a code that
    /// exchanges for a session.
    /// </summary>
    private async Task StartOAuthListener(string redirectUrl)
    {
        // A local copy, so the catch and the final cleanup release this attempt's listener even
        // after a newer attempt has replaced the field.
        HttpListener? listener = null;
        try
        {
            // A listener still waiting from an earlier attempt is stopped, so this one can take the
            // port and answer with the new verifier.
            _oauthListener?.Stop();
            _oauthCompleted = false;
            _oauthListener = listener = new HttpListener();
            // HttpListener prefixes must end with a slash; this one matches the callback path and
            // anything else under the same segment.
            listener.Prefixes.Add("http://localhost:54321/auth/");
            listener.Start();
            // The verifier is captured once when the listener starts. A later call to
            // GetGoogleOAuthUrl replaces _codeVerifier, but it does not change the verifier this
            // loop sends with its codes.
            var verifier = _codeVerifier;

            // Supabase redirects with a one-time code in the query string (PKCE flow),
            // which is exchanged together with the code verifier for the session.
            while (!_oauthCompleted)
            {
                // Requests are handled one at a time, and a request with no code, or one whose
                // exchange fails, gets the failure page while the loop waits for the next.
                var context = await listener.GetContextAsync();
                var query = System.Web.HttpUtility.ParseQueryString(context.Request.Url?.Query ?? "");
                var code = query["code"];
                // The exchange runs only when both a code and a verifier exist; an exception from
                // it ends the loop through the catch and stops this listener.
                var signedIn = !string.IsNullOrEmpty(code) && verifier != null && await ExchangeAuthCode(code, verifier);

                // The page text is one of two fixed strings, so nothing from the query string is
                // written into the HTML.
                var message = signedIn ? "Signed in! You can close this tab." : "Sign-in could not be completed.";
                var html = $"<html><body><h2 style='font-family:sans-serif;text-align:center;margin-top:40px'>{message}</h2></body></html>";
                var buffer = Encoding.UTF8.GetBytes(html);
                context.Response.StatusCode = 200;
                context.Response.ContentType = "text/html";
                // The length is set before writing, so the browser gets a complete fixed-length
                // response when Close is called.
                context.Response.ContentLength64 = buffer.Length;
                await context.Response.OutputStream.WriteAsync(buffer);
                context.Response.Close();

                if (signedIn)
                {
                    // The profile loads before the flag is set, so a caller that sees
                    // CheckSessionFromCallback turn true already has names and plan.
                    await FetchProfile();
                    _oauthCompleted = true;
                }
            }

            listener.Stop();
            // The field is cleared only if it still points at this listener, leaving a newer
            // attempt's listener alone.
            if (_oauthListener == listener) _oauthListener = null;
        }
        catch
        {
            // A stopped earlier attempt ends here too; it releases only its own listener.
            listener?.Stop();
            if (_oauthListener == listener) _oauthListener = null;
        }
    }

    public Task<bool> CheckSessionFromCallback()
    {
        // Reads the two flags with no waiting; it is true only after a listener exchanged a code
        // and while the access token is still set, so a later SignOut makes it false.
        return Task.FromResult(_oauthCompleted && IsLoggedIn);
    }

    private async Task<bool> ExchangeAuthCode(string code, string verifier)
    {
        // The code from the redirect and the verifier made with the authorize URL go together, and
        // the server accepts the pair only if the verifier hashes to that URL's challenge.
        var body = JsonSerializer.Serialize(new { auth_code = code, code_verifier = verifier });
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{ProjectUrl}/auth/v1/token?grant_type=pkce");
        req.Headers.Add("apikey", AnonKey);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        var resp = await Http.SendAsync(req);
        // A rejected exchange returns false without touching the stored session.
        if (!resp.IsSuccessStatusCode) return false;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        ParseAuthResponse(doc);
        return !string.IsNullOrEmpty(AccessToken);
    }

    private static string Base64UrlEncode(byte[] bytes)
    {
        // Turns standard base64 into the URL-safe form: padding signs are trimmed and + and /
        // become - and _, so the value can sit in a query string unescaped.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    // ========================================================================
    // REFRESH TOKEN
    // ========================================================================

    public async Task<bool> RefreshSession()
    {
        // With no refresh token there is nothing to send, so this returns false without a request.
        if (string.IsNullOrEmpty(RefreshToken)) return false;
        var body = JsonSerializer.Serialize(new { refresh_token = RefreshToken });
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{ProjectUrl}/auth/v1/token?grant_type=refresh_token");
        req.Headers.Add("apikey", AnonKey);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        try
        {
            var resp = await Http.SendAsync(req);
            // The server rejecting the refresh token ends the session locally, since that token
            // can no longer renew it.
            if (!resp.IsSuccessStatusCode) { SignOut(); return false; }
            var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            ParseAuthResponse(doc);
            // The new response may carry the user, which also fills in UserId after LoadSession
            // restored only tokens.
            await FetchProfile();
            return true;
        }
        // A request that cannot reach the server keeps the session, so a later refresh can retry.
        catch { return false; }
    }

    /// <summary>
    /// Clears local state only; no request tells the server, and the OAuth completion flag is not
    /// reset.
    /// </summary>
    public void SignOut()
    {
        AccessToken = null;
        RefreshToken = null;
        UserId = null;
        UserEmail = null;
        FirstName = null;
        LastName = null;
        Plan = "free";
    }

    public async Task FetchProfile()
    {
        // Both checks are needed because the REST filter is built from UserId, which LoadSession
        // alone does not set.
        if (!IsLoggedIn || UserId == null) return;

        // The eq filter returns a JSON array with at most the one matching row; a failed request
        // gives null and leaves the profile fields unchanged.
        var json = await AuthGet($"/rest/v1/profiles?id=eq.{UserId}&select=*");
        if (json == null) return;

        using var doc = JsonDocument.Parse(json);
        var arr = doc.RootElement;
        if (arr.GetArrayLength() == 0)
        {
            // Profile doesn't exist yet (e.g. Google OAuth user) — create it
            var body = JsonSerializer.Serialize(new { id = UserId, first_name = FirstName ?? "", last_name = LastName ?? "" });
            // The insert result is not checked, and Plan keeps its current value because the new
            // row is not read back.
            await AuthPost("/rest/v1/profiles", body);
            return;
        }
        var p = arr[0];
        // Missing columns give empty names, and a JSON null gives a null name; a null or missing
        // plan falls back to "free".
        FirstName = p.TryGetProperty("first_name", out var fn) ? fn.GetString() : "";
        LastName = p.TryGetProperty("last_name", out var ln) ? ln.GetString() : "";
        Plan = p.TryGetProperty("plan", out var pl) ? (pl.GetString() ?? "free") : "free";
    }

    // ========================================================================
    // USAGE
    // ========================================================================

    public async Task<MonthlyUsage> GetCurrentUsage()
    {
        // Logged out returns an empty record with no month; the month is the local clock's
        // four-digit year and two-digit month joined by a dash.
        if (!IsLoggedIn || UserId == null) return new MonthlyUsage();
        var month = DateTime.Now.ToString("yyyy-MM");
        var json = await AuthGet($"/rest/v1/usage?user_id=eq.{UserId}&month=eq.{month}&select=*");
        if (json == null) return new MonthlyUsage();

        using var doc = JsonDocument.Parse(json);
        var arr = doc.RootElement;
        // No row yet means nothing was counted this month, so zero counts come back with the month
        // filled in.
        if (arr.GetArrayLength() == 0) return new MonthlyUsage { Month = month };

        var r = arr[0];
        // GetProperty and the Get calls throw if a column is missing or null, and that exception
        // reaches the caller because this method has no try block.
        return new MonthlyUsage
        {
            Month = month,
            WordsTranscribed = r.GetProperty("words_transcribed").GetInt64(),
            CharactersCleaned = r.GetProperty("characters_cleaned").GetInt64(),
            TranscriptionCount = r.GetProperty("transcription_count").GetInt32(),
            RecordingSeconds = r.GetProperty("recording_seconds").GetDouble()
        };
    }

    /// <summary>
    /// Adds one transcription's totals to the current month's row by reading it and writing back
    /// the sums, or creates the row when none exists.
    /// </summary>
    public async Task IncrementUsage(int words, int chars, double recordingSecs)
    {
        if (!IsLoggedIn || UserId == null) return;

        try
        {
            var month = DateTime.Now.ToString("yyyy-MM");
            var json = await AuthGet($"/rest/v1/usage?user_id=eq.{UserId}&month=eq.{month}&select=words_transcribed,characters_cleaned,transcription_count,recording_seconds");

            // A failed read gives null and falls through to the insert, the same path as a month
            // with no row.
            if (json != null)
            {
                using var doc = JsonDocument.Parse(json);
                var arr = doc.RootElement;

                if (arr.GetArrayLength() > 0)
                {
                    // Update existing row
                    var r = arr[0];
                    // Each counter is old plus new: a row with 100 words and a count of 2, given
                    // 20 words, becomes 120 words and a count of 3.
                    var body = JsonSerializer.Serialize(new
                    {
                        words_transcribed = r.GetProperty("words_transcribed").GetInt64() + words,
                        characters_cleaned = r.GetProperty("characters_cleaned").GetInt64() + chars,
                        transcription_count = r.GetProperty("transcription_count").GetInt32() + 1,
                        recording_seconds = r.GetProperty("recording_seconds").GetDouble() + recordingSecs
                    });
                    // The patch uses the same user and month filter as the read, so it updates the
                    // row that was just summed.
                    await AuthPatch($"/rest/v1/usage?user_id=eq.{UserId}&month=eq.{month}", body);
                    return;
                }
            }

            // Insert new row
            var insertBody = JsonSerializer.Serialize(new
            {
                user_id = UserId,
                month = month,
                words_transcribed = words,
                characters_cleaned = chars,
                transcription_count = 1,
                recording_seconds = recordingSecs
            });
            // A new row starts from this call's totals with a count of 1.
            await AuthPost("/rest/v1/usage", insertBody);
        }
        catch { /* Silent fail — don't block speech pipeline */ }
    }

    public async Task<MonthlyUsage> GetUsageForMonth(string month)
    {
        // Unlike GetCurrentUsage, every empty result here keeps the requested month, which is
        // matched exactly as given against the stored month text.
        if (!IsLoggedIn || UserId == null) return new MonthlyUsage { Month = month };
        var json = await AuthGet($"/rest/v1/usage?user_id=eq.{UserId}&month=eq.{month}&select=*");
        if (json == null) return new MonthlyUsage { Month = month };

        using var doc = JsonDocument.Parse(json);
        var arr = doc.RootElement;
        if (arr.GetArrayLength() == 0) return new MonthlyUsage { Month = month };

        var r = arr[0];
        return new MonthlyUsage
        {
            Month = month,
            WordsTranscribed = r.GetProperty("words_transcribed").GetInt64(),
            CharactersCleaned = r.GetProperty("characters_cleaned").GetInt64(),
            TranscriptionCount = r.GetProperty("transcription_count").GetInt32(),
            RecordingSeconds = r.GetProperty("recording_seconds").GetDouble()
        };
    }

    /// <summary>
    /// Writes the given totals as they are, replacing any counts already stored for that month, and
    /// has no try block, so request or parse errors reach the caller.
    /// </summary>
    public async Task SetUsage(string month, long words, long chars, int count, double secs)
    {
        if (!IsLoggedIn || UserId == null) return;

        // Try to PATCH first (update existing row)
        var json = await AuthGet($"/rest/v1/usage?user_id=eq.{UserId}&month=eq.{month}&select=id");
        if (json != null)
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.GetArrayLength() > 0)
            {
                var body = JsonSerializer.Serialize(new { words_transcribed = words, characters_cleaned = chars, transcription_count = count, recording_seconds = secs });
                await AuthPatch($"/rest/v1/usage?user_id=eq.{UserId}&month=eq.{month}", body);
                return;
            }
        }

        // Insert new row
        var insert = JsonSerializer.Serialize(new { user_id = UserId, month, words_transcribed = words, characters_cleaned = chars, transcription_count = count, recording_seconds = secs });
        await AuthPost("/rest/v1/usage", insert);
    }

    public async Task<(bool Allowed, long UsedWords, long LimitWords)> CheckUsageAllowed()
    {
        // Logged-out use is always allowed and reports the free limit with zero words used.
        if (!IsLoggedIn) return (true, 0, 18000);
        // The profile is refetched first so a plan change made elsewhere sets the limit.
        await FetchProfile();
        var usage = await GetCurrentUsage();
        // The check is strict: on the free plan 17,999 words are allowed and 18,000 are not; the
        // pro plan's limit is 50,000,000.
        var limit = Plan == "pro" ? 50_000_000L : 18_000L;
        return (usage.WordsTranscribed < limit, usage.WordsTranscribed, limit);
    }

    // ========================================================================
    // STRIPE CHECKOUT (via edge function)
    // ========================================================================

    public async Task<string?> CreateCheckoutSession(string email)
    {
        // This request sends no Bearer token; a signed-out caller sends an empty user id, and the
        // braces in the success address are literal text because the string is not interpolated.
        var body = JsonSerializer.Serialize(new
        {
            user_id = UserId ?? "",
            email = email,
            success_url = "https://product.example/success?session_id={CHECKOUT_SESSION_ID}",
            cancel_url = "https://product.example/cancel"
        });
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{ProjectUrl}/functions/v1/create-checkout");
        req.Headers.Add("apikey", AnonKey);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        var resp = await Http.SendAsync(req);
        // A failed call returns null, but a network error or timeout throws to the caller because
        // there is no try block.
        if (!resp.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        return doc.RootElement.TryGetProperty("url", out var u) ? u.GetString() : null;
    }

    public async Task<string?> CreatePortalSession()
    {
        // The portal needs the user's token, so no request is made without a session.
        if (!IsLoggedIn) return null;
        var body = JsonSerializer.Serialize(new { return_url = "https://product.example/account" });
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{ProjectUrl}/functions/v1/create-portal-session");
        req.Headers.Add("apikey", AnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        var resp = await Http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        var url = doc.RootElement.TryGetProperty("url", out var u) ? u.GetString() : null;
        // Validate the URL is a Stripe billing portal URL
        return url != null && url.StartsWith("https://billing.stripe.com") ? url : null;
    }

    /// <summary>
    /// The account is deleted by an edge function using the user's token, and the local session is
    /// cleared only after it reports success.
    /// </summary>
    public async Task<(bool Success, string? Error)> DeleteAccount()
    {
        if (!IsLoggedIn) return (false, "Not logged in");

        using var req = new HttpRequestMessage(HttpMethod.Post, $"{ProjectUrl}/functions/v1/delete-account");
        req.Headers.Add("apikey", AnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        req.Content = new StringContent("{}", Encoding.UTF8, "application/json");

        try
        {
            var resp = await Http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // The error text comes from the error property; a body that is not JSON throws,
                // and the catch returns that exception's message.
                using var doc = JsonDocument.Parse(json);
                var msg = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "Deletion failed";
                return (false, msg);
            }
            SignOut();
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    // ========================================================================
    // HELPERS
    // ========================================================================

    private async Task<string?> AuthGet(string path)
    {
        // Non-success statuses give null, which callers treat like an empty result; exceptions
        // pass to the caller.
        using var req = new HttpRequestMessage(HttpMethod.Get, ProjectUrl + path);
        req.Headers.Add("apikey", AnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        var resp = await Http.SendAsync(req);
        return resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync() : null;
    }

    private async Task AuthPost(string path, string jsonBody)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, ProjectUrl + path);
        req.Headers.Add("apikey", AnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        // The Prefer header asks the REST server to return no body; the status is not checked, so
        // a failed insert goes unnoticed.
        req.Headers.Add("Prefer", "return=minimal");
        req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        await Http.SendAsync(req);
    }

    private async Task AuthPatch(string path, string jsonBody)
    {
        using var req = new HttpRequestMessage(HttpMethod.Patch, ProjectUrl + path);
        req.Headers.Add("apikey", AnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        // Same headers as AuthPost; a filter that matches no rows also returns without error.
        req.Headers.Add("Prefer", "return=minimal");
        req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        await Http.SendAsync(req);
    }

    /// <summary>
    /// Only fields present in the response are overwritten: a body with tokens but no user keeps
    /// the earlier user id and names.
    /// </summary>
    private void ParseAuthResponse(JsonDocument doc)
    {
        var root = doc.RootElement;
        if (root.TryGetProperty("access_token", out var at)) AccessToken = at.GetString();
        if (root.TryGetProperty("refresh_token", out var rt)) RefreshToken = rt.GetString();
        if (root.TryGetProperty("user", out var user))
        {
            // GetProperty throws if the user object has no id, which the callers' catch blocks
            // turn into a failed result.
            UserId = user.GetProperty("id").GetString();
            UserEmail = user.TryGetProperty("email", out var em) ? em.GetString() : null;
            if (user.TryGetProperty("user_metadata", out var meta))
            {
                // When metadata exists but has no name keys the names become empty; without
                // metadata they keep their earlier values.
                FirstName = meta.TryGetProperty("first_name", out var fn) ? fn.GetString() : "";
                LastName = meta.TryGetProperty("last_name", out var ln) ? ln.GetString() : "";
            }
        }
    }

    // ========================================================================
    // DAILY STATS
    // ========================================================================

    public async Task IncrementDailyStats(string date, int words, int chars, double secs)
    {
        // Same read, then patch or insert, as IncrementUsage, but keyed by the caller's date
        // string, which must match the stored date text exactly for the row to be found.
        if (!IsLoggedIn || UserId == null) return;

        try
        {
            var json = await AuthGet($"/rest/v1/daily_stats?user_id=eq.{UserId}&date=eq.{date}&select=words_transcribed,characters_cleaned,transcription_count,recording_seconds");

            if (json != null)
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.GetArrayLength() > 0)
                {
                    var r = doc.RootElement[0];
                    var body = JsonSerializer.Serialize(new
                    {
                        words_transcribed = r.GetProperty("words_transcribed").GetInt64() + words,
                        characters_cleaned = r.GetProperty("characters_cleaned").GetInt64() + chars,
                        transcription_count = r.GetProperty("transcription_count").GetInt32() + 1,
                        recording_seconds = r.GetProperty("recording_seconds").GetDouble() + secs
                    });
                    await AuthPatch($"/rest/v1/daily_stats?user_id=eq.{UserId}&date=eq.{date}", body);
                    return;
                }
            }

            // A new day's row starts with this call's totals and a count of 1.
            var insertBody = JsonSerializer.Serialize(new
            {
                user_id = UserId,
                date = date,
                words_transcribed = words,
                characters_cleaned = chars,
                transcription_count = 1,
                recording_seconds = secs
            });
            await AuthPost("/rest/v1/daily_stats", insertBody);
        }
        catch { }
    }

    /// <summary>
    /// Loads every daily row for the user into a map keyed by date text; a later row with the same
    /// date replaces an earlier one.
    /// </summary>
    public async Task<Dictionary<string, DailyStatsEntry>> FetchAllDailyStats()
    {
        var result = new Dictionary<string, DailyStatsEntry>();
        if (!IsLoggedIn || UserId == null) return result;

        try
        {
            var json = await AuthGet($"/rest/v1/daily_stats?user_id=eq.{UserId}&select=date,words_transcribed,characters_cleaned,transcription_count,recording_seconds&order=date.asc");
            if (json == null) return result;

            using var doc = JsonDocument.Parse(json);
            foreach (var r in doc.RootElement.EnumerateArray())
            {
                // A null date becomes an empty-string key, so such a row is still kept.
                var date = r.GetProperty("date").GetString() ?? "";
                result[date] = new DailyStatsEntry
                {
                    WordsTranscribed = r.GetProperty("words_transcribed").GetInt64(),
                    CharactersCleaned = r.GetProperty("characters_cleaned").GetInt64(),
                    TranscriptionCount = r.GetProperty("transcription_count").GetInt32(),
                    RecordingSeconds = r.GetProperty("recording_seconds").GetDouble()
                };
            }
        }
        catch { }

        return result;
    }

    /// <summary>
    /// Replaces the day's totals with the given values, or inserts the row; unlike SetUsage, errors
    /// are swallowed here.
    /// </summary>
    public async Task SetDailyStats(string date, long words, long chars, int count, double secs)
    {
        if (!IsLoggedIn || UserId == null) return;

        try
        {
            // One column is enough to test whether the day's row exists before choosing between
            // patch and insert.
            var json = await AuthGet($"/rest/v1/daily_stats?user_id=eq.{UserId}&date=eq.{date}&select=words_transcribed");
            if (json != null)
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.GetArrayLength() > 0)
                {
                    var body = JsonSerializer.Serialize(new { words_transcribed = words, characters_cleaned = chars, transcription_count = count, recording_seconds = secs });
                    await AuthPatch($"/rest/v1/daily_stats?user_id=eq.{UserId}&date=eq.{date}", body);
                    return;
                }
            }

            var insert = JsonSerializer.Serialize(new { user_id = UserId, date, words_transcribed = words, characters_cleaned = chars, transcription_count = count, recording_seconds = secs });
            await AuthPost("/rest/v1/daily_stats", insert);
        }
        catch { }
    }
}
