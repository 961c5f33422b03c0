/*
 * Fetches the latest release from a releases endpoint and compares its tag with the running
 * version. CheckAsync reads tag_name and html_url and strips a leading v. It then lets IsNewer
 * compare the two versions through ParseVersion. A network or JSON error, or an empty tag, gives
 * Failed; an unparsable version gives UpToDate.
 */
using System.Net.Http;
using System.Text.Json;

namespace IxleRen.Services;

/// <summary>
/// Проверка обновлений через публичный GitHub release API.
/// Не требует авторизации. Без перехода по ссылкам.
/// </summary>
public static class UpdateCheckerService
{
    // GSCORE_RELEASES_URL points the check at another server, such as stubs/account-server.
    private static string ReleasesApi => Environment.GetEnvironmentVariable("GSCORE_RELEASES_URL") ?? "https://api.github.com/repos/sample-owner/IxleRen/releases/latest";

    public enum UpdateStatus { UpToDate, UpdateAvailable, Failed }

    public sealed record UpdateResult(UpdateStatus Status, string LatestVersion, string Url);

    public static async Task<UpdateResult> CheckAsync(string currentVersion)
    {
        try
        {
            // A new client is created for each check, with a 12 s limit. The GitHub API refuses
            // requests that have no User-Agent header.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("IxleRen");
            var json = await http.GetStringAsync(ReleasesApi);
            using var doc = JsonDocument.Parse(json);
            var tag = doc.RootElement.TryGetProperty("tag_name", out var t) ? t.GetString() ?? "" : "";
            var url = doc.RootElement.TryGetProperty("html_url", out var h) ? h.GetString() ?? "" : "";
            // The tag "v1.4.0" becomes "1.4.0". A missing tag leaves an empty string, which is
            // reported as Failed.
            var latest = tag.TrimStart('v', 'V').Trim();
            if (latest.Length == 0)
            {
                return new UpdateResult(UpdateStatus.Failed, "", "");
            }

            return IsNewer(latest, currentVersion)
                ? new UpdateResult(UpdateStatus.UpdateAvailable, latest, url)
                : new UpdateResult(UpdateStatus.UpToDate, latest, url);
        }
        catch
        {
            return new UpdateResult(UpdateStatus.Failed, "", "");
        }
    }

    private static bool IsNewer(string latest, string current)
    {
        var lv = ParseVersion(latest);
        var cv = ParseVersion(current);
        // If either side cannot be parsed, no update is reported.
        if (lv == null || cv == null)
        {
            return false;
        }

        return lv > cv;
    }

    internal static Version? ParseVersion(string s)
    {
        // Any prerelease or build suffix is dropped: "1.4.0-beta+7" parses as 1.4.0.
        // Version.TryParse needs two to four numeric parts, so "1" gives null.
        var core = s.Split('-', '+')[0];
        return Version.TryParse(core, out var v) ? v : null;
    }
}
