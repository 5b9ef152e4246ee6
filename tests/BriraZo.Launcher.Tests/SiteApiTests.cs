/*
 * Runs ApiClient, SessionStore, Updater and SelfUpdater against the site API served by
 * SiteApiFixture. The expected titles, accounts and counts come from its sitedata/site.json. These
 * tests write into LauncherConfig.GameDirectory and the user's session file, which is why they
 * rely on the serial run set with the fixture. ExpiredTokenTests gets a separate server through
 * ShortTokensFixture.
 */
using System.Net;
using System.Text.Json.Nodes;
using BriraZo.Launcher.Services;

namespace BriraZo.Launcher.Tests;

/// <summary>The jobs that go through the site API stand-in, called as MainWindow calls them.</summary>
public class SiteApiTests(SiteApiFixture site) : IClassFixture<SiteApiFixture>
{
    private readonly CancellationToken _ct = CancellationToken.None;

    [Fact]
    public async Task TheWindowsInformationLoads()
    {
        var api = new ApiClient(site.ApiBaseUrl);
        Assert.Equal(new ApiClient.ServerStatus(true, 137), await api.GetStatusAsync(_ct));
        var news = (await api.GetNewsAsync("pt", _ct))!;
        Assert.Equal(["Castle Siege neste sábado", "Chegou a Season 6"], news.Select(n => n.Title));
        var events = (await api.GetEventsAsync(_ct))!;
        // Translate returns the code itself when no text exists. A differing result therefore
        // shows that each served event name has a translation.
        Assert.All(events, e => Assert.NotEqual(e.Event, Strings.Translate(e.Event)));
        Assert.Equal(events.OrderBy(e => e.StartsAt), events);
        var version = (await api.GetLauncherVersionAsync(_ct))!;
        Assert.False(SelfUpdater.IsAvailable(version));
        Assert.Contains("Cheat Engine", (await api.GetBlockedProcessesAsync(_ct))!.WindowTitles);
    }

    [Fact]
    public async Task ARememberedSessionResumes_AndSignOutRevokesIt()
    {
        var api = new ApiClient(site.ApiBaseUrl);
        var first = await api.LoginAsync("arkanos", "dragon-2026", _ct);
        // This writes the real session file under the user's local application data. The test
        // clears it again before ending.
        SessionStore.Save(first.RefreshToken);

        var next = new ApiClient(site.ApiBaseUrl);
        var resumed = await next.RefreshAsync(SessionStore.Load()!, _ct);
        SessionStore.Save(resumed.RefreshToken);
        Assert.Equal("arkanos", (await next.GetMeAsync(_ct))!.LoginName);
        // A refresh token is good for one use. Once the second client has redeemed the first
        // token, reusing it gets 401.
        var used = await Assert.ThrowsAsync<ApiClient.ApiException>(() => api.RefreshAsync(first.RefreshToken, _ct));
        Assert.Equal(HttpStatusCode.Unauthorized, used.Status);

        await next.LogoutAsync(_ct);
        SessionStore.Clear();
        Assert.Null(SessionStore.Load());
        Assert.Null(next.Tokens);
        // Logout revoked the last refresh token on the server, so it can no longer resume a
        // session.
        await Assert.ThrowsAsync<ApiClient.ApiException>(() => next.RefreshAsync(resumed.RefreshToken, _ct));
    }

    [Theory]
    [InlineData("arkanos", "wrong", "invalid_credentials")]
    [InlineData("nadie", "dragon-2026", "invalid_credentials")]
    [InlineData("tramposo", "speedhack", "account_banned")]
    public async Task SignInErrorsCarryTheirCodes(string login, string password, string code)
    {
        var api = new ApiClient(site.ApiBaseUrl);
        var error = await Assert.ThrowsAsync<ApiClient.ApiException>(() => api.LoginAsync(login, password, _ct));
        Assert.Equal(code, error.Code);
        Assert.Null(api.Tokens);
    }

