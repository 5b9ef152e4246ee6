/*
 * The game client's settings in the Windows registry: the connection key that the elevated
 * "--grant-connection-key" start stores for all users, and the video settings that the game reads
 * at its start.
 */
using System.IO;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace BriraZo.Launcher.Services;

public static class ClientRegistry
{
    private const string ClientKey = @"Software\Webzen\Mu";

    /// <summary>
    /// Stores the RSA public key (XML) as ConnectionKey under HKEY_LOCAL_MACHINE and returns the
    /// process exit code: 0 when stored, 1 when the argument is not an RSA key, 2 when the write is
    /// refused.
    /// </summary>
    public static int GrantAccess(string keyPublicKeyXml)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(keyPublicKeyXml);
        }
        catch (CryptographicException)
        {
            return 1;
        }

        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(ClientKey);
            key.SetValue("ConnectionKey", keyPublicKeyXml, RegistryValueKind.String);
            return 0;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
        {
            return 2;
        }
    }

    /// <summary>
    /// Writes Resolution (the ResolutionBox index, clamped as the window shows it) and WindowMode
    /// (1 = windowed) as DWORDs under HKEY_CURRENT_USER\Software\Webzen\Mu\Config.
    /// </summary>
    public static void SaveVideoSettings(LauncherConfig config)
    {
        using var key = Registry.CurrentUser.CreateSubKey(ClientKey + @"\Config");
        key.SetValue("Resolution", Math.Clamp(config.Resolution, 0, 3), RegistryValueKind.DWord);
        key.SetValue("WindowMode", config.WindowMode ? 1 : 0, RegistryValueKind.DWord);
    }
}
