/*
 * The launcher's own version, read once from the assembly, which takes it from the project's
 * Version. It goes out in the user agent and the session call and is compared with the server's
 * minimum and current launcher versions.
 */
namespace BriraZo.Launcher;

public static class AppInfo
{
    /// <summary>"major.minor.build", for example "1.0.0".</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version!.ToString(3);
}
