/*
 * The launcher's settings, kept as launcher.json in the game folder, which is also the launcher's
 * own folder. The file is read and written with web-default JSON naming, as ApiClient does; a
 * missing file gives the defaults below.
 */
using System.IO;
using System.Text.Json;

namespace BriraZo.Launcher.Services;

public sealed class LauncherConfig
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The launcher lives in the game folder, so the game files are checked there.</summary>
    public static string GameDirectory => AppContext.BaseDirectory;

    private static string FilePath => Path.Combine(GameDirectory, "launcher.json");

    public string ApiBaseUrl { get; set; } = "";
    public string WebUrl { get; set; } = "";
    /// <summary>Relative to GameDirectory.</summary>
    public string GameExe { get; set; } = "main.exe";
    /// <summary>"es", "en" or "pt".</summary>
    public string Language { get; set; } = "es";
    /// <summary>The index in ResolutionBox, 0 to 3; 2 is the recommended 1024x768.</summary>
    public int Resolution { get; set; } = 2;
    public bool WindowMode { get; set; } = true;

    public static LauncherConfig Load() =>
        File.Exists(FilePath)
            ? JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(FilePath), Json) ?? new LauncherConfig()
            : new LauncherConfig();

    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
}
