// Stand-in for the WelriLor cloud (auth, REST tables and edge functions), used for local runs and
// tests. It is not the real service: it answers the requests that SupabaseService,
// TranscriptionService and CleanupService send, from state kept in memory.

using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStub;

public static class CloudStubApp
{
    private const string DefaultUrls = "http://127.0.0.1:54320";
    private const string GoogleEmail = "google.user@example.test";

    private static readonly string[] IntCounters = ["words_transcribed", "characters_cleaned", "transcription_count"];
    private static readonly string[] Counters = [.. IntCounters, "recording_seconds"];
    private static readonly Dictionary<string, string[]> Columns = new()
    {
        ["profiles"] = ["id", "first_name", "last_name", "plan"],
        ["usage"] = ["id", "user_id", "month", .. Counters],
        ["daily_stats"] = ["id", "user_id", "date", .. Counters],
    };
    private static readonly object NotAuthenticated = new { error = "Not authenticated" };
    private static readonly object InvalidJwt = new { code = "PGRST301", message = "Missing, invalid or expired session token" };

    /// <summary>Builds the stand-in from args such as "--urls http://127.0.0.1:PORT".</summary>
    public static WebApplication Create(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrls);
        builder.Services.AddSingleton(sp => new CloudState(sp.GetRequiredService<ILogger<CloudState>>()));

        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            try
            {
                var path = ctx.Request.Path;
                var needsKey = path.StartsWithSegments("/rest/v1") || path.StartsWithSegments("/functions/v1")
                    || (path.StartsWithSegments("/auth/v1") && !path.StartsWithSegments("/auth/v1/authorize"));
                if (needsKey && string.IsNullOrEmpty(ctx.Request.Headers["apikey"]))
                    throw new ApiError(401, new { message = "No API key found in request" });
                await next();
            }
            catch (ApiError e)
            {
                ctx.Response.StatusCode = e.Status;
                await ctx.Response.WriteAsJsonAsync(e.Body);
            }
        });

        app.MapPost("/auth/v1/signup", SignUp);
        app.MapPost("/auth/v1/verify", Verify);
        app.MapPost("/auth/v1/token", Token);
        app.MapGet("/auth/v1/authorize", Authorize);
        app.MapGet("/rest/v1/{table}", RestGet);
        app.MapPost("/rest/v1/{table}", RestInsert);
        app.MapPatch("/rest/v1/{table}", RestPatch);
        app.MapPost("/functions/v1/create-checkout", CreateCheckout);
        app.MapGet("/checkout/{id}", CheckoutPage);
        app.MapPost("/functions/v1/create-portal-session", (HttpContext ctx, CloudState s) =>
        {
            SessionUser(ctx, s, NotAuthenticated);
            // The URL is built from a random token only; no Stripe session is created, so it does
            // not open a real billing page.
            return Results.Json(new { url = "https://billing.stripe.com/p/session/" + CloudState.RandomToken(18) });
        });
        app.MapPost("/functions/v1/delete-account", DeleteAccount);
        app.MapPost("/functions/v1/transcribe", Transcribe);
        app.MapPost("/functions/v1/cleanup", Cleanup);
        return app;
    }

    // ---------------------------------------------------------------- auth/v1

    private static async Task<IResult> SignUp(HttpContext ctx, CloudState s)
    {
        var body = await ReadObject(ctx);
        var email = (Str(body, "email") ?? "").Trim();
        var password = Str(body, "password") ?? "";
        if (!email.Contains('@')) throw Msg(422, "Unable to validate email address: invalid format");
        if (password.Length < 6) throw Msg(422, "Password should be at least 6 characters");
        // The code is only written to the log, where tests read it from CloudState.Log; unlike
        // Supabase, no confirmation email is sent.
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        CloudState.User user;
        lock (s.Gate)
        {
            user = s.FindByEmail(email) ?? new CloudState.User { Id = Guid.NewGuid().ToString(), Email = CloudState.NormalizeEmail(email) };
            if (user.Confirmed) throw Msg(422, "User already registered");
            user.SetPassword(password);
            user.Metadata = (body["data"] as JsonObject ?? [])
                .Where(kv => kv.Value?.GetValueKind() == JsonValueKind.String)
                .ToDictionary(kv => kv.Key, kv => kv.Value!.GetValue<string>());
            user.SignupCode = code;
            s.Users[user.Id] = user;
        }
        s.AddLog($"Signup code for {email}: {code}");
        lock (s.Gate) return Results.Json(UserJson(user)); // a user and no session: the email must be confirmed first
    }

    private static async Task<IResult> Verify(HttpContext ctx, CloudState s)
    {
        var body = await ReadObject(ctx);
        lock (s.Gate)
        {
            var user = s.FindByEmail(Str(body, "email") ?? "");
            if (Str(body, "type") != "signup" || user?.SignupCode == null || Str(body, "token") != user.SignupCode)
                throw Msg(403, "Token has expired or is invalid");
            user.SignupCode = null;
            user.Confirmed = true;
            return Results.Json(NewSession(s, user));
        }
    }

    private static async Task<IResult> Token(HttpContext ctx, CloudState s)
    {
        var grant = ctx.Request.Query["grant_type"].ToString();
        var body = await ReadObject(ctx);
        lock (s.Gate)
        {
            CloudState.User? user;
            switch (grant)
            {
                case "password":
                    user = s.FindByEmail(Str(body, "email") ?? "");
                    if (user == null || !user.CheckPassword(Str(body, "password") ?? "")) throw Grant("Invalid login credentials");
                    if (!user.Confirmed) throw Grant("Email not confirmed");
                    break;
                case "refresh_token":
                    // Rotation: the presented refresh token is spent whether or not its user still exists.
                    if (!s.RefreshTokens.Remove(Str(body, "refresh_token") ?? "", out var userId) || !s.Users.TryGetValue(userId, out user))
                        throw Grant("Invalid Refresh Token");
                    break;
                case "pkce":
                    var code = Str(body, "auth_code") ?? "";
                    if (!s.AuthCodes.TryGetValue(code, out var flow) || !s.Users.TryGetValue(flow.UserId, out user))
                        throw Grant("invalid flow state, no valid flow state found");
                    var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(Str(body, "code_verifier") ?? "")))
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    if (challenge != flow.Challenge) throw Grant("code challenge does not match previously saved code verifier");
                    s.AuthCodes.Remove(code);
                    break;
                default:
                    throw new ApiError(400, new { error = "unsupported_grant_type", error_description = $"Unsupported grant type: {grant}" });
            }
            return Results.Json(NewSession(s, user));
        }
    }

    /// <summary>Stands in for Google: signs in the stand-in Google account and redirects with a one-time code.</summary>
    private static IResult Authorize(HttpContext ctx, CloudState s)
    {
        var q = ctx.Request.Query;
        if (q["provider"] != "google") throw Msg(400, "Unsupported provider: provider is not enabled");
        var challenge = q["code_challenge"].ToString();
        if (challenge == "" || !string.Equals(q["code_challenge_method"], "s256", StringComparison.OrdinalIgnoreCase))
            throw Msg(400, "code_challenge and code_challenge_method=s256 are required");
        var redirectTo = q["redirect_to"].ToString();
        if (!Uri.TryCreate(redirectTo, UriKind.Absolute, out var redirect) || (redirect.Scheme != "http" && redirect.Scheme != "https"))
            throw Msg(400, "redirect_to must be an absolute http(s) URL");
        var code = Guid.NewGuid().ToString();
        lock (s.Gate)
        {
            var user = s.FindByEmail(GoogleEmail);
            if (user == null)
            {
                user = new CloudState.User { Id = Guid.NewGuid().ToString(), Email = GoogleEmail, Metadata = new() { ["full_name"] = "Google User" } };
                s.Users[user.Id] = user;
            }
            user.Confirmed = true; // Google has verified the address
            s.AuthCodes[code] = (user.Id, challenge);
        }
        return Results.Redirect(redirectTo + (redirect.Query.Length > 0 ? "&" : "?") + "code=" + code);
    }

    private static object UserJson(CloudState.User u) =>
        new { id = u.Id, email = u.Email, user_metadata = new Dictionary<string, string>(u.Metadata) };

    private static object NewSession(CloudState s, CloudState.User u)
    {
        var access = CloudState.RandomToken();
        var refresh = CloudState.RandomToken();
        lock (s.Gate)
        {
            s.AccessTokens[access] = (u.Id, DateTime.UtcNow.AddSeconds(3600));
            s.RefreshTokens[refresh] = u.Id;
            return new { access_token = access, token_type = "bearer", expires_in = 3600, refresh_token = refresh, user = UserJson(u) };
        }
    }

    // ---------------------------------------------------------------- rest/v1

    private static IResult RestGet(string table, HttpContext ctx, CloudState s)
    {
        var userId = SessionUser(ctx, s, InvalidJwt);
        var (cols, owner) = Table(table);
        var filters = Filters(ctx, cols);
        var select = ctx.Request.Query["select"].ToString();
        // Only a comma-separated list of plain column names is accepted; PostgREST also allows
        // aliases, casts and embedded tables, which fail here as unknown columns.
        var selected = select is "" or "*" ? cols : select.Split(',').Select(c => Column(c.Trim(), cols)).ToArray();
        var order = ctx.Request.Query["order"].ToString();
        lock (s.Gate)
        {
            var rows = s.Tables[table].Where(r => Text(r[owner]) == userId && Matches(r, filters));
            if (order != "")
            {
                // Only one column with an optional .asc or .desc is handled; PostgREST also takes
                // several comma-separated columns and nullsfirst or nullslast, which give an
                // unknown column or a 400 here.
                var parts = order.Split('.');
                var col = Column(parts[0], cols);
                var desc = parts.Length > 1 && parts[1] == "desc";
                if (parts.Length > 2 || (parts.Length == 2 && parts[1] != "asc" && !desc)) throw Rest(400, $"Unsupported order: {order}", "PGRST100");
                var byNode = Comparer<JsonNode?>.Create(CompareNodes);
                rows = desc ? rows.OrderByDescending(r => r[col], byNode) : rows.OrderBy(r => r[col], byNode);
            }
            var result = new JsonArray(rows.Select(r => (JsonNode)new JsonObject(
                selected.Select(c => KeyValuePair.Create(c, r[c]?.DeepClone())))).ToArray());
            return Results.Content(result.ToJsonString(), "application/json");
        }
    }

    private static async Task<IResult> RestInsert(string table, HttpContext ctx, CloudState s)
    {
        var userId = SessionUser(ctx, s, InvalidJwt);
        var (cols, owner) = Table(table);
        var body = await ReadObject(ctx);
        var row = new JsonObject();
        foreach (var c in cols)
            row[c] = c == "plan" ? "free" : Counters.Contains(c) ? 0 : c == "id" && table != "profiles" ? Guid.NewGuid().ToString() : (JsonNode?)null;
        foreach (var (key, value) in body)
            if (!(table == "profiles" && Column(key, cols) == "plan")) row[Column(key, cols)] = Coerce(key, value);
        lock (s.Gate)
        {
            if (Text(row[owner]) != userId)
                throw Rest(403, $"new row violates row-level security policy for table \"{table}\"", "42501");
            // Prefer headers are ignored, so an upsert with resolution=merge-duplicates, which
            // PostgREST would merge into the existing row, fails here with 409.
            if (s.Tables[table].Any(r => Text(r["id"]) == Text(row["id"])))
                throw Rest(409, $"duplicate key value violates unique constraint \"{table}_pkey\"", "23505");
            s.Tables[table].Add(row);
        }
        // This is always an empty 201; PostgREST returns the inserted rows when asked with Prefer:
        // return=representation.
        return Results.StatusCode(201);
    }

    private static async Task<IResult> RestPatch(string table, HttpContext ctx, CloudState s)
    {
        var userId = SessionUser(ctx, s, InvalidJwt);
        var (cols, owner) = Table(table);
        var filters = Filters(ctx, cols);
        var changes = new List<(string Column, JsonNode? Value)>();
        foreach (var (key, value) in await ReadObject(ctx))
        {
            if (table == "profiles" && Column(key, cols) == "plan") continue;
            var node = Coerce(Column(key, cols), value);
            if (key == owner && Text(node) != userId)
                throw Rest(403, $"new row violates row-level security policy for table \"{table}\"", "42501");
            changes.Add((key, node));
        }
        lock (s.Gate)
        {
            foreach (var row in s.Tables[table].Where(r => Text(r[owner]) == userId && Matches(r, filters)))
                foreach (var (col, node) in changes) row[col] = node?.DeepClone();
        }
        // This is always 204 with no body, whatever the Prefer header asks for.
        return Results.NoContent();
    }

    private static (string[] Columns, string Owner) Table(string table) =>
        Columns.TryGetValue(table, out var cols)
            ? (cols, table == "profiles" ? "id" : "user_id")
            : throw Rest(404, $"relation \"public.{table}\" does not exist", "42P01");

    private static string Column(string name, string[] cols) =>
        cols.Contains(name) ? name : throw Rest(400, $"column \"{name}\" does not exist", "42703");

    private static List<(string Column, string Value)> Filters(HttpContext ctx, string[] cols)
    {
        var filters = new List<(string, string)>();
        foreach (var (key, values) in ctx.Request.Query)
        {
            if (key is "select" or "order") continue;
            foreach (var v in values)
            {
                // PostgREST also supports operators such as gt, lt, in and is; this stub rejects
                // every filter but eq with a 400, and it treats parameters such as limit or offset
                // as column filters, so they fail too.
                if (v == null || !v.StartsWith("eq.")) throw Rest(400, $"Only eq filters are supported: {key}={v}", "PGRST100");
                filters.Add((Column(key, cols), v[3..]));
            }
        }
        return filters;
    }

    private static bool Matches(JsonObject row, List<(string Column, string Value)> filters) =>
        filters.All(f => Text(row[f.Column]) == f.Value);

    /// <summary>A stored value as PostgREST compares it with a filter: strings as they are, numbers as written.</summary>
    private static string? Text(JsonNode? node) =>
        node == null ? null : node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();

    private static int CompareNodes(JsonNode? a, JsonNode? b) =>
        a?.GetValueKind() == JsonValueKind.Number && b?.GetValueKind() == JsonValueKind.Number
            ? double.Parse(a.ToJsonString(), CultureInfo.InvariantCulture).CompareTo(double.Parse(b.ToJsonString(), CultureInfo.InvariantCulture))
            : string.CompareOrdinal(Text(a), Text(b));

    /// <summary>Checks a value against its column's type; counters stay JSON numbers and are never null.</summary>
    private static JsonNode? Coerce(string col, JsonNode? value)
    {
        var kind = value?.GetValueKind() ?? JsonValueKind.Null;
        if (kind == JsonValueKind.Null && !Counters.Contains(col)) return null;
        if (kind == JsonValueKind.Number && IntCounters.Contains(col) && long.TryParse(value!.ToJsonString(), out var n)) return n;
        if (kind == JsonValueKind.Number && col == "recording_seconds") return value!.GetValue<double>();
        if (kind == JsonValueKind.String && !Counters.Contains(col)) return value!.GetValue<string>();
        throw Rest(400, $"invalid value for column \"{col}\": {value?.ToJsonString() ?? "null"}", "22P02");
    }

    // ---------------------------------------------------------------- functions/v1

    private static async Task<IResult> CreateCheckout(HttpContext ctx, CloudState s)
    {
        var email = Str(await ReadObject(ctx), "email") ?? "";
        var id = "cs_test_" + CloudState.RandomToken(18);
        lock (s.Gate) s.CheckoutSessions[id] = email;
        s.AddLog($"Checkout session {id} for {email}: stand-in, no payment taken, plan unchanged");
        return Results.Json(new { url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/checkout/{id}" });
    }

    private static IResult CheckoutPage(string id, CloudState s)
    {
        string? email;
        lock (s.Gate) s.CheckoutSessions.TryGetValue(id, out email);
        var text = email == null
            ? "Unknown checkout session."
            : $"This is the WelriLor cloud stand-in's checkout for {WebUtility.HtmlEncode(email)}. No payment is taken and the plan does not change.";
        return Results.Content($"<!doctype html><html><head><meta charset=\"utf-8\"><title>Stand-in checkout</title></head><body><h1>Stand-in checkout</h1><p>{text}</p></body></html>",
            "text/html; charset=utf-8", statusCode: email == null ? 404 : 200);
    }

    private static IResult DeleteAccount(HttpContext ctx, CloudState s)
    {
        var userId = SessionUser(ctx, s, NotAuthenticated);
        string email;
        lock (s.Gate)
        {
            email = s.Users[userId].Email;
            s.Users.Remove(userId);
            foreach (var t in s.AccessTokens.Where(kv => kv.Value.UserId == userId).Select(kv => kv.Key).ToList()) s.AccessTokens.Remove(t);
            foreach (var t in s.RefreshTokens.Where(kv => kv.Value == userId).Select(kv => kv.Key).ToList()) s.RefreshTokens.Remove(t);
            foreach (var c in s.AuthCodes.Where(kv => kv.Value.UserId == userId).Select(kv => kv.Key).ToList()) s.AuthCodes.Remove(c);
            foreach (var (table, rows) in s.Tables) rows.RemoveAll(r => Text(r[Table(table).Owner]) == userId);
        }
        s.AddLog($"Deleted account {email}");
        return Results.Json(new { success = true });
    }

    private static async Task<IResult> Transcribe(HttpContext ctx, CloudState s)
    {
        RequireAnonKeyOrSession(ctx, s);
        if (!ctx.Request.HasFormContentType) throw new ApiError(400, new { error = "Expected multipart/form-data with a file part" });
        var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted);
        var file = form.Files["file"] ?? throw new ApiError(400, new { error = "No file part in the form" });
        var path = Path.Combine(Path.GetTempPath(), $"cloudstub-{Guid.NewGuid():N}.wav"); // .wav: pocketsphinx reads the RIFF header
        try
        {
            await using (var stream = File.Create(path)) await file.CopyToAsync(stream, ctx.RequestAborted);
            // The language form field is only logged; it is not passed to pocketsphinx, so it has
            // no effect on the result.
            s.AddLog($"Transcribe: {file.Length} bytes, language {(form["language"].ToString() is "" ? "(none)" : form["language"].ToString())}");
            return Results.Json(new { text = await RunPocketSphinx(path, ctx.RequestAborted) });
        }
        finally { File.Delete(path); }
    }

    private static async Task<string> RunPocketSphinx(string wavPath, CancellationToken aborted)
    {
        var start = new ProcessStartInfo("pocketsphinx_continuous") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-infile", wavPath, "-logfn", "/dev/null" }) start.ArgumentList.Add(arg);
        Process process;
        try { process = Process.Start(start) ?? throw new InvalidOperationException("no process started"); }
        catch (Exception e) { throw new ApiError(500, new { error = $"pocketsphinx_continuous could not be started: {e.Message}" }); }
        using (process)
        {
            var stdout = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(aborted);
            limit.CancelAfter(TimeSpan.FromMinutes(2));
            try { await process.WaitForExitAsync(limit.Token); }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                throw new ApiError(500, new { error = "pocketsphinx_continuous did not finish in time" });
            }
            var output = await stdout;
            var errors = (await stderr).Trim();
            if (process.ExitCode != 0)
                throw new ApiError(500, new { error = $"pocketsphinx_continuous failed with exit code {process.ExitCode}{(errors == "" ? "" : ": " + errors)}" });
            return string.Join(' ', output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
    }

    /// <summary>A plain stand-in for the language model: the user's text comes back unchanged.</summary>
    private static async Task<IResult> Cleanup(HttpContext ctx, CloudState s)
    {
        RequireAnonKeyOrSession(ctx, s);
        var raw = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync(ctx.RequestAborted);
        s.AddCleanupRequest(raw);
        var body = ParseObject(raw);
        var userMessage = (body["messages"] as JsonArray)?.OfType<JsonObject>().LastOrDefault(m => Str(m, "role") == "user");
        var content = userMessage == null ? null : Str(userMessage, "content");
        if (content == null) throw new ApiError(400, new { error = "The messages contain no user message with text content" });
        return Results.Json(new { choices = new[] { new { message = new { role = "assistant", content } } } });
    }

    // ---------------------------------------------------------------- helpers

    private static string? Bearer(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    /// <summary>The caller's user id from a live session access token, or a 401 with the given body.</summary>
    private static string SessionUser(HttpContext ctx, CloudState s, object unauthorized)
    {
        var token = Bearer(ctx);
        lock (s.Gate)
        {
            if (token != null && s.AccessTokens.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow && s.Users.ContainsKey(t.UserId))
                return t.UserId;
        }
        throw new ApiError(401, unauthorized);
    }

    /// <summary>Transcribe and cleanup also accept the anon key itself as the bearer token (signed out).</summary>
    private static void RequireAnonKeyOrSession(HttpContext ctx, CloudState s)
    {
        if (Bearer(ctx) is { Length: > 0 } token && token == ctx.Request.Headers["apikey"].ToString()) return;
        SessionUser(ctx, s, NotAuthenticated);
    }

    private static async Task<JsonObject> ReadObject(HttpContext ctx) =>
        ParseObject(await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync(ctx.RequestAborted));

    private static JsonObject ParseObject(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is JsonObject obj) return obj;
        }
        catch (JsonException) { }
        throw new ApiError(400, new { msg = "The request body must be a JSON object", error = "The request body must be a JSON object" });
    }

    private static string? Str(JsonObject? obj, string key) =>
        obj?[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    private static ApiError Msg(int status, string msg) => new(status, new { msg });
    private static ApiError Grant(string description) => new(400, new { error = "invalid_grant", error_description = description });
    private static ApiError Rest(int status, string message, string code) => new(status, new { code, message });

    /// <summary>Thrown by handlers; the middleware in Create answers it as JSON with the given status.</summary>
    private sealed class ApiError(int status, object body) : Exception(status.ToString())
    {
        public int Status { get; } = status;
        public object Body { get; } = body;
    }
}
