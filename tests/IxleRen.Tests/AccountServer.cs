/*
 * Runs a local Python account server as a test fixture and points the app at it through
 * environment variables. The constructor climbs from the test output folder up to the folder
 * holding the solution file. It then starts server.py with port 0 and a fresh temporary state
 * folder, and reads the server's first stdout line. Everything from "http" onward in that line
 * becomes the base URL, so the line must contain it. Dispose kills the process and deletes the
 * state folder, ignoring failures.
 */
using System.Diagnostics;

namespace IxleRen.Tests;

/// <summary>
/// Starts the account stand-in (stubs/account-server) on a free 127.0.0.1 port and points the
/// app's account, site and release settings at it.
/// </summary>
public sealed class AccountServer : IDisposable
{
    public const string AnonKey = "local-anon-key";
    public const string Email = "demo@gscore.local";
    public const string Password = "demo-password";

    private readonly Process _process;

    public AccountServer()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "IxleRen.slnx"))) root = root.Parent!;
        State = Path.Combine(Path.GetTempPath(), "ixleren-account-state", Guid.NewGuid().ToString("N"));
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(root.FullName, "stubs", "account-server", "server.py"), "--port", "0", "--state", State })
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the account stand-in did not start");
        Url = line[line.IndexOf("http", StringComparison.Ordinal)..];
        ReleasesUrl = Url + "/repos/sample-owner/IxleRen/releases/latest";
        // These variables are process-wide, so they hold for every later test in the same run
        // until one of them is reset.
        Environment.SetEnvironmentVariable("GSCORE_ACCOUNT_URL", Url);
        Environment.SetEnvironmentVariable("GSCORE_ACCOUNT_ANON_KEY", AnonKey);
        Environment.SetEnvironmentVariable("GSCORE_SITE_URL", Url);
        Environment.SetEnvironmentVariable("GSCORE_RELEASES_URL", ReleasesUrl);
    }

    public string Url { get; }

    public string ReleasesUrl { get; }

    /// <summary>Where the stand-in writes uploaded configs and config rows.</summary>
    public string State { get; }

    public void Dispose()
    {
        try { _process.Kill(); } catch { }
        _process.Dispose();
        try { Directory.Delete(State, true); } catch { }
    }
}
