/*
 * Stand-in for the game site's API, which can't be had here: a small ASP.NET Core minimal API that
 * serves what the launcher calls, under /api, from the data folder sitedata (site.json, the client
 * files in client/ and the launcher file). The launcher's tests start it in-process through
 * SiteApiServer.Create; by hand: dotnet run --project stubs/SiteApi -- --urls http://127.0.0.1:5080
 */
using SiteApi;

SiteApiServer.Create(args).Run();
