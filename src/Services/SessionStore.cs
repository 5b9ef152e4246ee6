/*
 * Remembers the refresh token of a signed-in player between starts ("remember me") as a plain file
 * under the user's local application data folder, TorteRen/session.
 */
using System.IO;

namespace BriraZo.Launcher.Services;

public static class SessionStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorteRen", "session");

    /// <summary>The remembered refresh token, or null when none is stored.</summary>
    public static string? Load()
    {
        var token = File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : "";
        return token.Length > 0 ? token : null;
    }

    public static void Save(string refreshToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, refreshToken);
    }

    public static void Clear()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
