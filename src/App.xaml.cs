/*
 * Startup either grants a connection key and exits with ClientRegistry's result code, or cleans up
 * self-update leftovers and continues to the main window.
 */
using System.Windows;
using BriraZo.Launcher.Services;

namespace BriraZo.Launcher;

public partial class App : Application
{
    /// <summary>
    /// The list pattern matches exactly two arguments with the flag first; any other argument shape
    /// falls through to normal startup.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Elevated registry-write path: grant the key and exit before base.OnStartup.
        if (e.Args is ["--grant-connection-key", var keyPublicKeyXml])
            Environment.Exit(ClientRegistry.GrantAccess(keyPublicKeyXml));

        // Remove leftovers of a previous self-update before base.OnStartup.
        SelfUpdater.CleanUp();

        // Reached only outside grant mode; base startup then opens MainWindow.xaml via StartupUri.
        base.OnStartup(e);
    }
}
