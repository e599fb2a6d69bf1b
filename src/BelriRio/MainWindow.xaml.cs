using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace BelriRio;

public partial class MainWindow : Window
{
    private readonly LauncherSettings _settings;
    private readonly StackService _stack;
    private readonly AccountService _accounts = new();
    private readonly TrayIcon _tray = new();

    public MainWindow()
    {
        InitializeComponent();
        _settings = LauncherSettings.Load();
        _stack = new StackService(Log);
        _accounts.UseServer(_settings.ResolvedHost(), _settings.ResolvedAccountPort());
        if (_settings.RememberUsername)
            UserBox.Text = _settings.Username;
        _tray.ShowRequested += () => { Show(); Activate(); };
        // Exiting from the tray also stops the game, the Director and RavenDB before shutting
        // down.
        _tray.ExitRequested += () => { _stack.StopAll(); Application.Current.Shutdown(); };
        RefreshClient();
    }

    /// <summary>
    /// Log is called from background threads in StackService, so appending is queued to the UI
    /// dispatcher. It is not awaited, so callers never block on the UI.
    /// </summary>
    private void Log(string line) => Dispatcher.InvokeAsync(() =>
    {
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    });

    private void RefreshClient()
    {
        string root = _settings.ClientRoot;
        if (!LauncherSettings.HasClient(root))
        {
            ClientStatus.Text = "The game is not installed. Play downloads it to " + root + ".";
            return;
        }
        // Inspect can throw InvalidOperationException, and its message is shown as the status.
        try { ClientStatus.Text = ClientInstaller.Inspect(root).Summary; }
        catch (InvalidOperationException ex) { ClientStatus.Text = ex.Message; }
    }

    private void SetButtons(bool enabled)
    {
        PlayButton.IsEnabled = enabled;
        RepairButton.IsEnabled = enabled;
        UninstallButton.IsEnabled = enabled;
        SaveButton.IsEnabled = enabled;
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        string username = UserBox.Text.Trim();
        string password = PasswordBox.Password;
        if (username.Length == 0 || password.Length == 0)
        {
            StatusText.Text = "Enter your username and password.";
            return;
        }
        // The username is saved before sign-in, so it is kept even when sign-in fails.
        if (_settings.RememberUsername)
        {
            _settings.Username = username;
            _settings.Save();
        }

        // Buttons stay disabled through sign-in, download and the whole game session. The finally
        // block re-enables them on every return path, so a second Play cannot start while this one
        // is awaiting.
        SetButtons(false);
        try
        {
            CancellationToken ct = CancellationToken.None;
            // For a local server, the redirect and both server processes must be up before the
            // account database is queried.
            if (_settings.IsLocalServer() && !await StartLocalServerAsync(ct))
                return;

            StatusText.Text = "Signing in...";
            if (!await _accounts.IsDatabaseReadyAsync(ct))
            {
                StatusText.Text = "The server is not reachable. Check its address with the gear button.";
                return;
            }
            LoginResult login = await _accounts.SignInAsync(username, password, ct);
            if (login != LoginResult.Ok)
            {
                StatusText.Text = login switch
                {
                    LoginResult.WrongPassword => "Wrong password.",
                    LoginResult.Locked => "This account is locked.",
                    LoginResult.Invalid => "That username or password is not accepted.",
                    LoginResult.NoSuchAccount => "No account with that name, and none could be created.",
                    _ => "The server stopped answering while signing in.",
                };
                return;
            }
            // A null id means the game starts without an automatic sign-in.
            ulong? id = await _accounts.AccountIdAsync(username, password, ct);

            string root = _settings.ClientRoot;
            // The download starts only after a successful sign-in, so wrong credentials never
            // trigger one.
            if (!ClientInstaller.FilesComplete(root))
            {
                DownloadBar.Maximum = ClientInstaller.TotalBytes;
                // Progress<T> captures the UI context here, so the callback may touch controls.
                var progress = new Progress<ClientInstaller.Progress>(p =>
                {
                    DownloadBar.Value = p.Done;
                    StatusText.Text = $"Downloading the game: {p.File} ({p.FilesDone}/{p.FilesTotal})";
                });
                try
                {
                    await ClientInstaller.RunAsync(root, progress, ct);
                }
                catch (Exception ex)
                {
                    StatusText.Text = "Download failed: " + ex.Message;
                    return;
                }
                RefreshClient();
            }

            StatusText.Text = "Starting the game...";
            // The sign-in tuple is passed only when an account id came back. Without it, an
            // already running game is reused instead of closed and restarted.
            var (result, process) = await _stack.OpenClientAsync(root, _settings, _settings.ApplyWadPatch, ct,
                id is { } t ? (t, AccountService.HashPassword(password), username) : null);
            if (result == StackService.ClientLaunch.AlreadyOpen)
            {
                StatusText.Text = "The game is already open.";
            }
            else if (result == StackService.ClientLaunch.Failed || process is null)
            {
                StatusText.Text = "The game could not start. See the log below.";
            }
            else
            {
                StatusText.Text = "The game is running.";
                Hide();
                _tray.Show();
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                timer.Tick += (_, _) => _stack.RenameClientWindows();
                timer.Start();
                // The window stays hidden in the tray until the game exits. The timer renames
                // client windows every 2 seconds meanwhile, so windows that appear after start are
                // renamed too.
                await process.WaitForExitAsync();
                timer.Stop();
                _tray.HideIcon();
                Show();
                StatusText.Text = "The game was closed.";
            }
            // This method owns the returned Process on every result, including AlreadyOpen, and
            // disposes it here.
            process?.Dispose();
        }
        finally
        {
            SetButtons(true);
        }
    }

