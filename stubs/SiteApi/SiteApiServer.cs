/*
 * Stand-in for the game site's API (see Program.cs). Accounts, status, news, events, blocked lists
 * and launcher versions come from sitedata/site.json, or from the folder that the setting "data"
 * names. Tokens live in memory. The manifest and the client package are computed from the client
 * folder at start; the launcher file's hash from that file.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SiteApi;

public static class SiteApiServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var dataDir = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "sitedata");
        var site = JsonSerializer.Deserialize<SiteData>(File.ReadAllText(Path.Combine(dataDir, "site.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var client = new ClientFiles(Path.Combine(dataDir, site.ClientFolder));
        var launcherFile = Path.Combine(dataDir, site.Launcher.File);
        var launcherSha = Sha256(File.ReadAllBytes(launcherFile));
        var tokens = new Tokens(site);

        var app = builder.Build();
        var api = app.MapGroup("/api");
        string BaseUrl(HttpRequest r) => $"{r.Scheme}://{r.Host}{r.PathBase}/api";

        api.MapPost("/auth/login", (LoginRequest body) =>
        {
            var account = site.Accounts.FirstOrDefault(a =>
                string.Equals(a.LoginName, body.LoginName, StringComparison.OrdinalIgnoreCase) && a.Password == body.Password);
            if (account is null) return Results.Json(new { code = "invalid_credentials" }, statusCode: 401);
            if (account.Banned) return Results.Json(new { code = "account_banned" }, statusCode: 403);
            return Results.Ok(tokens.Issue(account));
        });
        api.MapPost("/auth/refresh", (RefreshRequest body) =>
            tokens.Redeem(body.RefreshToken) is { } account ? Results.Ok(tokens.Issue(account)) : Results.Unauthorized());
        api.MapPost("/auth/logout", (RefreshRequest body) =>
        {
            tokens.Redeem(body.RefreshToken);
            return Results.NoContent();
        });
        api.MapGet("/accounts/me", (HttpRequest r) =>
            tokens.Account(r) is { } account
                ? Results.Ok(new { account.LoginName, account.VipUntil })
                : Results.Unauthorized());

        api.MapGet("/server/status", () => site.Status);
        api.MapGet("/events/schedule", () =>
        {
            var now = DateTimeOffset.UtcNow;
            return site.Events
                .Select(e =>
                {
                    var at = new DateTimeOffset(now.UtcDateTime.Date + TimeSpan.Parse(e.Time), TimeSpan.Zero);
                    return new { e.Event, StartsAt = at > now ? at : at.AddDays(1) };
                })
                .OrderBy(e => e.StartsAt);
        });
        api.MapGet("/news", (string lang, int limit) => site.News
            .Where(n => n.Lang == lang)
            .OrderByDescending(n => n.PublishedAt)
            .Take(limit)
            .Select(n => new { n.Slug, n.Title, n.Summary, n.PublishedAt }));

        api.MapGet("/launcher/blocked-processes", () => site.Blocked);
        api.MapGet("/launcher/version", (HttpRequest r) => new
        {
            site.Launcher.Current,
            site.Launcher.Minimum,
            DownloadUrl = BaseUrl(r) + "/launcher/download",
            Sha256 = launcherSha,
        });
        api.MapGet("/launcher/download", () => Results.File(launcherFile, "application/octet-stream"));
        api.MapGet("/launcher/manifest", (HttpRequest r) => new
        {
            client.Version,
            BaseUrl = BaseUrl(r) + "/launcher/files",
            client.Files,
            Package = new { Url = BaseUrl(r) + "/launcher/package", Sha256 = client.PackageSha256, Size = client.Package.Length },
        });
        api.MapGet("/launcher/files/{**path}", (string path) =>
            client.Files.Any(f => f.Path == path)
                ? Results.File(Path.Combine(client.Root, path), "application/octet-stream")
                : Results.NotFound());
        api.MapGet("/launcher/package", () => Results.File(client.Package, "application/zip"));

        api.MapPost("/launcher/session", (HttpRequest r, SessionRequest body) =>
        {
            if (tokens.Account(r) is null) return Results.Unauthorized();
            if (!Version.TryParse(body.LauncherVersion, out var launcher) || launcher < Version.Parse(site.Launcher.Minimum))
                return Results.Json(new { code = "launcher_outdated" }, statusCode: 409);
            if (body.ManifestVersion != client.Version || !body.IntegrityOk)
                return Results.Json(new { code = "client_outdated_or_modified" }, statusCode: 409);
            return Results.Ok(new { Ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5) });
        });
        api.MapPost("/launcher/reports", (HttpRequest r, JsonElement report) =>
        {
            app.Logger.LogWarning("Report from {Account}: {Report}", tokens.Account(r)?.LoginName ?? "anonymous", report.GetRawText());
            return Results.Accepted();
        });
        return app;
    }

    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>Token pairs in memory; a refresh token is good for one use.</summary>
    private sealed class Tokens(SiteData site)
    {
        private readonly ConcurrentDictionary<string, (Account Account, DateTimeOffset Expires)> _access = new();
        private readonly ConcurrentDictionary<string, (Account Account, DateTimeOffset Expires)> _refresh = new();

        public object Issue(Account account)
        {
            var now = DateTimeOffset.UtcNow;
            var access = (Token: NewToken(), Expires: now.AddSeconds(site.AccessTokenSeconds));
            var refresh = (Token: NewToken(), Expires: now.AddDays(site.RefreshTokenDays));
            _access[access.Token] = (account, access.Expires);
            _refresh[refresh.Token] = (account, refresh.Expires);
            return new
            {
                AccessToken = access.Token,
                AccessTokenExpiresAt = access.Expires,
                RefreshToken = refresh.Token,
                RefreshTokenExpiresAt = refresh.Expires,
                account.IsAdmin,
            };
        }

        /// <summary>Revokes the refresh token and gives its account while it was valid.</summary>
        public Account? Redeem(string token) =>
            _refresh.TryRemove(token, out var entry) && entry.Expires > DateTimeOffset.UtcNow ? entry.Account : null;

        /// <summary>The account of the request's valid Bearer access token.</summary>
        public Account? Account(HttpRequest request) =>
            request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ")
            && _access.TryGetValue(header["Bearer ".Length..], out var entry) && entry.Expires > DateTimeOffset.UtcNow
                ? entry.Account
                : null;

        private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    }

    /// <summary>The manifest's files and the ZIP package of the client folder.</summary>
    private sealed class ClientFiles
    {
        public ClientFiles(string root)
        {
            Root = root;
            Files = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => (Path: Path.GetRelativePath(root, f).Replace('\\', '/'), Bytes: File.ReadAllBytes(f)))
                .OrderBy(f => f.Path, StringComparer.Ordinal)
                .Select(f => new ManifestFile(f.Path, f.Bytes.Length, Sha256(f.Bytes)))
                .ToList();
            Version = Sha256(Encoding.UTF8.GetBytes(string.Join("\n", Files.Select(f => $"{f.Path}:{f.Sha256}"))))[..12];
            using var zip = new MemoryStream();
            ZipFile.CreateFromDirectory(root, zip);
            Package = zip.ToArray();
            PackageSha256 = Sha256(Package);
        }

        public string Root { get; }
        public string Version { get; }
        public List<ManifestFile> Files { get; }
        public byte[] Package { get; }
        public string PackageSha256 { get; }
    }

    private sealed record ManifestFile(string Path, long Size, string Sha256);
    private sealed record LoginRequest(string LoginName, string Password);
    private sealed record RefreshRequest(string RefreshToken);
    private sealed record SessionRequest(string ManifestVersion, string LauncherVersion, bool IntegrityOk);

    private sealed record SiteData(int AccessTokenSeconds, int RefreshTokenDays, List<Account> Accounts,
        JsonElement Status, List<News> News, List<ScheduledEvent> Events, JsonElement Blocked, LauncherRelease Launcher,
        string ClientFolder);
    private sealed record Account(string LoginName, string Password, bool Banned, bool IsAdmin, DateTimeOffset? VipUntil);
    private sealed record News(string Slug, string Lang, string Title, string Summary, DateTimeOffset PublishedAt);
    /// <summary>Time is the event's daily start, "HH:mm" in UTC.</summary>
    private sealed record ScheduledEvent(string Event, string Time);
    private sealed record LauncherRelease(string Current, string Minimum, string File);
}
