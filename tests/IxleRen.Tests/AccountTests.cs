/*
 * Exercises AccountService and UpdateCheckerService against the shared AccountServer fixture, with
 * a fresh app-data folder per test from AppDataFolder. The constructor logs out first because
 * AccountService keeps its session in static state. Without that, a session would carry from one
 * test to the next. Tests that simulate a restart or an expired token write the private static
 * fields _accessToken and _refreshToken, and the Current property, by reflection. Renaming any of
 * these breaks them.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using IxleRen.Models;
using IxleRen.Services;
using Xunit;

namespace IxleRen.Tests;

public class AccountTests : AppDataFolder, IClassFixture<AccountServer>
{
    private static readonly HttpClient Browser = new();
    private readonly AccountServer _server;

    public AccountTests(AccountServer server)
    {
        _server = server;
        AccountService.Logout();
    }

    [Fact]
    public async Task Logging_in_takes_the_right_password_and_reports_a_wrong_one()
    {
        var (ok, error) = await AccountService.LoginAsync(AccountServer.Email, AccountServer.Password);

        Assert.True(ok, error);
        Assert.Equal("demo", AccountService.Current!.DisplayName);
        Assert.True(File.Exists(Path.Combine(GScore, "account.json")));

        AccountService.Logout();
        // A wrong password must give false with this exact user-facing message and leave no
        // session behind.
        Assert.Equal((false, "Неверный email или пароль."), await AccountService.LoginAsync(AccountServer.Email, "wrong"));
        Assert.False(AccountService.IsLoggedIn);
    }

    [Fact]
    public async Task A_device_login_is_approved_through_the_sign_in_page()
    {
        var (begun, code, beginError) = await AccountService.BeginDeviceLoginAsync();
        Assert.True(begun, beginError);
        // Before the code is approved through the sign-in page, polling gives null.
        Assert.Null(await AccountService.PollDeviceLoginAsync(code!));

        // Posts the sign-in form as a browser would. The next poll returning tokens shows that
        // this post approved the code.
        Assert.Equal(HttpStatusCode.OK, (await SignIn(code!, AccountServer.Password)).StatusCode);

        var tokens = await AccountService.PollDeviceLoginAsync(code!);
        Assert.NotNull(tokens);
        Assert.Equal((true, (string?)null), await AccountService.CompleteDeviceLoginAsync(tokens.Value.access, tokens.Value.refresh, tokens.Value.userId));
        Assert.Equal(AccountServer.Email, AccountService.Current!.Email);

        await AccountService.DeleteDeviceLoginAsync(code!);
        // Once deleted, the code polls as null again, the same as before approval.
        Assert.Null(await AccountService.PollDeviceLoginAsync(code!));
    }

    /// <summary>
    /// One static HttpClient serves all tests. It posts the code, email and password as a form to
    /// the server's sign-in page.
    /// </summary>
    private Task<HttpResponseMessage> SignIn(string code, string password) =>
        Browser.PostAsync(_server.Url + "/auth.html", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["code"] = code, ["email"] = AccountServer.Email, ["password"] = password,
        }));

    [Fact]
    public async Task Initialize_restores_the_saved_session_and_renews_a_stale_token()
    {
        Assert.True((await AccountService.LoginAsync(AccountServer.Email, AccountServer.Password)).ok);
        var file = Path.Combine(GScore, "account.json");
        var saved = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file))!;
        // Only access_token is spoiled, so the saved refresh token stays valid and the renewal can
        // succeed.
        saved["access_token"] = JsonSerializer.SerializeToElement("stale");
        File.WriteAllText(file, JsonSerializer.Serialize(saved));
        // A restart: the process forgets the session, only the file remains.
        foreach (var name in new[] { "_accessToken", "_refreshToken" })
            typeof(AccountService).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        // With the static tokens and Current cleared, the saved file is the only source of the
        // session, as after a restart.
        typeof(AccountService).GetProperty(nameof(AccountService.Current))!.SetValue(null, null);

        // The test takes AccountChanged firing as the sign that the background renewal finished.
        // The 20-second wait fails the test if it never fires.
        var renewed = new TaskCompletionSource();
        EventHandler onChange = (_, _) => renewed.TrySetResult();
        AccountService.AccountChanged += onChange;
        try
        {
            // Initialize must set Current from the file before it returns. The token renewal is
            // awaited separately below.
            AccountService.Initialize();

            Assert.Equal(AccountServer.Email, AccountService.Current?.Email);
            await renewed.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.True(AccountService.IsLoggedIn);
            // The renewed token is written back, so "stale" no longer appears in the saved file.
            Assert.DoesNotContain("stale", File.ReadAllText(file));
        }
        finally
        {
            AccountService.AccountChanged -= onChange;
        }
    }

    [Fact]
    public async Task A_published_config_is_uploaded_and_listed_for_its_author()
    {
        var config = Path.Combine(AppSettings.EnsureConfigsFolder(), "my tweaks.json");
        File.WriteAllText(config, "{ \"Settings\": { \"DisableNagle\": true }, \"Tweaks\": [] }");
        // Without a session, publishing fails with the login prompt message and uploads nothing.
        Assert.Equal((false, "Войдите в аккаунт, чтобы опубликовать конфиг."), await AccountService.PublishConfigAsync(config, false));

        Assert.True((await AccountService.LoginAsync(AccountServer.Email, AccountServer.Password)).ok);
        // An expired access token: publishing renews it and keeps the renewed session for the next start.
        typeof(AccountService).GetField("_accessToken", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, "stale");
        var (ok, error) = await AccountService.PublishConfigAsync(config, isPrivate: true);

        Assert.True(ok, error);
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(GScore, "account.json"))).RootElement;
        // After the renewal, the refresh token held in memory must match the one saved to
        // account.json.
        Assert.Equal(typeof(AccountService).GetField("_refreshToken", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null),
            saved.GetProperty("refresh_token").GetString());
        var uid = AccountService.Current!.Id;
        // The server keeps the upload byte for byte under storage/configs/<user id>/, under its
        // own file name.
        Assert.Equal(File.ReadAllText(config), File.ReadAllText(Path.Combine(_server.State, "storage", "configs", uid, "my tweaks.json")));
        // The first row of configs.json describes this upload. It holds the author, the privacy
        // flag, a summary of the Settings object and a title, which is the file name without its
        // extension.
        var row = JsonDocument.Parse(File.ReadAllText(Path.Combine(_server.State, "configs.json"))).RootElement[0];
        Assert.Equal(uid, row.GetProperty("author_id").GetString());
        Assert.True(row.GetProperty("is_private").GetBoolean());
        Assert.True(row.GetProperty("settings_summary").GetProperty("DisableNagle").GetBoolean());
        Assert.Equal("my tweaks", row.GetProperty("title").GetString());
    }

    [Fact]
    public async Task The_update_check_finds_a_newer_release_the_same_one_or_no_server()
    {
        // The server's latest release is 2.0.0, so 1.9.5 is older and 2.0.0 itself is up to date.
        var newer = await UpdateCheckerService.CheckAsync("1.9.5");
        Assert.Equal(UpdateCheckerService.UpdateStatus.UpdateAvailable, newer.Status);
        Assert.Equal("2.0.0", newer.LatestVersion);
        Assert.EndsWith("/v2.0.0", newer.Url);
        Assert.Equal(UpdateCheckerService.UpdateStatus.UpToDate, (await UpdateCheckerService.CheckAsync("2.0.0")).Status);

        // Binding to port 0 and stopping at once yields a local port that nothing listens on, so
        // the request cannot connect.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Environment.SetEnvironmentVariable("GSCORE_RELEASES_URL", $"http://localhost:{port}/releases/latest");
        try
        {
            // An unreachable server must give Failed rather than throw.
            Assert.Equal(UpdateCheckerService.UpdateStatus.Failed, (await UpdateCheckerService.CheckAsync("2.0.0")).Status);
        }
        finally
        {
            // Restored because the variable is process-wide and the other tests use the fixture's
            // URL.
            Environment.SetEnvironmentVariable("GSCORE_RELEASES_URL", _server.ReleasesUrl);
        }
    }
}
