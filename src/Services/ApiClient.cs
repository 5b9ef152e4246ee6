/*
 * Wraps one HttpClient to call the site API with JSON bodies, sending every request through one
 * private send method. That method adds the bearer token when asked, refreshes and retries once on
 * a 401, and turns other failures into ApiException. Login and refresh replace the held token
 * pair, and logout clears it even when the server call fails. Logout and reports swallow network,
 * API and cancellation errors, while the other calls let them reach the caller. The nested records
 * mirror the JSON shapes read and written with web-default naming.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriraZo.Launcher.Services;

/// <summary>
/// Launcher side of the site API. Authenticated calls go out with the access
/// token of the token pair this client holds.
/// </summary>
public sealed class ApiClient
{
    private readonly HttpClient _http;

    public ApiClient(string baseUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(20),
        };
        _http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("TorteRen", AppInfo.Version));
    }

    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read, so JSON
    /// such as accessToken binds to the record properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Set only by login and refresh and cleared by logout; while it is null, auth: true calls go
    /// out with no Authorization header.
    /// </summary>
    private TokenPair? _tokens;
    public TokenPair? Tokens => _tokens;

    // ---- auth ---------------------------------------------------------

    public async Task<TokenPair> LoginAsync(string login, string password, CancellationToken ct)
    {
        var pair = await SendAsync<TokenPair>(HttpMethod.Post, "auth/login",
            new { loginName = login, password }, auth: false, ct: ct);
        // Storing the pair here lets every later auth: true call pick up its access token.
        return _tokens = pair!;
    }

    public async Task<TokenPair> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        // Sent with auth: false because the refresh token in the body is the credential, and so
        // that a 401 here can never start another refresh.
        var pair = await SendAsync<TokenPair>(HttpMethod.Post, "auth/refresh",
            new { refreshToken }, auth: false, ct: ct);
        return _tokens = pair!;
    }

    public async Task LogoutAsync(CancellationToken ct)
    {
        if (_tokens != null)
        {
            // Best effort — the pair is being discarded locally regardless.
            try
            {
                // The refresh token in the body names the pair to revoke; auth: false means a 401
                // here never triggers a refresh.
                await SendAsync<JsonElement?>(HttpMethod.Post, "auth/logout",
                    new { refreshToken = _tokens.RefreshToken }, auth: false, ct: ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or ApiException or TaskCanceledException)
            {
                // The pair is discarded locally regardless; a failed revoke call is fine.
            }
        }
        _tokens = null;
    }

    // ---- public reads -------------------------------------------------

    public Task<Me?> GetMeAsync(CancellationToken ct) =>
        SendAsync<Me>(HttpMethod.Get, "accounts/me", null, auth: true, ct: ct);

    public Task<ServerStatus?> GetStatusAsync(CancellationToken ct) =>
        SendAsync<ServerStatus>(HttpMethod.Get, "server/status", null, auth: false, ct: ct);

    public Task<List<EventItem>?> GetEventsAsync(CancellationToken ct) =>
        SendAsync<List<EventItem>>(HttpMethod.Get, "events/schedule", null, auth: false, ct: ct);

    public Task<List<NewsItem>?> GetNewsAsync(string lang, CancellationToken ct) =>
        SendAsync<List<NewsItem>>(HttpMethod.Get, $"news?lang={lang}&limit=5", null, auth: false, ct: ct);

    // ---- launcher channel ---------------------------------------------

    public Task<LauncherVersion?> GetLauncherVersionAsync(CancellationToken ct) =>
        SendAsync<LauncherVersion>(HttpMethod.Get, "launcher/version", null, auth: false, ct: ct);

    public Task<Manifest?> GetManifestAsync(CancellationToken ct) =>
        SendAsync<Manifest>(HttpMethod.Get, "launcher/manifest", null, auth: false, ct: ct);

    public Task<BlockedProcesses?> GetBlockedProcessesAsync(CancellationToken ct) =>
        SendAsync<BlockedProcesses>(HttpMethod.Get, "launcher/blocked-processes", null, auth: false, ct: ct);

    /// <summary>
    /// Needs a signed-in pair; the launcher's own version is sent alongside the manifest version
    /// and integrity flag.
    /// </summary>
    public Task<Session?> CreateSessionAsync(string manifestVersion, bool integrityOk, CancellationToken ct) =>
        SendAsync<Session>(HttpMethod.Post, "launcher/session",
            new { manifestVersion, launcherVersion = AppInfo.Version, integrityOk },
            auth: true, ct: ct);

    /// <summary>Fire-and-forget style report; network and API failures are
    /// swallowed here (reports are best-effort and not in the critical path).</summary>
    public async Task ReportAsync(string kind, object details, CancellationToken ct)
    {
        try
        {
            // Authenticated only while a token pair is held, so reports sent before login or after
            // logout still go out without a token.
            await SendAsync<JsonElement?>(HttpMethod.Post, "launcher/reports",
                new { kind, details }, auth: _tokens != null, ct: ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or ApiException or TaskCanceledException)
        {
            // Telemetry is explicitly fire-and-forget; a dropped report is not an error.
        }
    }

    // ---- core request -------------------------------------------------

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body,
        bool auth, CancellationToken ct, bool retried = false)
    {
        // A new message is built on every call, including the retry, because one
        // HttpRequestMessage cannot be sent twice.
        using var request = new HttpRequestMessage(method, path);
        if (body != null)
            request.Content = JsonContent.Create(body, options: Json);
        // If auth is requested but no pair is held, the request is sent bare; a 401 then skips the
        // retry below because _tokens is null, and it surfaces as ApiException.
        if (auth && _tokens != null)
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", _tokens.AccessToken);

        using var response = await _http.SendAsync(request, ct);

        // One transparent refresh-and-retry on an expired access token.
        if (response.StatusCode == HttpStatusCode.Unauthorized && auth && !retried
            && _tokens != null)
        {
            // RefreshAsync replaces _tokens, so the retry carries the new access token; if the
            // refresh fails, its exception propagates, and a second 401 falls through to the error
            // path because retried is true.
            await RefreshAsync(_tokens.RefreshToken, ct);
            return await SendAsync<T>(method, path, body, auth, ct, retried: true);
        }

        if (!response.IsSuccessStatusCode)
        {
            // A 503 with a non-JSON body gives "http_503"; a JSON body with a code field uses that
            // code instead, and a JSON body without one keeps the fallback.
            var code = "http_" + (int)response.StatusCode;
            try
            {
                var problem = await response.Content.ReadFromJsonAsync<Problem>(Json, ct);
                code = problem?.Code ?? code;
            }
            catch (JsonException)
            {
                // Non-JSON error body; fall back to the synthesized status code above.
            }
            throw new ApiException(response.StatusCode, code);
        }

        // A 202, a 204 or a declared zero length returns default, which is why the read methods
        // return nullable results; a body with no declared length is still read.
        if (response.StatusCode is HttpStatusCode.Accepted or HttpStatusCode.NoContent
            || response.Content.Headers.ContentLength == 0)
            return default;

        return await response.Content.ReadFromJsonAsync<T>(Json, ct);
    }

    public sealed record TokenPair(
        string AccessToken,
        DateTimeOffset AccessTokenExpiresAt,
        string RefreshToken,
        DateTimeOffset RefreshTokenExpiresAt,
        bool IsAdmin);

    public sealed record Me(string LoginName, DateTimeOffset? VipUntil);

    public sealed record ServerStatus(bool Online, int Players);

    public sealed record EventItem(string Event, DateTimeOffset StartsAt);

    public sealed record NewsItem(string Slug, string Title, string Summary,
        DateTimeOffset? PublishedAt);

    public sealed record LauncherVersion(string Current, string Minimum, string DownloadUrl,
        string? Sha256 = null);

    public sealed record ManifestFile(string Path, long Size, string Sha256);

    public sealed record ManifestPackage(string Url, string Sha256, long Size);

    public sealed record Manifest(string Version, string BaseUrl, List<ManifestFile> Files,
        ManifestPackage? Package = null);

    public sealed record BlockedProcesses(List<string> Processes, List<string> WindowTitles);

    public sealed record Session(string Ticket, DateTimeOffset ExpiresAt);

    /// <summary>
    /// The code string serves as both the exception message and Code.
    /// </summary>
    public sealed class ApiException(HttpStatusCode status, string code) : Exception(code)
    {
        public HttpStatusCode Status { get; } = status;
        public string Code { get; } = code;
    }

    /// <summary>
    /// Only the "code" field of an error body is read.
    /// </summary>
    private sealed record Problem([property: JsonPropertyName("code")] string Code);
}