    [Fact]
    public async Task MissingClientFilesAreInstalledFromThePackage_ThenAChangedFileFileByFile()
    {
        var http = Updater.CreateDownloadClient();
        var manifest = (await new ApiClient(site.ApiBaseUrl).GetManifestAsync(_ct))!;
        // Deleting every client file that is present makes CheckAsync report the whole manifest as
        // outdated. InstallAsync then takes the package path, which the Extracting stage shows.
        foreach (var path in manifest.Files.Select(f => Updater.FullPath(f.Path)).Where(File.Exists)) File.Delete(path);
        var updater = new Updater(http);

        var check = await updater.CheckAsync(manifest, null, _ct);
        Assert.Equal(manifest.Files, check.Outdated);
        var stages = new Stages();
        await updater.InstallAsync(manifest, check, stages, _ct);
        Assert.Contains(Updater.Stage.Extracting, stages.Seen);
        Assert.Empty((await updater.CheckAsync(manifest, null, _ct)).Outdated);

        // Overwriting config.ini makes it the only outdated file. It is then installed through a
        // client whose first request gets 503, and no PackageDownload stage appears. The install
        // still ends with nothing outdated, so that one 503 does not make it fail.
        File.WriteAllText(Updater.FullPath("config.ini"), "[Client]\nSound=0\n");
        check = await updater.CheckAsync(manifest, null, _ct);
        Assert.Equal(["config.ini"], check.Outdated.Select(f => f.Path));
        stages = new Stages();
        await new Updater(new HttpClient(new UnavailableOnce())).InstallAsync(manifest, check, stages, _ct);
        Assert.DoesNotContain(Updater.Stage.PackageDownload, stages.Seen);
        Assert.Empty((await updater.CheckAsync(manifest, null, _ct)).Outdated);

        // A manifest path that climbs out of the game folder must make CheckAsync throw.
        var escaping = manifest with { Files = [new("../outside.txt", 1, "00")] };
        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.CheckAsync(escaping, null, _ct));
    }

    [Fact]
    public async Task AGameSessionOpensOnlyForTheCurrentManifest()
    {
        var api = new ApiClient(site.ApiBaseUrl);
        var manifest = (await api.GetManifestAsync(_ct))!;
        // Without a sign-in, the server's plain 401 reaches the caller as the code "http_401".
        Assert.Equal("http_401", (await Assert.ThrowsAsync<ApiClient.ApiException>(
            () => api.CreateSessionAsync(manifest.Version, true, _ct))).Code);

        await api.LoginAsync("lunaelfa", "flecha-azul", _ct);
        Assert.NotEmpty((await api.CreateSessionAsync(manifest.Version, true, _ct))!.Ticket);
        // "0000" differs from the served manifest version, which is the first 12 hex digits of a
        // hash. The server answers 409 with client_outdated_or_modified.
        var old = await Assert.ThrowsAsync<ApiClient.ApiException>(() => api.CreateSessionAsync("0000", true, _ct));
        Assert.Equal("client_outdated_or_modified", old.Code);
    }

    [Fact]
    public async Task ASelfUpdateThatDoesNotMatchItsHashLeavesTheLauncherAsItWas()
    {
        var launcher = Path.Combine(LauncherConfig.GameDirectory, "TorteRen.exe");
        // A launcher file is written in the game folder first. The assert afterwards can then show
        // that it is unchanged and that no .download or .old file was left beside it.
        File.WriteAllText(launcher, "current launcher");
        var version = (await new ApiClient(site.ApiBaseUrl).GetLauncherVersionAsync(_ct))!;
        await Assert.ThrowsAsync<InvalidDataException>(() => SelfUpdater.DownloadAndRestartAsync(
            Updater.CreateDownloadClient(), version with { Sha256 = new string('0', 64) },
            new Progress<(long Done, long Total)>(), _ct));
        Assert.Equal("current launcher", File.ReadAllText(launcher));
        Assert.Equal(["TorteRen.exe"], Directory.GetFiles(LauncherConfig.GameDirectory, "TorteRen.exe*").Select(Path.GetFileName));
    }

    /// <summary>Answers the first request with 503, as a server that is down for a moment.</summary>
    private sealed class UnavailableOnce() : DelegatingHandler(new SocketsHttpHandler())
    {
        private bool _answered;

        /// <summary>
        /// Only the first request gets the 503. Every later request goes through to the
        /// SocketsHttpHandler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (_answered) return base.SendAsync(request, ct);
            _answered = true;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        }
    }

    private sealed class Stages : IProgress<Updater.Progress>
    {
        public HashSet<Updater.Stage> Seen { get; } = [];
        public void Report(Updater.Progress value)
        {
            // HashSet does not allow concurrent writers, so the lock covers Report being called
            // from more than one thread.
            lock (Seen) Seen.Add(value.Stage);
        }
    }
}

/// <summary>Access tokens that expire after a second.</summary>
public class ShortTokensFixture : SiteApiFixture
{
    /// <summary>
    /// Under the web JSON naming that the server reads with, this key is
    /// SiteData.AccessTokenSeconds.
    /// </summary>
    protected override void Change(JsonNode site) => site["accessTokenSeconds"] = 1;
}

public class ExpiredTokenTests(ShortTokensFixture site) : IClassFixture<ShortTokensFixture>
{
    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedOnceAndTheCallRetried()
    {
        var api = new ApiClient(site.ApiBaseUrl);
        var first = await api.LoginAsync("arkanos", "dragon-2026", CancellationToken.None);
        // After 1.5 s the one-second access token has expired, so the first GetMeAsync request is
        // refused. The call still succeeds and the refresh token changes, which shows that
        // ApiClient refreshed the tokens and retried the call.
        await Task.Delay(1500);
        Assert.Equal("arkanos", (await api.GetMeAsync(CancellationToken.None))!.LoginName);
        Assert.NotEqual(first.RefreshToken, api.Tokens!.RefreshToken);
    }
}
