/*
 * Gives a test class its own running site API from SiteApiServer. The sitedata folder is copied to
 * a new temp folder, and site.json goes through Change so that a subclass can alter the data
 * before start.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using SiteApi;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriraZo.Launcher.Tests;

/// <summary>
/// Starts the site API stand-in on 127.0.0.1 with a free port; Change edits a copy of its data first.
/// </summary>
public class SiteApiFixture : IAsyncLifetime
{
    private WebApplication _app = null!;
    public string ApiBaseUrl { get; private set; } = "";

    protected virtual void Change(JsonNode site) { }

    public async Task InitializeAsync()
    {
        var data = Path.Combine(Path.GetTempPath(), "siteapi-" + Guid.NewGuid().ToString("N"));
        var source = Path.Combine(AppContext.BaseDirectory, "sitedata");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(data, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        var site = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "site.json")))!;
        Change(site);
        File.WriteAllText(Path.Combine(data, "site.json"), site.ToJsonString());

        // Port 0 lets the operating system pick a free port. After StartAsync, Urls holds the
        // address actually bound.
        _app = SiteApiServer.Create(["--urls", "http://127.0.0.1:0", "--data", data]);
        await _app.StartAsync();
        ApiBaseUrl = _app.Urls.First() + "/api/";
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
