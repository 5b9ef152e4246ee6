/*
 * Several tests change state that other tests also read: launcher.json in the game folder,
 * Strings.Lang and the thread culture. Each of those tests puts the old value back in a finally
 * block, so a failed assert does not leave the file or the setting changed.
 */
using System.Diagnostics;
using BriraZo.Launcher.Services;

namespace BriraZo.Launcher.Tests;

/// <summary>The jobs and rules that need no server: settings, self-update rules, key grant, detector, texts.</summary>
public class LocalTests
{
    [Fact]
    public void VideoSettingsAreSavedAndLoadedAgain_AndAMissingFileGivesTheDefaults()
    {
        // launcher.json sits in the test output folder and other tests read its ApiBaseUrl. The
        // file's text is kept here so that the finally block can write it back after the save and
        // the delete below.
        var path = Path.Combine(LauncherConfig.GameDirectory, "launcher.json");
        var shipped = File.ReadAllText(path);
        try
        {
            var config = LauncherConfig.Load();
            Assert.StartsWith("http://127.0.0.1:", config.ApiBaseUrl);
            config.Resolution = 3;
            config.WindowMode = false;
            config.Language = "pt";
            config.Save();
            var again = LauncherConfig.Load();
            // The tuple also compares ApiBaseUrl. This shows that saving the changed video and
            // language settings keeps the other fields.
            Assert.Equal((3, false, "pt", config.ApiBaseUrl), (again.Resolution, again.WindowMode, again.Language, again.ApiBaseUrl));

            // Deleting the file takes Load down its missing-file branch. That branch gives 2,
            // true, "es" and "main.exe".
            File.Delete(path);
            var defaults = LauncherConfig.Load();
            Assert.Equal((2, true, "es", "main.exe"), (defaults.Resolution, defaults.WindowMode, defaults.Language, defaults.GameExe));
        }
        finally
        {
            File.WriteAllText(path, shipped);
        }
    }

    /// <summary>
    /// IsAvailable compares the value with AppInfo.Version, so these cases hold only while that
    /// version is 1.0.0. "2.0" still counts as newer because its major part is 2. "nueva" fails
    /// Version.TryParse and gives false.
    /// </summary>
    [Theory]
    [InlineData("1.0.1", true)]
    [InlineData("2.0", true)]
    [InlineData("1.0.0", false)]
    [InlineData("0.9.9", false)]
    [InlineData("nueva", false)]
    public void ALauncherUpdateIsAvailableOnlyForANewerVersion(string current, bool available) =>
        Assert.Equal(available, SelfUpdater.IsAvailable(new ApiClient.LauncherVersion(current, "1.0.0", "http://127.0.0.1/x")));

    [Fact]
    public void CleanUpRemovesTheLeftoversOfASelfUpdate()
    {
        var leftovers = new[] { "TorteRen.exe.old", "TorteRen.exe.download" }
            .Select(name => Path.Combine(LauncherConfig.GameDirectory, name)).ToList();
        leftovers.ForEach(path => File.WriteAllText(path, "old"));
        SelfUpdater.CleanUp();
        Assert.All(leftovers, path => Assert.False(File.Exists(path)));
    }

    [Theory]
    [InlineData("not xml at all")]
    [InlineData("<RSAKeyValue><Exponent>AQAB</Exponent></RSAKeyValue>")]
    public void GrantAccessRefusesWhatIsNotAnRsaKey(string argument) =>
        Assert.NotEqual(0, ClientRegistry.GrantAccess(argument));

    [Fact]
    public void AntiCheatNamesARunningBlockedProcess_WithOrWithoutExeAndInAnyCase()
    {
        // The test process's own name is listed in upper case with ".EXE". A detection therefore
        // needs a match that ignores case and the extension, and the expected result names it in
        // lower case.
        var running = Process.GetCurrentProcess().ProcessName;
        var listed = new ApiClient.BlockedProcesses(["speedhack.exe", running.ToUpperInvariant() + ".EXE"], []);
        Assert.Equal(new AntiCheat.Detection("blocked_process", running.ToLowerInvariant()), new AntiCheat(listed).Scan());
    }

    [Fact]
    public void StringsPickTheLanguageAndFormat()
    {
        try
        {
            Strings.Lang = "en";
            Assert.Equal("Checking files... 3/10", Strings.Translate("checking", 3, 10));
            Strings.Lang = "pt";
            Assert.Equal("Ola, arkanos", Strings.Translate("hello", "arkanos"));
            // An upper-case "EN" does not select English here: the expected text is not the
            // English one. An unknown code comes back unchanged, even when arguments are given.
            Strings.Lang = "EN";
            Assert.Equal("Entrar", Strings.Translate("signin"));
            Assert.Equal("some_new_code", Strings.Translate("some_new_code", 1));
        }
        finally
        {
            Strings.Lang = "es";
        }
    }

    [Fact]
    public void BytesPicksTheLargestUnitReached()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        // Bytes formats with the current culture, so the invariant culture fixes the decimal
        // point. With 1024-based units: 5,000,000 / 1,048,576 ≈ 4.77 gives "4.8 MB", 3 << 30 gives
        // "3.0 GB", and 500 bytes rounds to "0 KB".
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal(["0 KB", "2 KB", "4.8 MB", "3.0 GB"], new[] { 500L, 2048, 5_000_000, 3L << 30 }.Select(Strings.Bytes));
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }
}
