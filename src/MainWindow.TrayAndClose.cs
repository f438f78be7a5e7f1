namespace FastShare;

public partial class MainWindow : Window
{
    /// <summary>Right-click → Quit: closes for real instead of hiding to the tray.</summary>
    public void QuitApp()
    {
        _quitRequested = true;
        Close();
    }

    /// <summary>Right-clicking the tray icon offers a way back to the window and a way out.</summary>
    private void ShowTrayMenu()
    {
        var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        var open = new MenuItem { Header = "Open FastShare", FontWeight = FontWeights.SemiBold };
        open.Click += (_, _) => RestoreFromTray();
        menu.Items.Add(open);
        menu.Items.Add(new Separator());
        var quit = new MenuItem { Header = "Quit FastShare" };
        // The window is shown first so that a transfer confirmation has a visible owner window.
        quit.Click += (_, _) => { RestoreFromTray(); QuitApp(); };
        menu.Items.Add(quit);
        menu.IsOpen = true;
    }

    // ————— system tray —————

    /// <summary>Putting the window away leaves everything running behind it. The first time,
    /// the tray says so and how to get back or quit.</summary>
    private void HideToTray()
    {
        Hide();
        // The notice is shown only once per run. Without an icon, the flag stays unset so a later
        // hide can still show it.
        if (_toldAboutTray || _tray == null) return;
        _toldAboutTray = true;
        _tray.Notify("FastShare is still running",
            _server.IsSharing
                ? "Still sharing. Right-click the icon and choose Quit to close it completely."
                : "Click the icon to bring it back, or right-click it to quit.",
            balloon: false);
    }

    /// <summary>Bring the window back to the front.</summary>
    private void RestoreFromTray()
    {
        Show();
        // Show() alone does not restore a minimised window.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Shows a notification only when the person isn't looking at the window; while it
    /// is active, visible and not minimised, this does nothing.</summary>
    private void NotifyIfAway((string Title, string Text) message)
    {
        if (IsActive && IsVisible && WindowState != WindowState.Minimized) return;
        Notify(message.Title, message.Text);
    }

    /// <summary>Show a notification from the tray icon and log it, also when there is no tray
    /// icon to show it. Without close-to-tray, the icon is taken down again a minute after the
    /// last notification.</summary>
    private void Notify(string title, string text)
    {
        CreateTrayIcon();
        Diagnostics.Log("notify", $"{title}: {text}" + (_tray == null ? " (no tray icon)" : ""));
        if (_tray == null) return;
        _tray.Notify(title, text, balloon: false);
        _notificationsShowing++;
        // With close-to-tray on, the tray holds the icon for the whole run.
        if (_config.CloseToTray) return;
        if (_trayFallback == null)
        {
            _trayFallback = new() { Interval = TimeSpan.FromSeconds(60) };
            // The setting is checked again because close-to-tray may have been turned on during
            // the minute.
            _trayFallback.Tick += (_, _) => { if (!_config.CloseToTray) RemoveTrayIcon(); };
        }
        // Restarting the timer makes the minute count from the latest notification.
        _trayFallback.Stop();
        _trayFallback.Start();
    }
    // ————— closing —————

    /// <summary>With close-to-tray on, closing only hides the window unless Quit was chosen.
    /// Otherwise a running transfer has to be confirmed first; then every host is left and every
    /// session ended before the window really closes, so the other side doesn't have to wait out
    /// a heartbeat timeout.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // a second pass that an async close re-enters when it calls Close() agreeing — the
        // window is already on its way out, and none of the logic below wants to run again
        if (_shutdownDone) { base.OnClosing(e); return; }
        // Cancelling first keeps the window open on every path below; only the final pass, after
        // _shutdownDone is set, lets it close.
        e.Cancel = true;
        if (_shuttingDown) return; // the farewell is already on its way; the window stays
        if (_config.CloseToTray && _tray != null && !_quitRequested)
        { HideToTray(); return; }
        // Cleared so that declining the transfer prompt leaves close-to-tray working: the next
        // close hides the window again instead of quitting.
        _quitRequested = false;
        if (TransferInProgress() && MessageBox.Show(this,
                "A transfer is currently in progress.\n\nIf you close FastShare now it stops. What already arrived is kept, and next time you connect to them you will be asked whether to resume it.\n\nClose anyway?",
                "Transfer in progress", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        _quitRequested = true;
        // The window stays up, disabled, until the farewell and the stopping have finished.
        _shuttingDown = true;
        // Not awaited, because OnClosing cannot wait. The method ends by calling Close() itself,
        // and its own catch logs any failure.
        ShutDownThenCloseAsync();
    }

    /// <summary>Stops all transfers, leaves every host, ends every session and tunnel, stops the
    /// server and saves, each with a time limit, then closes the window for real.</summary>
    private async Task ShutDownThenCloseAsync()
    {
        IsEnabled = false;
        Title = $"FastShare {AppVersion.Text} — closing…";
        try
        {
            foreach (var lane in Lanes) lane.Queue.Clear();
            _pausingForClose = true;
            CancelAll();
            // Gives running transfers at most 50 × 100 ms = 5 s to stop before the hosts are left.
            for (var waited = 0; AnyRunning && waited < 50; waited++)
                await Task.Delay(100);

            // Each farewell starts on the thread pool, so a slow host doesn't delay the others or
            // the UI thread.
            var farewells = _connections
                .Where(c => c.Api != null)
                .Select(c => Task.Run(() => c.Api!.LeaveAsync("closed")))
                .ToList();
            Diagnostics.Log("close", $"closing: leaving {farewells.Count} host(s), ending {_server.Sessions.Active.Count} session(s) with 'closed'");
            _server.Sessions.RevokeAll("closed");
            _server.Tunnels.DropAll();
            var tunnel = _tunnel;
            if (tunnel != null)
            {
                // The field is cleared, and the local copy stays in the lambda for disposal.
                _tunnel = null;
                farewells.Add(Task.Run(async () => await tunnel.DisposeAsync()));
            }
            // The farewells and the tunnel disposal get 3 s together; whatever hasn't finished is
            // left behind.
            await Task.WhenAny(Task.WhenAll(farewells), Task.Delay(TimeSpan.FromSeconds(3)));
            await Task.Delay(300);
            // a server that doesn't stop in time doesn't hold up the exit
            try { await _server.StopAsync().WaitAsync(TimeSpan.FromSeconds(4)); } catch { }
            CommitLifetime();
            _config.Save();
        }
        catch (Exception ex)
        {
            Diagnostics.Log("close", "shutdown did not finish cleanly", ex);
        }
        _tray?.Dispose();
        _tray = null;
        // Set before Close() so OnClosing takes the first branch and closes without running the
        // shutdown again.
        _shutdownDone = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        ActivityLog.Appended -= OnActivityAppended;
        _server.Sessions.Changed -= OnSessionsChanged;
        _server.Tunnels.Changed -= OnTunnelsChanged;
        _uiTimer?.Stop();
        _refreshTimer?.Stop();
        _statusTimer?.Stop();
        _pingTimer?.Stop();
        _lanTimer?.Stop();
        _updateTimer?.Stop();
        StopLanResponder();
        CancelAll();
        foreach (var connection in _connections.ToList())
        {
            connection.Watch?.Cancel();
            connection.Api?.Dispose();
        }
        _tray?.Dispose();
        base.OnClosed(e);
    }
}
