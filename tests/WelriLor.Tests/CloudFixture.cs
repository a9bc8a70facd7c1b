using System.Text.RegularExpressions;
using CloudStub;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using WelriLor.Services;
using Xunit;

namespace WelriLor.Tests;

/// <summary>
/// Starts the cloud stand-in (stubs/CloudStub) in this process at the URL TestSetup chose.
/// </summary>
public sealed class CloudFixture : IAsyncLifetime
{
    private WebApplication _app = null!;

    public CloudState State { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _app = CloudStubApp.Create("--urls", SupabaseService.ProjectUrl);
        await _app.StartAsync();
        State = _app.Services.GetRequiredService<CloudState>();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Signs up a new user, reads the mailed code from the stand-in's log and verifies it, as the
    /// onboarding window does.
    /// </summary>
    public async Task<(SupabaseService Supabase, string Email)> SignUpAsync(string firstName = "Ada", string lastName = "Lovelace")
    {
        var email = $"user{Guid.NewGuid():N}@example.test";
        var supabase = new SupabaseService();
        Assert.Equal((true, null), await supabase.SignUp(email, "secret-pw", firstName, lastName));
        Assert.Equal((true, null), await supabase.VerifyOtp(email, MailedCode(email)));
        return (supabase, email);
    }

    public string MailedCode(string email)
    {
        var line = State.Log.Last(l => l.Contains(email));
        return Regex.Match(line, @"\b\d{6}\b").Value;
    }
}

[CollectionDefinition("cloud")]
public class CloudCollection : ICollectionFixture<CloudFixture>;