    private async Task<bool> StartLocalServerAsync(CancellationToken ct)
    {
        if (!_stack.RepoFound)
        {
            StatusText.Text = "The local server (Game and Launcher folders) was not found. Run the setup again.";
            return false;
        }
        StatusText.Text = "Checking the offline redirect...";
        List<string> missing = await _stack.MissingHostsRedirectsAsync();
        if (missing.Count > 0)
        {
            foreach (string host in missing)
                Log("Not redirected: " + host);
            StatusText.Text = "Applying the offline redirect (Windows may ask for permission)...";
            if (!await _stack.ApplyHostsRedirectAsync())
            {
                StatusText.Text = "The offline redirect could not be applied.";
                return false;
            }
        }
        if (_settings.RebuildServer)
        {
            StatusText.Text = "Rebuilding the server...";
            await _stack.BuildDirectorAsync(ct);
        }
        StatusText.Text = "Starting the server...";
        if (!await _stack.EnsureRavenAsync(ct) || !await _stack.EnsureDirectorAsync(ct))
        {
            StatusText.Text = "The server could not start. See the log below.";
            return false;
        }
        return true;
    }

    private async void Repair_Click(object sender, RoutedEventArgs e)
    {
        SetButtons(false);
        try
        {
            StatusText.Text = "Repairing the game...";
            StatusText.Text = (await _stack.RepairAsync(_settings.ClientRoot, CancellationToken.None)).Message;
            RefreshClient();
        }
        finally
        {
            SetButtons(true);
        }
    }

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        string root = _settings.ClientRoot;
        if (MessageBox.Show("Remove the game from " + root + "?", "Ixvabex", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        SetButtons(false);
        try
        {
            StatusText.Text = "Removing the game...";
            StatusText.Text = (await _stack.UninstallGameAsync(root)).Message;
            RefreshClient();
        }
        finally
        {
            SetButtons(true);
        }
    }

    private void Gear_Click(object sender, RoutedEventArgs e)
    {
        // The panel toggles. Each opening refills it from the saved settings, which discards
        // unsaved edits.
        if (SettingsPanel.Visibility == Visibility.Visible)
        {
            SettingsPanel.Visibility = Visibility.Collapsed;
            return;
        }
        HostBox.Text = _settings.ServerHost;
        LoginPortBox.Text = _settings.LoginPort.ToString();
        AccountPortBox.Text = _settings.AccountPort.ToString();
        ClientRootBox.Text = _settings.ClientRoot;
        ResolutionBox.Text = _settings.Resolution;
        LanguageBox.Text = _settings.Language;
        FullscreenBox.IsChecked = _settings.Fullscreen;
        SoundBox.IsChecked = _settings.SoundOn;
        MusicSlider.Value = _settings.MusicVolume;
        SfxSlider.Value = _settings.SfxVolume;
        VoiceSlider.Value = _settings.VoiceVolume;
        WadPatchBox.IsChecked = _settings.ApplyWadPatch;
        RebuildBox.IsChecked = _settings.RebuildServer;
        RememberBox.IsChecked = _settings.RememberUsername;
        SettingsPanel.Visibility = Visibility.Visible;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Both ports are validated before any field changes, so a non-numeric, zero or negative
        // port leaves every setting as it was.
        if (!int.TryParse(LoginPortBox.Text.Trim(), out int loginPort) || loginPort <= 0
            || !int.TryParse(AccountPortBox.Text.Trim(), out int accountPort) || accountPort <= 0)
        {
            StatusText.Text = "Ports must be positive numbers. The settings were not saved.";
            return;
        }
        _settings.ServerHost = HostBox.Text.Trim();
        _settings.LoginPort = loginPort;
        _settings.AccountPort = accountPort;
        _settings.ClientRoot = ClientRootBox.Text.Trim();
        _settings.Resolution = ResolutionBox.Text.Trim();
        _settings.Language = LanguageBox.Text.Trim();
        _settings.Fullscreen = FullscreenBox.IsChecked == true;
        _settings.SoundOn = SoundBox.IsChecked == true;
        _settings.MusicVolume = (int)MusicSlider.Value;
        _settings.SfxVolume = (int)SfxSlider.Value;
        _settings.VoiceVolume = (int)VoiceSlider.Value;
        _settings.ApplyWadPatch = WadPatchBox.IsChecked == true;
        _settings.RebuildServer = RebuildBox.IsChecked == true;
        _settings.RememberUsername = RememberBox.IsChecked == true;
        _settings.Save();
        // The account service is pointed at the new host and port so that the next Play uses them.
        _accounts.UseServer(_settings.ResolvedHost(), _settings.ResolvedAccountPort());
        RefreshClient();
        StatusText.Text = "Settings saved.";
    }

    /// <summary>
    /// Closing the window stops the game and both server processes as well.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        _settings.Save();
        _stack.StopAll();
        _tray.Dispose();
    }
}
