using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

// ConfigService and the cloud settings are process-wide, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WelriLor.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Runs before any test: the app's data folder goes to a temporary directory and the cloud URL
    /// to a free port on this machine, where CloudFixture starts the stand-in.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Path.Combine(Path.GetTempPath(), "welrilor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("WELRILOR_SUPABASE_URL", $"http://127.0.0.1:{port}");
    }

    /// <summary>
    /// The folder ConfigService writes to, emptied so each test starts from nothing.
    /// </summary>
    internal static void ResetAppData()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelriLor");
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }
}
