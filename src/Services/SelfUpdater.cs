/*
 * Replaces the launcher with a newer one from the server. The new file is downloaded beside the
 * running TorteRen.exe and checked against its SHA-256; the running launcher is then moved aside
 * (Windows lets a running program be renamed, not deleted), the new one takes its place and is
 * started. CleanUp, at the next start, removes what was moved aside and any leftover download.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace BriraZo.Launcher.Services;

public static class SelfUpdater
{
    private static string LauncherPath => Path.Combine(LauncherConfig.GameDirectory, "TorteRen.exe");
    private static string DownloadPath => LauncherPath + ".download";
    private static string OldPath => LauncherPath + ".old";

    public static void CleanUp()
    {
        foreach (var leftover in new[] { OldPath, DownloadPath })
        {
            try
            {
                if (File.Exists(leftover)) File.Delete(leftover);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The exiting old launcher may still hold it; a later start removes it.
            }
        }
    }

    /// <summary>True when the server's current version parses and is newer than this launcher.</summary>
    public static bool IsAvailable(ApiClient.LauncherVersion version) =>
        Version.TryParse(version.Current, out var current) && current > Version.Parse(AppInfo.Version);

    /// <summary>
    /// Reports bytes done and the total, which is 0 when the server sends no length. A hash
    /// mismatch throws InvalidDataException and leaves the current launcher in place.
    /// </summary>
    public static async Task DownloadAndRestartAsync(HttpClient http, ApiClient.LauncherVersion version,
        IProgress<(long Done, long Total)> progress, CancellationToken ct)
    {
        try
        {
            using (var response = await http.GetAsync(version.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var destination = File.Create(DownloadPath);
                var buffer = new byte[81_920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    progress.Report((done, total));
                }
            }

            if (version.Sha256 is { Length: > 0 } expected
                && !string.Equals(await Updater.HashAsync(DownloadPath, ct), expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("El launcher descargado no coincide con su SHA-256.");
            }
        }
        catch
        {
            if (File.Exists(DownloadPath)) File.Delete(DownloadPath);
            throw;
        }

        if (File.Exists(LauncherPath)) File.Move(LauncherPath, OldPath, true);
        File.Move(DownloadPath, LauncherPath);
        Process.Start(new ProcessStartInfo(LauncherPath) { WorkingDirectory = LauncherConfig.GameDirectory });
    }
}
