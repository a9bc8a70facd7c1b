// Stand-in for the WelriLor cloud (auth, REST tables and edge functions), used for local runs and
// tests. It is not the real service. This file holds its in-memory state.

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStub;

/// <summary>
/// Everything the stand-in knows: users, tokens, table rows, a log and the cleanup requests.
/// All fields are guarded by <see cref="Gate"/>. Tests reach it through the service provider.
/// </summary>
public class CloudState
{
    internal readonly object Gate = new();
    internal readonly Dictionary<string, User> Users = new();                   // user id -> user
    internal readonly Dictionary<string, (string UserId, DateTime Expires)> AccessTokens = new();
    internal readonly Dictionary<string, string> RefreshTokens = new();          // token -> user id
    internal readonly Dictionary<string, (string UserId, string Challenge)> AuthCodes = new();
    internal readonly Dictionary<string, string> CheckoutSessions = new();       // id -> email
    internal readonly Dictionary<string, List<JsonObject>> Tables = new()
    {
        ["profiles"] = new(), ["usage"] = new(), ["daily_stats"] = new()
    };
    private readonly List<string> _log = new();
    private readonly List<string> _cleanupRequests = new();
    private readonly ILogger _logger;

    internal CloudState(ILogger<CloudState> logger) => _logger = logger;

    /// <summary>Snapshot of the log lines, including "Signup code for {email}: {code}".</summary>
    public IReadOnlyList<string> Log { get { lock (Gate) return _log.ToArray(); } }

    /// <summary>Snapshot of the raw JSON bodies sent to functions/v1/cleanup, oldest first.</summary>
    public IReadOnlyList<string> CleanupRequests { get { lock (Gate) return _cleanupRequests.ToArray(); } }

    /// <summary>
    /// Sets the plan in the user's profile row, creating the row if needed. This is the only way
    /// to make a user "pro"; no HTTP route can.
    /// </summary>
    public void SetPlan(string email, string plan)
    {
        lock (Gate)
        {
            var user = FindByEmail(email) ?? throw new InvalidOperationException($"No user with email {email}");
            var profile = Tables["profiles"].FirstOrDefault(r => (string?)r["id"] == user.Id);
            if (profile == null)
            {
                profile = new JsonObject
                {
                    ["id"] = user.Id,
                    ["first_name"] = user.Metadata.GetValueOrDefault("first_name", ""),
                    ["last_name"] = user.Metadata.GetValueOrDefault("last_name", ""),
                };
                Tables["profiles"].Add(profile);
            }
            profile["plan"] = plan;
            AddLog($"Plan for {user.Email} set to {plan}");
        }
    }

    internal void AddLog(string line)
    {
        lock (Gate) _log.Add(line);
        _logger.LogInformation("{Line}", line);
    }

    internal void AddCleanupRequest(string body)
    {
        lock (Gate) _cleanupRequests.Add(body);
    }

    internal User? FindByEmail(string email)
    {
        lock (Gate) return Users.Values.FirstOrDefault(u => u.Email == NormalizeEmail(email));
    }

    internal static string NormalizeEmail(string email) => email.Trim().ToLowerInvariant();

    internal static string RandomToken(int bytes = 32) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal sealed class User
    {
        public required string Id { get; init; }
        public required string Email { get; init; }
        public byte[] Salt { get; set; } = [];
        public byte[]? PasswordHash { get; set; }   // null for the stand-in Google account
        public bool Confirmed { get; set; }
        public string? SignupCode { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new();

        public void SetPassword(string password)
        {
            Salt = RandomNumberGenerator.GetBytes(16);
            PasswordHash = Hash(password);
        }

        public bool CheckPassword(string password) =>
            PasswordHash != null && CryptographicOperations.FixedTimeEquals(PasswordHash, Hash(password));

        private byte[] Hash(string password) => SHA256.HashData([.. Salt, .. Encoding.UTF8.GetBytes(password)]);
    }
}
