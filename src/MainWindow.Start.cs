namespace FastShare;

public partial class MainWindow : Window
{
    // This PC's own server; one for the whole run, started and stopped as sharing is turned on and off.
    private ShareServer _server;

    // Everything this PC remembers between runs, read at startup.
    private AppConfig _config;

    // The pin the update host is checked against, the same as SettingsWindow's.
    private const string UpdateFingerprint = "09e3255421fbf10e2aa7cc9bec0072b0beccc370ff8128682669e1c61029f84a";

    public MainWindow()
    {
        InitializeComponent();
        _config = AppConfig.Load();
        _identity = PeerIdentity.LoadKey(_config.IdentityKey);
        // What earlier runs carried; the totals on screen add this run to it.
        _baseDownBytes = _config.LifetimeDownloadedBytes;
        _baseUpBytes = _config.LifetimeUploadedBytes;
        _baseDownFiles = _config.LifetimeDownloadedFiles;
        _baseUpFiles = _config.LifetimeUploadedFiles;
        Format.Megabytes = _config.SpeedUnit == "MB";
        WebUpdate.BaseAddress = _config.UpdateWebsite;
        LanDiscovery.Address = _config.LanAddress;

        _server = new ShareServer { DiagnosticsEnabled = _config.DevMode };
        var sessions = _server.Sessions;
        sessions.IsBlocked = id => _config.Blocked.Any(b => string.Equals(b.PeerId, id, StringComparison.OrdinalIgnoreCase));
        sessions.KnownKey = id => KnownPeerOf(id)?.PublicKey;
        sessions.RememberedPermissions = RememberedFor;
        sessions.AutoApproves = id => KnownPeerOf(id)?.AutoApprove == true;
        // Raised on the server's threads; the handlers reach the window only through the dispatcher.
        sessions.ApprovalNeeded += OnApprovalNeeded;
        sessions.AutoApproved += OnAutoApproved;
        sessions.PendingExpired += OnPendingExpired;
        sessions.ResumeAsked += OnResumeAsked;
        sessions.SessionEnded += OnSessionEnded;
        sessions.Changed += OnSessionsChanged;
        _server.Tunnels.Changed += OnTunnelsChanged;
        _server.SpeedTestReported += OnSpeedTestReported;
        ActivityLog.Appended += OnActivityAppended;
        ActivityLog.FileCompleted += OnFileCompleted;
        Diagnostics.Written += line => { if (_config.DevMode) _diagQueue.Enqueue(line.TrimEnd('\r', '\n')); };

        BuildConnectionsTab();
        BuildBrowseView();
        BuildShareTab();
        BuildTransferViews();

        // The shell: title, status bar and tabs.
        Title = $"FastShare {AppVersion.Text}";
        SetResourceReference(BackgroundProperty, "Content");
        SetResourceReference(ForegroundProperty, "Text");
        StatusBar.SetResourceReference(Border.BackgroundProperty, "Chrome");
        ((StackPanel)StatusBar.Child).Orientation = Orientation.Horizontal;
        // Filled each time it opens.
        StatusBar.ContextMenu = new ContextMenu();
        CancelButton.Content = "Cancel";
        UpdateAvailableButton.Visibility = Visibility.Collapsed;
        ThemeGlyph.Text = Theme.IsDark ? "☀" : "☾";
        ThemeButton.ToolTip = "Light or dark";
        SettingsButton.Content = "Settings";
        ConnectionsTab.Header = "Connections";
        BrowseTab.Header = "Browse";
        ShareTab.Header = "Share";

        _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _uiTimer.Tick += (_, _) => { OnUiTick(); ShutDownIfDone(); };
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _statusTimer.Tick += (_, _) =>
        {
            OnStatusTick();
            // Pings refresh a session every few seconds, so one quiet this long is gone.
            _server.Sessions.ExpireStale(TimeSpan.FromMinutes(10));
            _ = PushDiagnosticsAsync();
        };
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _refreshTimer.Tick += (_, _) => OnRefreshTick();
        _lanTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _lanTimer.Tick += (_, _) => OnLanTick();
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _updateTimer.Tick += (_, _) => OnUpdateTick();
        _uiTimer.Start();
        _statusTimer.Start();
        _refreshTimer.Start();
        _lanTimer.Start();

        ReloadRecent();
        RefreshBlocked();
        RefreshSessions();
        RefreshHistory();
        RefreshBiggest();
        UpdateLifetime();
        ApplyViewScale();
        RebuildCrumbs();
        UpdateButtons();
        UpdateEmptyHint();
        UpdateTransferEmpty();
        UpdateConnectionSummary();
        // HideToTray and OnClosing need the icon from the start when closing goes to the tray.
        if (_config.CloseToTray) CreateTrayIcon();

        _ = StartSharingAsync();
        Loaded += async (_, _) =>
        {
            await RefreshStatusesAsync();
            await CheckForUpdateAsync();
        };
    }

