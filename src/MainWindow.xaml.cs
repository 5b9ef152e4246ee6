/*
 * Code-behind for the launcher window. When the window loads it fetches server status, news,
 * events, the minimum launcher version and the blocked-process lists. It may then replace the
 * launcher, resume a remembered session and check the game files, installing them on first run.
 * The fields _busy, _check, _manifest, _launcherOutdated and _api.Tokens are the shared state that
 * UpdatePlayButton reads to enable Play and to label it update or play. OnPlay either downloads
 * outdated files and checks again, or scans for blocked processes, opens a game session and hands
 * the game to GameRunner.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using BriraZo.Launcher.Services;

namespace BriraZo.Launcher;

public partial class MainWindow : Window
{
    private readonly ApiClient _api;
    private readonly LauncherConfig _config = LauncherConfig.Load();
    private readonly HttpClient _downloads = Updater.CreateDownloadClient();
    /// <summary>
    /// Cancelled when the window closes, and its token goes to every API call and download, so
    /// pending work stops with the window.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    private ApiClient.Manifest? _manifest;
    private Updater.CheckResult? _check;
    /// <summary>
    /// Starts as two empty lists and is replaced only when GetBlockedProcessesAsync succeeds, so
    /// the detector always gets a non-null value.
    /// </summary>
    private ApiClient.BlockedProcesses _blocked = new([], []);
    private bool _launcherOutdated;
    private bool _busy;
    /// <summary>
    /// Setting the initial resolution and full-screen state in the constructor raises
    /// OnVideoChanged; while this is false the handler returns, so those calls write nothing back
    /// to the config.
    /// </summary>
    private bool _videoReady;
    private ApiClient.LauncherVersion? _launcherVersion;

    public MainWindow()
    {
        InitializeComponent();
        Closed += (_, _) => _lifetime.Cancel();
        // Must be assigned before the language is selected below, because OnLanguageChanged can
        // run ApplyTexts, which reads _api.Tokens in UpdatePlayButton.
        _api = new ApiClient(_config.ApiBaseUrl);

        Strings.Lang = _config.Language;
        // An unknown stored language falls to index 0; its tag "es" then differs from
        // Strings.Lang, so OnLanguageChanged switches to Spanish and saves it.
        LanguageBox.SelectedIndex = _config.Language switch { "en" => 1, "pt" => 2, _ => 0 };

        // Clamping keeps a bad stored index from selecting nothing, e.g. 7 becomes 3 and -1
        // becomes 0.
        ResolutionBox.SelectedIndex = Math.Clamp(_config.Resolution, 0, ResolutionBox.Items.Count - 1);
        // The config stores window mode, while the checkbox shows the opposite, full screen.
        FullScreenBox.IsChecked = !_config.WindowMode;
        _videoReady = true;

        ApplyTexts();
        Loaded += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        // Runs first because it sets _launcherVersion, which TryUpdateLauncherAsync reads; a true
        // result means the application is shutting down, so nothing else starts.
        await LoadInfoAsync();
        if (await TryUpdateLauncherAsync()) return;
        await TryResumeSessionAsync();
        await CheckFilesAsync(installMissing: true);
    }

    // --- textos -------------------------------------------------------------

    private void ApplyTexts()
    {
        TitleText.Text = Strings.Translate("title");
        TaglineText.Text = Strings.Translate("tagline");
        NewsHeader.Text = Strings.Translate("news");
        EventsHeader.Text = Strings.Translate("events");
        LoginLabel.Text = Strings.Translate("login");
        PasswordLabel.Text = Strings.Translate("password");
        RememberBox.Content = Strings.Translate("remember");
        SignInButton.Content = Strings.Translate("signin");
        RegisterLink.Content = Strings.Translate("register");
        SignOutLink.Content = Strings.Translate("signout");
        VideoLabel.Text = Strings.Translate("video");
        FullScreenBox.Content = Strings.Translate("fullscreen");
        FullScreenBox.ToolTip = Strings.Translate("fullscreenTip");
        ResolutionBox.ToolTip = Strings.Translate("resolutionTip");
        ((System.Windows.Controls.ComboBoxItem)ResolutionBox.Items[2]).Content = Strings.Translate("recommendedResolution");
        LanguageBox.ToolTip = Strings.Translate("languageTip");
        System.Windows.Automation.AutomationProperties.SetName(LanguageBox, Strings.Translate("languageName"));
        System.Windows.Automation.AutomationProperties.SetName(ResolutionBox, Strings.Translate("resolutionName"));
        System.Windows.Automation.AutomationProperties.SetHelpText(ResolutionBox, Strings.Translate("resolutionTip"));
        System.Windows.Automation.AutomationProperties.SetHelpText(FullScreenBox, Strings.Translate("fullscreenTip"));
        UpdatePlayButton();
    }

    // --- carga inicial ------------------------------------------------------

    private async Task LoadInfoAsync()
    {
        try
        {
            var status = await _api.GetStatusAsync(_lifetime.Token);
            StatusText.Text = status.Online ? Strings.Translate("online", status.Players) : Strings.Translate("offline");

            var news = await _api.GetNewsAsync(Strings.Lang, _lifetime.Token);
            NewsList.ItemsSource = news;

            var events = await _api.GetEventsAsync(_lifetime.Token);
            // GroupBy keeps the first entry of each event in the order received, not the earliest
            // one. If Boss arrives at 18:00 and then at 12:00, the 18:00 entry is kept. The
            // survivors are then sorted by start time and cut to six.
            var upcoming = events
                .GroupBy(e => e.Event)
                .Select(g => g.First())
                .OrderBy(e => e.StartsAt)
                .Take(6)
                .Select(e => new
                {
                    Name = Strings.Translate(e.Event),
                    When = e.StartsAt.ToLocalTime().ToString("HH:mm"),
                })
                .ToList();
            EventsList.ItemsSource = upcoming;

            var version = await _api.GetLauncherVersionAsync(_lifetime.Token);
            _launcherVersion = version;
            // A minimum that does not parse never marks the launcher outdated. For example, 1.2.0
            // against a minimum of 1.3 does, and that keeps Play disabled.
            _launcherOutdated = Version.TryParse(version.Minimum, out var minimum)
                && Version.Parse(AppInfo.Version) < minimum;
            if (_launcherOutdated) ShowError(Strings.Translate("launcherOutdated"));

            // Necesario antes de jugar; si el servidor no responde se lanza sin
            // detección (mejor que bloquear al jugador).
            _blocked = await _api.GetBlockedProcessesAsync(_lifetime.Token);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiClient.ApiException)
        {
            // The first failing request skips the rest. For example, if events fail,
            // _launcherVersion stays null, so no self-update runs, and _blocked keeps its earlier
            // value.
            StatusText.Text = Strings.Translate("noConnection");
        }
    }

    private async Task<bool> TryUpdateLauncherAsync()
    {
        // Returns false when the version never loaded or SelfUpdater reports nothing to install.
        if (_launcherVersion is not { } version || !SelfUpdater.IsAvailable(version)) return false;
        _busy = true;
        UpdatePlayButton();
        ShowError(null);
        try
        {
            // Created on the UI thread, so the callbacks are posted back to it and may touch
            // controls. Max(1, …) keeps the bar valid when the total is reported as 0.
            var progress = new Progress<(long Done, long Total)>(p =>
            {
                Progress.Maximum = Math.Max(1, p.Total);
                Progress.Value = p.Done;
                ProgressText.Text = Strings.Translate("updatingLauncher", Strings.Bytes(p.Done), Strings.Bytes(p.Total));
            });
            await SelfUpdater.DownloadAndRestartAsync(_downloads, version, progress, _lifetime.Token);
            // Returning true tells StartAsync to skip the session and file checks.
            Application.Current.Shutdown();
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or InvalidDataException or IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception)
        {
            // On failure the current launcher stays in use and StartAsync carries on.
            ShowError(Strings.Translate("launcherUpdateFailed", e.Message));
            return false;
        }
        finally
        {
            _busy = false;
            UpdatePlayButton();
        }
    }

    private async Task TryResumeSessionAsync()
    {
        var refresh = SessionStore.Load();
        if (refresh is null) return;

        try
        {
            var tokens = await _api.RefreshAsync(refresh, _lifetime.Token);
            // Refreshing issues a new refresh token, which replaces the stored one.
            SessionStore.Save(tokens.RefreshToken);
            // If GetMeAsync fails here, the catch below also clears the stored session.
            await ShowSignedInAsync();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiClient.ApiException)
        {
            // Sesión caducada o servidor caído: simplemente mostramos el login.
            SessionStore.Clear();
        }
    }

    // --- archivos -----------------------------------------------------------

    /// <param name="installMissing">Permite repetir comprobación+descarga una vez si falta el EXE (p. ej. primera instalación).</param>
    private async Task CheckFilesAsync(bool installMissing = false)
    {
        _busy = true;
        // Cleared so Play stays disabled during the check and a failed check leaves no stale
        // result.
        _check = null;
        UpdatePlayButton();
        try
        {
            _manifest = await _api.GetManifestAsync(_lifetime.Token);
            // The manifest must list the game executable. Paths are compared after
            // Updater.FullPath and without regard to case. If it is missing, the
            // InvalidDataException is caught below and shown as an error.
            if (_manifest?.Files is not { Count: > 0 } manifestFiles
                || !manifestFiles.Any(f =>
                    string.Equals(
                        Updater.FullPath(f.Path), Updater.FullPath(_config.GameExe),
                        StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException("El manifest no incluye el ejecutable del juego.");
            }

            var progress = new Progress<Updater.Progress>(p =>
            {
                Progress.Maximum = p.Total;
                Progress.Value = p.Done;
                ProgressText.Text = Strings.Translate("checking", p.Done, p.Total);
            });
            _check = await new Updater(_downloads).CheckAsync(_manifest, progress, _lifetime.Token);

            // Primera instalación típica: no hay cliente pero hay archivos que
            // descargar → instalamos y re-verificamos sin obligar a pulsar dos veces.
            if (installMissing && !File.Exists(Updater.FullPath(_config.GameExe))
                && _check.Outdated.Count > 0)
            {
                // DownloadFilesAsync reads _check, so it must run before the reset. Only
                // StartAsync passes installMissing, so at most one automatic install happens per
                // start.
                await DownloadFilesAsync();
                _check = null;
                _check = await new Updater(_downloads).CheckAsync(_manifest, progress, _lifetime.Token);
            }

            // Progress<T> posts its callbacks at normal priority. Yielding at Background priority
            // lets those queued callbacks run first, so a late progress text cannot overwrite the
            // final message.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            ProgressText.Text = _check.Outdated.Count == 0
                ? Strings.Translate("ready")
                : Strings.Translate("needsUpdate", _check.Outdated.Count, Strings.Bytes(_check.TotalBytes));
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // The filter limits this to cancellation caused by closing the window; other
            // TaskCanceledExceptions, such as timeouts, fall through to noConnection.
            ProgressText.Text = Strings.Translate("cancelled");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ApiClient.ApiException)
        {
            ProgressText.Text = Strings.Translate("noConnection");
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException
            or InvalidOperationException or JsonException or ArgumentException)
        {
            ShowError(Strings.Translate("error", e.Message));
        }
        finally
        {
            // The package verification stage in DownloadFilesAsync may have left the bar
            // indeterminate.
            Progress.IsIndeterminate = false;
            _busy = false;
            UpdatePlayButton();
        }
    }

    private void UpdatePlayButton()
    {
        // If files need updating, the button is enabled as "update" even when signed out.
        // Otherwise it needs a finished check with nothing outdated, the executable on disk and
        // tokens. A null _check disables it.
        var needsUpdate = (_check?.Outdated?.Count ?? 0) > 0;
        PlayButton.Content = needsUpdate ? Strings.Translate("update") : Strings.Translate("play");
        PlayButton.IsEnabled = !_busy && !_launcherOutdated && _manifest != null
            && (needsUpdate || (_check?.Outdated?.Count == 0 && File.Exists(Updater.FullPath(_config.GameExe))
                && _api.Tokens != null));
    }

    // --- sesión -------------------------------------------------------------

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        ShowError(null);
        SignInButton.IsEnabled = false;
        try
        {
            // Only the login name is trimmed; the password is sent as typed.
            var tokens = await _api.LoginAsync(LoginBox.Text.Trim(), PasswordBox.Password, _lifetime.Token);
            PasswordBox.Clear();
            // Without the checkbox the refresh token is not stored, so the next start shows the
            // login form.
            if (RememberBox.IsChecked == true) SessionStore.Save(tokens.RefreshToken);
            await ShowSignedInAsync();
        }
        catch (ApiClient.ApiException ex)
        {
            // The error code from the API is used directly as the translation key.
            ShowError(Strings.Translate(ex.Code));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ShowError(Strings.Translate("noConnection"));
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        // KeyEventArgs is a RoutedEventArgs, so Enter reuses the sign-in handler.
        if (e.Key == Key.Enter) OnSignIn(sender, e);
    }

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        await _api.LogoutAsync(_lifetime.Token);
        SessionStore.Clear();
        LoginPanel.Visibility = Visibility.Visible;
        AccountPanel.Visibility = Visibility.Collapsed;
        UpdatePlayButton();
    }

    private void OnRegister(object sender, RoutedEventArgs e)
    {
        // Trimming the trailing slash ensures exactly one slash before the language segment.
        // UseShellExecute is needed to open a URL in the default browser.
        Process.Start(new ProcessStartInfo($"{_config.WebUrl.TrimEnd('/')}/{Strings.Lang}/registro")
        {
            UseShellExecute = true,
        });
    }

    private async void OnLanguageChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // && binds tighter than ||, so this returns when the item has no string tag, or when the
        // language is unchanged before the window has loaded.
        if (LanguageBox.SelectedItem is not System.Windows.Controls.ComboBoxItem { Tag: string lang }
            || lang == Strings.Lang && IsLoaded == false) return;

        Strings.Lang = _config.Language = lang;
        _config.Save();
        ApplyTexts();
        // Las noticias llegan ya localizadas desde el servidor.
        if (IsLoaded) await LoadInfoAsync();
    }

    private void OnVideoChanged(object sender, RoutedEventArgs e)
    {
        if (!_videoReady
            || ResolutionBox.SelectedItem is not System.Windows.Controls.ComboBoxItem { Tag: string tag })
            return;
        // Tags are "0" to "3", so parsing succeeds; the config stores the list index, not a pixel
        // size.
        _config.Resolution = int.Parse(tag);
        _config.WindowMode = FullScreenBox.IsChecked != true;
        _config.Save();
    }

    // --- jugar --------------------------------------------------------------

    private async void OnPlay(object sender, RoutedEventArgs e)
    {
        // Repeats the button's conditions, because a null _check (no finished check) would break
        // both branches below.
        if (_busy || _launcherOutdated || _manifest == null || _check == null) return;
        ShowError(null);
        _busy = true;
        UpdatePlayButton();
        try
        {
            if (_check.Outdated.Count > 0)
            {
                await DownloadFilesAsync();
                // CheckFilesAsync sets and clears _busy itself and refreshes _check and the
                // button; the finally below then clears _busy again.
                await CheckFilesAsync();
                return;
            }

            // Signed out with files current, Play does nothing.
            if (_api.Tokens is null) return;

            // The same detector goes to GameRunner, which keeps scanning during play.
            var detector = new AntiCheat(_blocked);
            var detection = detector.Scan();
            if (detection is not null)
            {
                // The detection is reported before the error is shown; if reporting fails, the
                // catches below handle it and the game still does not start.
                await _api.ReportAsync(detection.Kind, new { name = detection.Name }, _lifetime.Token);
                ShowError(Strings.Translate("blocked", detection.Name));
                return;
            }

            await _api.CreateSessionAsync(_manifest.Version, true, _lifetime.Token);
            var runner = new GameRunner(_config, _api, detector);
            // Dispatcher.Invoke lets the handler update ErrorText whatever thread raises Stopped.
            runner.Stopped += name => Dispatcher.Invoke(() =>
            {
                ShowError(Strings.Translate("blockedWhilePlaying", name));
            });
            runner.Start();
            WindowState = WindowState.Minimized;
        }
        catch (ApiClient.ApiException ex)
        {
            ShowError(Strings.Translate(ex.Code));
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            ProgressText.Text = Strings.Translate("cancelled");
        }
        catch (FileNotFoundException)
        {
            // Caught ahead of the IOException clause below; FileNotFoundException derives from
            // IOException, and without this clause the raw message would be shown.
            ShowError(Strings.Translate("gameMissing"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidDataException or IOException or UnauthorizedAccessException
            or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // TaskCanceledExceptions not caused by closing the window end up here.
            ShowError(Strings.Translate("error", ex.Message));
        }
        finally
        {
            Progress.IsIndeterminate = false;
            _busy = false;
            UpdatePlayButton();
        }
    }

    private async Task DownloadFilesAsync()
    {
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        var progress = new Progress<Updater.Progress>(p =>
        {
            // Package stages are measured in bytes and other stages in counts. For example, 50 MB
            // of a 200 MB package shows the bar at a quarter.
            var packageStage = p.Stage is Updater.Stage.PackageVerification or Updater.Stage.PackageDownload;
            // The indeterminate flag stays set until a later stage clears it or a caller's finally
            // resets it.
            Progress.IsIndeterminate = p.Stage == Updater.Stage.PackageVerification;
            Progress.Maximum = Math.Max(1, packageStage ? p.TotalBytes : p.Total);
            Progress.Value = packageStage ? p.Bytes : p.Done;
            ProgressText.Text = p.Stage == Updater.Stage.PackageDownload
                ? Strings.Translate("downloadingGame", Strings.Bytes(p.Bytes), Strings.Bytes(p.TotalBytes))
                : p.Stage == Updater.Stage.PackageVerification
                    ? Strings.Translate("checkingPackage")
                : p.Stage == Updater.Stage.Extracting
                    ? Strings.Translate("extracting", p.Done, p.Total)
                : p.Stage == Updater.Stage.Checking
                    ? Strings.Translate("checking", p.Done, p.Total)
                    : Strings.Translate("downloading", p.File ?? "", Strings.Bytes(p.Bytes),
                        Strings.Bytes(p.TotalBytes));
        });
        // Callers reach here only once _manifest and _check are set: CheckFilesAsync after its
        // check, and OnPlay after its guard.
        await new Updater(_downloads).InstallAsync(_manifest!, _check!, progress, _lifetime.Token);
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private async Task ShowSignedInAsync()
    {
        // Uses the tokens set by the login or refresh just made; a failure propagates to the
        // caller's catch.
        var me = await _api.GetMeAsync(_lifetime.Token);
        HelloText.Text = Strings.Translate("hello", me.LoginName);
        LoginPanel.Visibility = Visibility.Collapsed;
        AccountPanel.Visibility = Visibility.Visible;
        UpdatePlayButton();
    }

    /// <summary>
    /// Passing null clears the message.
    /// </summary>
    private void ShowError(string? message) => ErrorText.Text = message ?? string.Empty;
}
