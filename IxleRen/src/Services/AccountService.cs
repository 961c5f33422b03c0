/*
 * Keeps one signed-in account for the whole app in static state: an access token, a refresh token
 * and the fetched profile, saved as JSON under local application data so a restart resumes the
 * session. Initialize loads that file and then re-checks it in the background. Password login and
 * the device-code flow (begin, poll, complete, delete) both end by fetching the profile, saving it
 * and raising AccountChanged. Publishing goes through SendAuthenticatedAsync, which on a 401
 * refreshes the tokens once and retries. A session version counter that Logout bumps under
 * SessionLock lets in-flight refreshes see that a logout happened and drop their results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace IxleRen.Services
{
    /// <summary>
    /// Account service backed by Supabase Auth (GoTrue) and the PostgREST profile tables.
    /// Session is persisted so the user stays logged in between restarts.
    /// </summary>
    public static class AccountService
    {
        // GSCORE_ACCOUNT_URL, GSCORE_ACCOUNT_ANON_KEY and GSCORE_SITE_URL point a run at another
        // server, such as the local stand-in in stubs/account-server.
        private static string SupabaseUrl => Environment.GetEnvironmentVariable("GSCORE_ACCOUNT_URL") ?? "https://your-project.supabase.co";
        /// <summary>
        /// These properties read the environment on every access rather than once. The anon key
        /// goes in the apikey header of every request, and it is also the bearer token for
        /// device_auth calls, which run before any user token exists.
        /// </summary>
        private static string SupabaseAnonKey => Environment.GetEnvironmentVariable("GSCORE_ACCOUNT_ANON_KEY") ?? "YOUR_SUPABASE_ANON_KEY";
        public static string SiteUrl => Environment.GetEnvironmentVariable("GSCORE_SITE_URL") ?? "https://tweaker-site.example";

        /// <summary>
        /// Both tokens live only here and in account.json. Refresh and Logout write them under
        /// SessionLock; the login paths and most readers do not take the lock.
        /// </summary>
        private static string? _accessToken;
        private static string? _refreshToken;
        /// <summary>
        /// Only Logout increments this. Async code records it before a request and compares
        /// afterwards. For example, a refresh records 3, Logout raises it to 4, and the renewed
        /// tokens are then discarded instead of reviving the session.
        /// </summary>
        private static int _sessionVersion;
        private const string DeviceAuthTable = "device_auth";

        /// <summary>
        /// Resolves to G-Score\account.json under the local application data folder. SaveSession
        /// writes a sibling account.json.tmp first and then moves it into place.
        /// </summary>
        private static string AccountFilePath =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "G-Score", "account.json");

        /// <summary>
        /// A non-null value is the single test for being logged in. Login, device login, the
        /// background refresh and LoadSavedSession set it; Logout clears it.
        /// </summary>
        public static AccountInfo? Current { get; private set; }
        public static bool IsLoggedIn => Current != null;
        /// <summary>
        /// Raised with a null sender because the class is static. The background refresh runs on a
        /// thread-pool thread and raises this while holding SessionLock, so UI handlers may be
        /// called off the UI thread.
        /// </summary>
        public static event EventHandler? AccountChanged;

        // Reuse a single HttpClient for the app lifetime instead of spawning
        // a new one for every request (avoids socket exhaustion).
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Serializes token and profile changes in Logout, TryRefreshTokenAsync, SaveSession and
        /// the background refresh. SaveSession can run inside the background refresh's lock because
        /// C# lock is re-entrant on the same thread.
        /// </summary>
        private static readonly object SessionLock = new object();

        // ---------------- Initialization ----------------

        public static void Initialize()
        {
            // Runs synchronously so that IsLoggedIn and Current already reflect the saved session
            // before any network call finishes.
            LoadSavedSession();
            // Started without awaiting. RefreshSavedSessionAsync catches everything, so the
            // discarded task never faults.
            _ = Task.Run(RefreshSavedSessionAsync);
        }

        /// <summary>
        /// Re-fetches profile using saved token; on 401 tries refresh token (if any).
        /// </summary>
        private static async Task RefreshSavedSessionAsync()
        {
            // Snapshots the session as it was at start. The checks below compare against this
            // account id, so work that outlives a logout or an account switch is dropped.
            var token = _accessToken;
            var account = Current;
            if (string.IsNullOrEmpty(token) || account == null) return;

            try
            {
                // Ok replaces the saved profile and Unauthorized leads to a token refresh.
                // NotFound and Error fall through and leave the saved session untouched until the
                // next start.
                var (fetched, status) = await FetchProfileWithStatusAsync(token, account.Id);
                if (status == ProfileFetchStatus.Ok && fetched != null)
                {
                    // Checked and set under the lock, so a Logout in between is not undone.
                    lock (SessionLock)
                    {
                        // Current is null after a Logout and has another id after a different
                        // login. In either case the fetched profile is discarded rather than
                        // restored.
                        if (Current?.Id == account.Id)
                        {
                            Current = fetched;
                            SaveSession();
                            AccountChanged?.Invoke(null, EventArgs.Empty);
                        }
                    }
                    return;
                }

                if (status == ProfileFetchStatus.Unauthorized)
                {
                    // refreshUnauthorized is true only when there is no refresh token or the
                    // server answered 401 or 403. A network failure gives (false, false), so the
                    // user stays logged in.
                    var (refreshed, refreshUnauthorized) = await TryRefreshTokenAsync();
                    if (!refreshed)
                    {
                        if (refreshUnauthorized && Current?.Id == account.Id)
                            Logout();
                        return;
                    }

                    // TryRefreshTokenAsync stored the renewed token in the field, so it is read
                    // back from there for the second attempt.
                    var newToken = _accessToken;
                    if (string.IsNullOrEmpty(newToken)) return;

                    // A second fetch with the renewed token. A repeated Unauthorized ends the
                    // session; NotFound or Error leave the renewed tokens in memory.
                    var (fetched2, status2) = await FetchProfileWithStatusAsync(newToken, account.Id);
                    if (status2 == ProfileFetchStatus.Ok && fetched2 != null)
                    {
                        lock (SessionLock)
                        {
                            if (Current?.Id == account.Id)
                            {
                                Current = fetched2;
                                SaveSession();
                                AccountChanged?.Invoke(null, EventArgs.Empty);
                            }
                        }
                    }
                    else if (status2 == ProfileFetchStatus.Unauthorized)
                    {
                        if (Current?.Id == account.Id) Logout();
                    }
                }
            }
            catch { /* transient network error — keep current session */ }
        }

        /// <summary>
        /// ok means new tokens are now in the fields. unauthorized means the session cannot be
        /// renewed at all. (false, false) covers transient failures: other non-success statuses,
        /// network errors, a missing access_token in the response, or a logout during the request.
        /// </summary>
        private static async Task<(bool ok, bool unauthorized)> TryRefreshTokenAsync()
        {
            if (string.IsNullOrEmpty(_refreshToken))
                return (false, true);
            // Recorded before the request so the check under the lock can tell whether Logout ran
            // while the request was in flight.
            var sessionBefore = _sessionVersion;

            try
            {
                var payload = JsonSerializer.Serialize(new { refresh_token = _refreshToken });
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    SupabaseUrl + "/auth/v1/token?grant_type=refresh_token")
                {
                    Content = new StringContent(payload, Encoding.UTF8, "application/json")
                };
                req.Headers.Add("apikey", SupabaseAnonKey);
                using var resp = await Http.SendAsync(req);
                // Only 401 and 403 count as a rejected refresh token. Any other failure is treated
                // as retryable.
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                    return (false, true);
                if (!resp.IsSuccessStatusCode)
                    return (false, false);

                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // Tokens renewed for a session that was logged out meanwhile are dropped.
                lock (SessionLock)
                {
                    // Checked and assigned under one lock, so Logout cannot slip in between the
                    // version check and the token writes.
                    if (_sessionVersion != sessionBefore) return (false, false);
                    _accessToken = doc.RootElement.GetProperty("access_token").GetString();
                    // When the response has no refresh_token, the stored one becomes null. The
                    // next refresh attempt then returns (false, true) immediately.
                    _refreshToken = doc.RootElement.TryGetProperty("refresh_token", out var rt)
                        ? rt.GetString() : null;
                }
                return (true, false);
            }
            catch (HttpRequestException) { return (false, false); }
            catch (OperationCanceledException) { return (false, false); }
            catch (Exception) { return (false, false); }
        }

        // ---------------- Login ----------------

        public static async Task<(bool ok, string? error)> LoginAsync(string email, string password)
        {
            try
            {
                // Password grant. The anonymous object serializes as {"email":…,"password":…} with
                // the property names taken from the parameters.
                var value = JsonSerializer.Serialize(new { email, password });
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    SupabaseUrl + "/auth/v1/token?grant_type=password")
                {
                    Content = new StringContent(value, Encoding.UTF8, "application/json")
                };
                req.Headers.Add("apikey", SupabaseAnonKey);
                using var resp = await Http.SendAsync(req);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    // Any 5xx status gets a generic "server unavailable" message. Other failures
                    // are mapped from the response body by ExtractAuthError.
                    if ((int)resp.StatusCode >= 500)
                        return (false, "Сервер недоступен. Попробуйте позже.");
                    return (false, ExtractAuthError(body, (int)resp.StatusCode));
                }

                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                _accessToken = root.GetProperty("access_token").GetString();
                _refreshToken = root.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null;
                // The user id from the token response is the filter for the profiles query. A
                // missing id becomes an empty string, which matches no row, so login reports the
                // profile error.
                var userId = root.GetProperty("user").GetProperty("id").GetString() ?? "";

                var account = await FetchProfileAsync(_accessToken, userId);
                if (account == null)
                    return (false, "Не удалось получить профиль аккаунта.");

                // Current is set only after a profile was found, so a login without a profiles row
                // never counts as logged in.
                Current = account;
                SaveSession();
                AccountChanged?.Invoke(null, EventArgs.Empty);
                return (true, null);
            }
            catch (Exception ex)
            {
                // Any exception text is returned as the user-facing error, including JSON errors
                // from a response without the expected fields.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Clears the session in memory and on disk. The version bump inside the lock makes any
        /// refresh that started earlier discard its result.
        /// </summary>
        public static void Logout()
        {
            lock (SessionLock)
            {
                _sessionVersion++;
                Current = null;
                _accessToken = null;
                _refreshToken = null;
                // Deleting the file inside the lock keeps a concurrent SaveSession from
                // interleaving with it. A failed delete is ignored, and the in-memory state is
                // cleared regardless.
                try { if (System.IO.File.Exists(AccountFilePath)) System.IO.File.Delete(AccountFilePath); } catch { }
            }
            // Raised outside the lock, after the state is already cleared.
            AccountChanged?.Invoke(null, EventArgs.Empty);
        }

        // ---------------- Profile ----------------

        private enum ProfileFetchStatus { Ok, NotFound, Unauthorized, Error }

        /// <summary>
        /// Maps each outcome to one status. A blank token gives Unauthorized without sending a
        /// request; 401 or 403 gives Unauthorized; other non-success codes and any exception give
        /// Error; an empty or non-array body gives NotFound; otherwise the first row gives Ok.
        /// </summary>
        private static async Task<(AccountInfo? account, ProfileFetchStatus status)> FetchProfileWithStatusAsync(string? token, string userId)
        {
            if (string.IsNullOrWhiteSpace(token)) return (null, ProfileFetchStatus.Unauthorized);
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    $"{SupabaseUrl}/rest/v1/profiles?select=*&id=eq.{Uri.EscapeDataString(userId)}");
                req.Headers.Add("apikey", SupabaseAnonKey);
                req.Headers.Add("Authorization", "Bearer " + token);
                using var resp = await Http.SendAsync(req);
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                    return (null, ProfileFetchStatus.Unauthorized);
                if (!resp.IsSuccessStatusCode)
                    return (null, ProfileFetchStatus.Error);

                var body = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                    return (null, ProfileFetchStatus.NotFound);

                var e = doc.RootElement[0];
                // Missing fields become null, and id falls back to the requested userId. is_admin
                // is true only for the JSON literal true, so "true" or 1 read as false. A
                // non-string value in a string field throws, which the catch turns into Error.
                return (new AccountInfo(
                    e.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? userId) : userId,
                    e.TryGetProperty("email", out var em) ? em.GetString() : null,
                    e.TryGetProperty("username", out var un) ? un.GetString() : null,
                    e.TryGetProperty("avatar_url", out var av) ? av.GetString() : null,
                    e.TryGetProperty("is_admin", out var ad) && ad.ValueKind == JsonValueKind.True,
                    e.TryGetProperty("prefix", out var pf) ? pf.GetString() : null,
                    e.TryGetProperty("prefix_color", out var pc) ? pc.GetString() : null,
                    e.TryGetProperty("user_number", out var un2) ? JsonNumberToString(un2) : null,
                    e.TryGetProperty("created_at", out var ca) ? ca.GetString() : null), ProfileFetchStatus.Ok);
            }
            catch (HttpRequestException) { return (null, ProfileFetchStatus.Error); }
            catch (OperationCanceledException) { return (null, ProfileFetchStatus.Error); }
            catch (Exception) { return (null, ProfileFetchStatus.Error); }
        }

        /// <summary>
        /// For callers that only need the profile or null. Unauthorized, NotFound and Error all
        /// collapse to null here.
        /// </summary>
        private static async Task<AccountInfo?> FetchProfileAsync(string? token, string userId)
        {
            var (account, _) = await FetchProfileWithStatusAsync(token, userId);
            return account;
        }

        /// <summary>
        /// user_number may arrive as a number or as a string. Both 42 and "42" become "42", and
        /// null or any other kind gives null. GetRawText keeps the number text as sent, so 1.0
        /// stays "1.0".
        /// </summary>
        private static string? JsonNumberToString(JsonElement e)
        {
            return e.ValueKind switch
            {
                JsonValueKind.String => e.GetString(),
                JsonValueKind.Number => e.GetRawText(),
                _ => null
            };
        }

        // ---------------- Session persistence ----------------

        private static void SaveSession()
        {
            // Every failure is swallowed. The session then stays in memory and only the on-disk
            // copy is stale or missing.
            try
            {
                lock (SessionLock)
                {
                    var sessionBeforeWrite = _sessionVersion;
                    var dir = Path.GetDirectoryName(AccountFilePath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // The profile is written with the default serializer options, and
                    // LoadSavedSession reads it back with the same defaults. AccountInfo's
                    // property names must therefore round-trip unchanged.
                    var payload = new
                    {
                        access_token = _accessToken,
                        refresh_token = _refreshToken,
                        profile = Current
                    };
                    // Writing to a temporary file and moving it over the real one keeps an
                    // interrupted write from leaving a truncated account.json behind.
                    var tmp = AccountFilePath + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
                    File.Move(tmp, AccountFilePath, overwrite: true);

                    if (_sessionVersion != sessionBeforeWrite)
                    {
                        try { if (File.Exists(AccountFilePath)) File.Delete(AccountFilePath); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs only from Initialize, before any network call. Every exception is swallowed, so a
        /// missing or corrupt file simply starts the app logged out.
        /// </summary>
        private static void LoadSavedSession()
        {
            try
            {
                if (!System.IO.File.Exists(AccountFilePath)) return;
                using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(AccountFilePath));
                var root = doc.RootElement;
                _accessToken = root.TryGetProperty("access_token", out var at) ? at.GetString() : null;
                _refreshToken = root.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null;

                if (root.TryGetProperty("profile", out var prof) && prof.ValueKind == JsonValueKind.Object)
                {
                    // Runs only when profile is a JSON object. If the profile is absent or another
                    // kind, Current stays null and the check below drops the tokens.
                    Current = JsonSerializer.Deserialize<AccountInfo>(prof.GetRawText());
                }

                // Tokens without a profile are discarded, so IsLoggedIn and the presence of tokens
                // always agree after loading.
                if (Current == null)
                {
                    _accessToken = null;
                    _refreshToken = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Checked in order: known error_code values map to fixed messages; then msg,
        /// error_description and message are used as they stand. An unparseable body or no match
        /// falls back to the status. For example, a 401 with body {} gives the invalid-credentials
        /// text, and a 422 with body {} gives the generic auth error.
        /// </summary>
        private static string ExtractAuthError(string body, int statusCode)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error_code", out var code))
                {
                    var ec = code.GetString();
                    if (ec == "invalid_credentials") return "Неверный email или пароль.";
                    if (ec == "email_not_confirmed") return "Подтвердите email на сайте перед входом.";
                }
                // GetString throws on a non-string value. The catch then sends that case to the
                // status-based fallback below.
                if (doc.RootElement.TryGetProperty("msg", out var msg)) return msg.GetString();
                if (doc.RootElement.TryGetProperty("error_description", out var ed)) return ed.GetString();
                if (doc.RootElement.TryGetProperty("message", out var m)) return m.GetString();
            }
            catch { }
            return statusCode == 401 ? "Неверный email или пароль." : "Ошибка авторизации.";
        }

        /// <summary>Maps a prefix color name to its hex color for UI highlighting.</summary>
        public static string GetPrefixColorHex(string? colorName)
        {
            // Matching ignores case, so "Amber" and "amber" map alike. Null, empty and unknown
            // names all fall to white.
            return (colorName ?? "").ToLowerInvariant() switch
            {
                "amber"   => "#FBBF24",
                "red"     => "#F87171",
                "purple"  => "#C084FC",
                "sky"     => "#38BDF8",
                "emerald" => "#34D399",
                "pink"    => "#F472B6",
                "neon"    => "#4D9DFF",
                "white"   => "#FFFFFF",
                "rainbow" => "#FF4D4D",
                _         => "#FFFFFF"
            };
        }

        /// <summary>
        /// Maps a prefix color name to its badge stroke/glow color.
        /// </summary>
        public static string GetPrefixBadgeColorHex(string? colorName)
        {
            // Uses the same name set and fallback as GetPrefixColorHex; a name missing here gets
            // white.
            return (colorName ?? "").ToLowerInvariant() switch
            {
                "amber" => "#FBBF24",
                "red" => "#F87171",
                "purple" => "#C084FC",
                "sky" => "#38BDF8",
                "emerald" => "#34D399",
                "pink" => "#F472B6",
                "neon" => "#4D9DFF",
                "white" => "#FFFFFF",
                "rainbow" => "#FF4D4D",
                _ => "#FFFFFF"
            };
        }

        public static string GetProfileUrl(AccountInfo account)
        {
            // The id is escaped so that any character in it stays inside the query value.
            return $"{SiteUrl}/profile.html?id={Uri.EscapeDataString(account.Id)}";
        }

        public static string GetAuthPageUrl(string code)
        {
            // The code is escaped into the query, so this link carries the same code as the
            // pending device_auth row.
            return $"{SiteUrl}/auth.html?code={Uri.EscapeDataString(code)}";
        }

        public static string ConfigsPageUrl => $"{SiteUrl}/configs.html";

        /// <summary>
        /// Starts device login by inserting a row {code, status:"pending"} into device_auth.
        /// PollDeviceLoginAsync later reads tokens back from the row with that code,
        /// CompleteDeviceLoginAsync turns them into a session, and DeleteDeviceLoginAsync removes
        /// the row.
        /// </summary>
        public static async Task<(bool ok, string? code, string? error)> BeginDeviceLoginAsync()
        {
            try
            {
                var code = GenerateDeviceCode();
                // Old rows are purged before each insert. Cleanup swallows its own errors, so a
                // failed purge never blocks the new code.
                await CleanupStaleDeviceLoginsAsync();
                var payload = JsonSerializer.Serialize(new { code, status = "pending" });
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    $"{SupabaseUrl}/rest/v1/{DeviceAuthTable}")
                {
                    Content = new StringContent(payload, Encoding.UTF8, "application/json")
                };
                req.Headers.Add("apikey", SupabaseAnonKey);
                req.Headers.Add("Authorization", "Bearer " + SupabaseAnonKey);
                // return=minimal asks PostgREST for no body on success, so only failures are read.
                req.Headers.Add("Prefer", "return=minimal");
                using var resp = await Http.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                {
                    var body = await resp.Content.ReadAsStringAsync();
                    // A PostgREST message is preferred. Without one, the error is the bare status,
                    // such as "HTTP 409".
                    return (false, null, ExtractRestError(body) ?? $"HTTP {(int)resp.StatusCode}");
                }
                return (true, code, null);
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// Meant to be called repeatedly. It returns null while the row lacks an access token or
        /// user id, when no row matches, on any non-success status and on any exception, so the
        /// caller cannot tell a failure from a still-pending login.
        /// </summary>
        public static async Task<(string access, string refresh, string userId)?> PollDeviceLoginAsync(string code)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    $"{SupabaseUrl}/rest/v1/{DeviceAuthTable}?select=access_token,refresh_token,user_id&code=eq.{Uri.EscapeDataString(code)}");
                req.Headers.Add("apikey", SupabaseAnonKey);
                req.Headers.Add("Authorization", "Bearer " + SupabaseAnonKey);
                using var resp = await Http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return null;

                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                    return null;
                var row = doc.RootElement[0];
                var access = row.TryGetProperty("access_token", out var at) ? at.GetString() : null;
                var refresh = row.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null;
                var userId = row.TryGetProperty("user_id", out var uid) ? uid.GetString() : null;
                // A missing refresh token is allowed and passed through as null; only the access
                // token and user id are required.
                if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(userId)) return null;
                return (access, refresh, userId);
            }
            catch { return null; }
        }

        /// <summary>
        /// Finishes device login with the polled tokens. The profile fetch uses the given token
        /// directly, not the fields.
        /// </summary>
        public static async Task<(bool ok, string? error)> CompleteDeviceLoginAsync(string access, string? refresh, string userId)
        {
            try
            {
                // The tokens are stored before the fetch and cleared again if no profile comes
                // back, so a failed completion leaves no half session.
                _accessToken = access;
                _refreshToken = refresh;
                var account = await FetchProfileAsync(access, userId);
                if (account == null)
                {
                    _accessToken = null;
                    _refreshToken = null;
                    return (false, "Не удалось получить профиль аккаунта.");
                }

                Current = account;
                SaveSession();
                AccountChanged?.Invoke(null, EventArgs.Empty);
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Removes the pending row for a code. The response and every exception are ignored.
        /// </summary>
        public static async Task DeleteDeviceLoginAsync(string code)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Delete,
                    $"{SupabaseUrl}/rest/v1/{DeviceAuthTable}?code=eq.{Uri.EscapeDataString(code)}");
                req.Headers.Add("apikey", SupabaseAnonKey);
                req.Headers.Add("Authorization", "Bearer " + SupabaseAnonKey);
                using var resp = await Http.SendAsync(req);
            }
            catch { }
        }

        /// <summary>
        /// Deletes device_auth rows created more than ten minutes ago. The cutoff uses the
        /// round-trip "O" format in UTC and is escaped for the lt. filter.
        /// </summary>
        private static async Task CleanupStaleDeviceLoginsAsync()
        {
            try
            {
                var cutoff = DateTime.UtcNow.AddMinutes(-10).ToString("O");
                using var req = new HttpRequestMessage(HttpMethod.Delete,
                    $"{SupabaseUrl}/rest/v1/{DeviceAuthTable}?created_at=lt.{Uri.EscapeDataString(cutoff)}");
                req.Headers.Add("apikey", SupabaseAnonKey);
                req.Headers.Add("Authorization", "Bearer " + SupabaseAnonKey);
                using var resp = await Http.SendAsync(req);
            }
            catch { }
        }

        /// <summary>
        /// Draws 16 symbols from a 32-symbol alphabet without I, O, 0 and 1, using the
        /// cryptographic RNG. That gives 32^16 = 2^80 possible codes.
        /// </summary>
        private static string GenerateDeviceCode()
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var chars = new char[16];
            for (var i = 0; i < chars.Length; i++)
                chars[i] = alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(alphabet.Length)];
            return new string(chars);
        }

        /// <summary>
        /// buildRequest is called once per attempt with the current token, because an
        /// HttpRequestMessage cannot be sent twice. Only a 401 on the first attempt triggers a
        /// refresh and one retry; 403 and every other status return at once. If the refresh fails,
        /// the result is 401 when the session is dead and the original status otherwise.
        /// </summary>
        private static async Task<(bool ok, int statusCode)> SendAuthenticatedAsync(Func<string, HttpRequestMessage> buildRequest)
        {
            for (var attempt = 0; attempt < 2; attempt++)
            {
                var token = _accessToken;
                if (string.IsNullOrEmpty(token)) return (false, (int)HttpStatusCode.Unauthorized);

                using var req = buildRequest(token);
                using var resp = await Http.SendAsync(req);

                if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    var (refreshed, refreshUnauthorized) = await TryRefreshTokenAsync();
                    if (!refreshed)
                        return (false, refreshUnauthorized ? (int)HttpStatusCode.Unauthorized : (int)resp.StatusCode);
                    // Persists the renewed tokens before the retry, so a restart uses the new
                    // tokens as well.
                    SaveSession();
                    continue;
                }

                return (resp.IsSuccessStatusCode, (int)resp.StatusCode);
            }

            return (false, (int)HttpStatusCode.Unauthorized);
        }

        /// <summary>
        /// Upload a .json config into the "configs" storage bucket as {uid}/{filename},
        /// then check the config into the website's Configs page (public, or private/unlisted).
        /// </summary>
        public static async Task<(bool ok, string? error)> PublishConfigAsync(string configPath, bool isPrivate)
        {
            // Requires both a token and a profile; the profile id becomes the storage folder and
            // the author_id.
            if (string.IsNullOrEmpty(_accessToken) || Current == null)
                return (false, "Войдите в аккаунт, чтобы опубликовать конфиг.");

            try
            {
                var bytes = File.ReadAllBytes(configPath);
                var fileName = Path.GetFileName(configPath);
                var userId = Current.Id;
                // Stored as <user id>/<escaped file name>. For example, "my cfg.json" becomes
                // <id>/my%20cfg.json, and the same path feeds both the upload URL and the public
                // URL.
                var filePath = userId + "/" + Uri.EscapeDataString(fileName);

                var (uploaded, uploadStatus) = await SendAuthenticatedAsync(token =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post,
                        $"{SupabaseUrl}/storage/v1/object/configs/{filePath}")
                    {
                        Content = new ByteArrayContent(bytes)
                    };
                    req.Headers.Add("apikey", SupabaseAnonKey);
                    req.Headers.Add("Authorization", "Bearer " + token);
                    // x-upsert lets publishing the same file name again overwrite the stored
                    // object instead of failing.
                    req.Headers.Add("x-upsert", "true");
                    req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    return req;
                });

                if (!uploaded)
                {
                    if (uploadStatus == (int)HttpStatusCode.Unauthorized)
                        return (false, "Сессия истекла. Войдите в аккаунт заново.");
                    return (false, LocalizationService.TF("Не удалось загрузить файл на сайт (HTTP {0}). Проверьте, что бакет «configs» создан в Supabase.", uploadStatus));
                }

                // The public object URL that is recorded in the configs row.
                var publicUrl = $"{SupabaseUrl}/storage/v1/object/public/configs/{filePath}";

                // Pull just the small "Settings" object out of the uploaded file so the
                // website can render an exact tooltip for every field on /view-config
                // without re-fetching + re-parsing the whole (potentially large) file.
                // Optional — older/odd configs without it still publish, just without
                // the detailed preview.
                JsonElement settingsSummary = default;
                var hasSettingsSummary = false;
                // Only JsonException is swallowed, so a file that is not valid JSON still
                // publishes, just without settings_summary.
                try
                {
                    using var doc = JsonDocument.Parse(bytes);
                    if (doc.RootElement.TryGetProperty("Settings", out var s) && s.ValueKind == JsonValueKind.Object)
                    {
                        // Clone is needed because doc is disposed at the end of this block, while
                        // settingsSummary is serialized later.
                        settingsSummary = s.Clone();
                        hasSettingsSummary = true;
                    }
                }
                catch (JsonException) { }

                var row = new Dictionary<string, object?>
                {
                    ["title"] = Path.GetFileNameWithoutExtension(fileName),
                    ["description"] = null,
                    ["tweaker_version"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "2.0.0",
                    ["file_url"] = publicUrl,
                    ["file_name"] = fileName,
                    ["format"] = "dalbero-config",
                    ["config_version"] = 2,
                    ["settings_summary"] = hasSettingsSummary ? settingsSummary : (object?)null,
                    ["is_private"] = isPrivate,
                    ["author_id"] = userId
                };
                // Serialized once outside the lambda, so a retry after a token refresh sends the
                // same body.
                var json = JsonSerializer.Serialize(row);

                var (ok, status) = await SendAuthenticatedAsync(token =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post,
                        $"{SupabaseUrl}/rest/v1/configs")
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json")
                    };
                    req.Headers.Add("apikey", SupabaseAnonKey);
                    req.Headers.Add("Authorization", "Bearer " + token);
                    req.Headers.Add("Prefer", "return=minimal");
                    return req;
                });

                if (!ok)
                {
                    if (status == (int)HttpStatusCode.Unauthorized)
                        return (false, "Сессия истекла. Войдите в аккаунт заново.");
                    // Covers statuses other than 401, including 403, with the status number in the
                    // message.
                    return (false, LocalizationService.TF("Не удалось опубликовать конфиг (HTTP {0}).", status));
                }

                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Returns the string message field of a PostgREST error body, or null when the body is not
        /// JSON or has no string message.
        /// </summary>
        private static string? ExtractRestError(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("message", out var msg) &&
                    msg.ValueKind == JsonValueKind.String)
                    return msg.GetString();
            }
            catch { }
            return null;
        }
    }
}