    // Diagnostic lines waiting to go to the PCs this one is connected to, while DevMode is on.
    private readonly System.Collections.Concurrent.ConcurrentQueue<string> _diagQueue = new();

    /// <summary>
    /// In DevMode, hands this PC's diagnostic lines to each PC it is connected to; a host keeps
    /// them only while it allows it, and lines no host takes are dropped.
    /// </summary>
    private async Task PushDiagnosticsAsync()
    {
        if (_devPushing || _diagQueue.IsEmpty) return;
        _devPushing = true;
        var lines = new List<string>();
        while (lines.Count < 1000 && _diagQueue.TryDequeue(out var line)) lines.Add(line);
        foreach (var connection in _connections.Where(c => c.Api is not null).ToList())
            await connection.Api.SendDiagnosticsAsync(lines);
        _devPushing = false;
    }

    /// <summary>Asks the update host, then the website, whether a newer build exists, and offers it in the status bar.</summary>
    private async Task CheckForUpdateAsync()
    {
        var build = await Updater.CheckAsync(_config.UpdateHost, _config.UpdatePort, UpdateFingerprint);
        var offered = build?.Version ?? (await WebUpdate.CheckAsync())?.Version;
        if (offered is null || !Updater.IsNewer(offered)) return;
        _updateOffered = offered;
        UpdateAvailableText.Text = $"Update to v{offered}";
        UpdateAvailableButton.Visibility = Visibility.Visible;
        _updateTimer.Start();
    }

    /// <summary>Installing closes the program, so the offer cannot be taken while a transfer runs.</summary>
    private void OnUpdateTick()
    {
        UpdateAvailableButton.IsEnabled = !IsTransferring;
        UpdateAvailableButton.ToolTip = IsTransferring
            ? $"v{_updateOffered} can be installed once the transfer has finished."
            : $"Install v{_updateOffered}";
    }

    private void OnUpdateAvailableClick(object sender, RoutedEventArgs e)
    {
        var settings = new SettingsWindow(this, _config);
        settings.Loaded += (_, _) => settings.StartUpdate();
        ShowSettings(settings);
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e) => ShowSettings(new SettingsWindow(this, _config));

    /// <summary>Opens the settings, then puts into effect what was saved there.</summary>
    private void ShowSettings(SettingsWindow settings)
    {
        bool excluded = _config.KeepDefenderExcluded;
        if (settings.ShowDialog() != true) return;
        if (_config.CloseToTray) CreateTrayIcon();
        else RemoveTrayIcon();
        _server.DiagnosticsEnabled = _config.DevMode;
        if (_config.KeepDefenderExcluded != excluded)
            _ = ExcludeFromDefenderAsync(_config.KeepDefenderExcluded);
    }

    /// <summary>
    /// Adds the shared folders that Defender still scans to its exclusions, or takes them out
    /// again. Off the UI thread, because it waits on PowerShell and the UAC prompt.
    /// </summary>
    private async Task ExcludeFromDefenderAsync(bool add)
    {
        var folders = _config.Folders.ToList();
        var result = await Task.Run(() => DefenderTune.ChangeExclusions(
            add ? DefenderTune.Uncovered(folders, DefenderTune.TryReadExclusions() ?? []) : folders, add));
        if (result == DefenderTune.AddResult.Cancelled)
            FlashStatus("Microsoft Defender was left as it was");
    }

