/*
 * Starts the game client once the session is open and watches it: while the game runs, the
 * detector scans every few seconds; a detection closes the game, is reported to the server and
 * raises Stopped with the detected name. Watching ends when the game exits.
 */
using System.Diagnostics;
using System.IO;

namespace BriraZo.Launcher.Services;

public sealed class GameRunner(LauncherConfig config, ApiClient api, AntiCheat detector)
{
    private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(5);

    /// <summary>Raised from a background thread with the name of what was detected.</summary>
    public event Action<string>? Stopped;

    /// <summary>Throws FileNotFoundException when GameExe is not in the game folder.</summary>
    public void Start()
    {
        ClientRegistry.SaveVideoSettings(config);
        var exe = Updater.FullPath(config.GameExe);
        if (!File.Exists(exe)) throw new FileNotFoundException(null, exe);
        var game = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = LauncherConfig.GameDirectory })!;
        _ = Task.Run(() => WatchAsync(game));
    }

    private async Task WatchAsync(Process game)
    {
        using (game)
        {
            while (!game.HasExited)
            {
                using (var wait = new CancellationTokenSource(ScanInterval))
                {
                    try
                    {
                        await game.WaitForExitAsync(wait.Token);
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        // Still running: time for the next scan.
                    }
                }

                if (detector.Scan() is not { } detection) continue;
                try
                {
                    game.Kill();
                }
                catch (InvalidOperationException)
                {
                    // It exited on its own meanwhile.
                }
                await api.ReportAsync(detection.Kind, new { name = detection.Name }, CancellationToken.None);
                Stopped?.Invoke(detection.Name);
                return;
            }
        }
    }
}