    private void OnThemeClick(object sender, RoutedEventArgs e)
    {
        Theme.Apply(!Theme.IsDark);
        // The glyph shows what a click switches to.
        ThemeGlyph.Text = Theme.IsDark ? "☀" : "☾";
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => CancelAll();

    /// <summary>With nothing open, leads to where connections are made; otherwise lists them to switch between.</summary>
    private void OnConnectedToClick(object sender, RoutedEventArgs e)
    {
        if (_connections.Count == 0)
        {
            Tabs.SelectedItem = ConnectionsTab;
            return;
        }
        var menu = new ContextMenu { PlacementTarget = StateButton };
        foreach (var connection in _connections)
        {
            var item = new MenuItem { Header = connection.Name, IsChecked = connection == _active };
            item.Click += async (_, _) =>
            {
                Tabs.SelectedItem = BrowseTab;
                await SwitchToAsync(connection);
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>The status bar's right-click: the settings and a way out, as in the tray.</summary>
    private void OnStatusMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var menu = StatusBar.ContextMenu;
        menu.Items.Clear();
        var settings = new MenuItem { Header = "Settings…" };
        settings.Click += OnSettingsClick;
        menu.Items.Add(settings);
        menu.Items.Add(new Separator());
        var quit = new MenuItem { Header = "Quit FastShare" };
        quit.Click += (_, _) => QuitApp();
        menu.Items.Add(quit);
    }

    // ————— what the settings window asks of this one —————

    /// <summary>Whether the PC is shut down once every transfer here has finished.</summary>
    public bool ShutdownWhenDone { get; private set; }

    public void SetShutdownWhenDone(bool on) => ShutdownWhenDone = on;

    /// <summary>A transfer running or waiting in a queue.</summary>
    public bool HasWorkPending => AnyRunning || Lanes.Any(l => l.Queue.Count > 0);

    public bool IsTransferring => TransferInProgress();

    /// <summary>A transfer of ours, or one a peer runs against this PC, that closing would stop.</summary>
    private bool TransferInProgress() => AnyRunning || TrafficMonitor.Active().Count > 0;

    /// <summary>Once the last transfer is done, the PC is told to shut down in a minute and the program closes.</summary>
    private void ShutDownIfDone()
    {
        if (!ShutdownWhenDone || HasWorkPending) return;
        ShutdownWhenDone = false;
        Diagnostics.Log("shutdown", "transfers done; shutting the PC down");
        try { Process.Start(new ProcessStartInfo("shutdown", "/s /t 60") { CreateNoWindow = true, UseShellExecute = false }); }
        catch (Exception ex) { Diagnostics.Log("shutdown", "could not shut the PC down", ex); }
        QuitApp();
    }

    /// <summary>Tests the port again; the result arrives through Reachability.Updated.</summary>
    public async Task RecheckPortAsync()
    {
        // A check already running reports to the same listeners.
        if (_checkingPort) return;
        _checkingPort = true;
        try { await Reachability.CheckAsync(_server.Info?.Host ?? _config.PublicHost ?? "", _config.Port); }
        finally { _checkingPort = false; }
    }

    /// <summary>
    /// Restarts sharing on another port. When the new port cannot be opened, the old one is put
    /// back, the person is told on <paramref name="owner"/>, and the answer is false.
    /// </summary>
    public async Task<bool> ChangePortAsync(int port, Window owner)
    {
        int old = _config.Port;
        if (!_server.IsSharing)
        {
            _config.Port = port;
            _config.Save();
            return true;
        }
        await StopSharingAsync();
        _config.Port = port;
        await StartSharingAsync();
        if (_server.IsSharing) return true;
        _config.Port = old;
        await StartSharingAsync();
        MessageBox.Show(owner, $"Port {port} could not be opened, so sharing carries on at port {old}.",
            "Port not changed", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Asks every peer connected here to measure against this PC, and measures against the PC
    /// browsed here. Returns what was started, for the settings window.
    /// </summary>
    public string StartSpeedTests()
    {
        int asked = _server.Sessions.AskForSpeedTest();
        var host = _active?.Api != null ? _active : _connections.FirstOrDefault(c => c.Api != null);
        if (host != null) _ = RunSpeedTestAsync(host, fromPeer: false);
        if (asked == 0 && host == null) return "Nobody is connected to test with.";
        return host != null
            ? $"Testing against {host.Name}" + (asked > 0 ? $"; {asked:N0} connected PC(s) asked to test too." : ".")
            : $"{asked:N0} connected PC(s) asked to test.";
    }

    // ————— tray —————

    /// <summary>Creates the icon once. A failure leaves it null, and everything goes on without it.</summary>
    private void CreateTrayIcon()
    {
        if (_tray != null) return;
        try { _tray = new TrayIcon(RestoreFromTray, ShowTrayMenu); }
        catch (Exception ex) { Diagnostics.Log("tray", "could not create the tray icon", ex); }
    }

    private void RemoveTrayIcon()
    {
        _tray?.Dispose();
        _tray = null;
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
