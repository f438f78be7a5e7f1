using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace FastShare;

public partial class MainWindow : Window
{
    // One share-back prompt per host at a time, however often its pings repeat the question.
    private readonly HashSet<string> _reversePrompting = new(StringComparer.OrdinalIgnoreCase);

    // The tunnels already seen usable. Only a tunnel new to this set opens its folders by itself,
    // so a peer link closed by hand stays closed while its tunnel lasts.
    private readonly HashSet<PeerTunnel> _tunnelsSeen = [];

    /// <summary>The Share tab's captions, templates and first fill.</summary>
    private void BuildShareTab()
    {
        ShareSpinner.Text = "⟳";
        ShareSpinner.RenderTransformOrigin = new Point(0.5, 0.5);
        NewCodeButton.Content = "New code";
        CopyCodeButton.Content = "Copy code";
        ShareCodeBox.IsReadOnly = true;
        ShareMenuOpen.Header = "Open in Explorer";
        ShareMenuRemove.Header = "Stop sharing this folder";
        AddFolderButton.Content = "Add folder…";
        RemoveFolderButton.Content = "Remove folder";
        RemoveFolderButton.IsEnabled = false;

        SessionEmptyText.Text = "Nobody is connected to you.";
        SessionList.ItemTemplate = TwoLines(nameof(SessionStore.Session.DisplayName), "Permissions.Summary");
        SessionMenuConnect.Header = "Connect back";
        SessionMenuRename.Header = "Rename…";
        SessionMenuDisconnect.Header = "Disconnect";
        PeerDownload.Content = "Download files";
        PeerSend.Content = "Send files";
        PeerModify.Content = "Modify files";
        PeerDelete.Content = "Delete files";
        PeerAutoApprove.Content = "Accept future connections from this computer";
        // One box per shared folder; ticking one changes the grant like the four boxes above.
        var folder = new FrameworkElementFactory(typeof(CheckBox));
        folder.SetBinding(ContentControl.ContentProperty, new Binding(nameof(ShareChoice.Name)));
        folder.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(ShareChoice.IsSelected)) { Mode = BindingMode.TwoWay });
        folder.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnPeerPermissionChanged));
        PeerFolders.ItemTemplate = new DataTemplate { VisualTree = folder };
        SessionEditor.Visibility = Visibility.Collapsed;

        FolderRuleList.ItemTemplate = TwoLines(nameof(FolderRuleRow.Name), nameof(FolderRuleRow.Summary));
        RemoveFolderRuleButton.Content = "Remove rule";
        RemoveFolderRuleButton.IsEnabled = false;
        RuleDownload.Content = "Download";
        RuleSend.Content = "Upload";
        RuleModify.Content = "Modify";
        RuleDelete.Content = "Delete";
        FolderRuleEditor.Visibility = Visibility.Collapsed;

        RefreshShares();
        UpdateShareState();
    }

    /// <summary>A list row of two lines: the name, and under it what applies to it.</summary>
    private static DataTemplate TwoLines(string name, string detail)
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        var first = new FrameworkElementFactory(typeof(TextBlock));
        first.SetBinding(TextBlock.TextProperty, new Binding(name));
        var second = new FrameworkElementFactory(typeof(TextBlock));
        second.SetBinding(TextBlock.TextProperty, new Binding(detail));
        second.SetResourceReference(TextBlock.ForegroundProperty, "Subtle");
        panel.AppendChild(first);
        panel.AppendChild(second);
        return new DataTemplate { VisualTree = panel };
    }

    // ————— sharing on and off —————

    private async void OnShareToggleClick(object sender, RoutedEventArgs e)
    {
        if (_server.IsSharing) await StopSharingAsync();
        else await StartSharingAsync();
    }

    /// <summary>
    /// Starts the server on the configured port, then the LAN responder and the port check. A
    /// failure leaves sharing off and says why on the Share tab; callers read IsSharing.
    /// </summary>
    private async Task StartSharingAsync()
    {
        ShowShareBusy("Starting…");
        try
        {
            await _server.StartAsync(_config);
        }
        catch (Exception ex)
        {
            Diagnostics.Log("share", $"could not start sharing on port {_config.Port}", ex);
            ShowShareBusy(null);
            ShareStatusText.Text = $"Could not start sharing: {ex.Message}";
            return;
        }
        StartLanResponder();
        _ = RecheckPortAsync();
        ActivityLog.Note(TransferDirection.Upload, $"Sharing on port {_config.Port}", LogKind.Network);
        ShowShareBusy(null);
    }

    /// <summary>Stops answering LAN searches, then stops the server, which ends every session first.</summary>
    private async Task StopSharingAsync()
    {
        ShowShareBusy("Stopping…");
        StopLanResponder();
        await _server.StopAsync();
        ActivityLog.Note(TransferDirection.Upload, "Sharing off", LogKind.Network);
        ShowShareBusy(null);
    }

    /// <summary>Answers LAN searches for this PC's code while it shares; restarted when the port changes.</summary>
    private void StartLanResponder()
    {
        if (_lanResponder is not null && _lanResponderPort == _config.Port) return;
        StopLanResponder();
        _lanResponder = LanDiscovery.StartResponder(() => _server.Code,
            () => string.IsNullOrWhiteSpace(_config.Username) ? Environment.MachineName : _config.Username);
        _lanResponderPort = _config.Port;
    }

    private void StopLanResponder()
    {
        _lanResponder?.Dispose();
        _lanResponder = null;
        _lanResponderPort = 0;
    }

    /// <summary>The toggle turns into a spinner saying what it is doing; null turns it back into the state.</summary>
    private void ShowShareBusy(string? doing)
    {
        ShareToggleButton.IsEnabled = doing is null;
        ShareSpinner.Visibility = doing is null ? Visibility.Collapsed : Visibility.Visible;
        ShareSpin.BeginAnimation(RotateTransform.AngleProperty, doing is null ? null
            : new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
        if (doing is null) UpdateShareState();
        else ShareOnOffText.Text = doing;
    }

    private void UpdateShareState()
    {
        bool on = _server.IsSharing;
        ShareOnOffText.Text = on ? "Sharing is on" : "Sharing is off";
        ShareOnOffText.Foreground = on ? ShareOnBrush : ShareOffBrush;
        ShareStatusText.Text = on ? "Give your code to whoever should connect." : "Turn sharing on to let others connect.";
        SharePortText.Text = on ? $"Port {_server.Info!.Port}" : "";
        ShareCodeBox.Text = _server.Code ?? "";
        NewCodeButton.IsEnabled = on;
        CopyCodeButton.IsEnabled = on;
    }

    // ————— the code —————

    /// <summary>
    /// A new secret changes the code's tail: the old code stops working for new sign-ins, and those
    /// signed in stay.
    /// </summary>
    private void OnNewCodeClick(object sender, RoutedEventArgs e)
    {
        // No 0, 1, O, I or L, so nothing in it reads two ways.
        _config.CodeSecret = RandomNumberGenerator.GetString("23456789ABCDEFGHJKMNPQRSTVWXYZ", 4);
        _config.Save();
        _server.Recode(_config);
        UpdateShareState();
        ActivityLog.Note(TransferDirection.Upload, $"New code: {_server.Code}", LogKind.Network);
    }

    private void OnCopyCodeClick(object sender, RoutedEventArgs e) => CopyToClipboard(_server.Code);

    // ————— shared folders —————

    private void OnShareSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        RemoveFolderButton.IsEnabled = ShareList.SelectedItem is not null;

    private void OnShareMenuOpened(object sender, RoutedEventArgs e)
    {
        ShareMenuOpen.IsEnabled = ShareList.SelectedItem is not null;
        ShareMenuRemove.IsEnabled = ShareList.SelectedItem is not null;
    }

    private void OnOpenShareInExplorerClick(object sender, RoutedEventArgs e)
    {
        if (ShareList.SelectedItem is not string folder) return;
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open the folder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnAddFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Share folders", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var folder in dialog.FolderNames)
            if (!_config.Folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                _config.Folders.Add(folder);
        ApplyShares();
        // Kept excluded: the new folders join Defender's exclusions.
        if (_config.KeepDefenderExcluded) _ = ExcludeFromDefenderAsync(true);
    }

    private void OnRemoveFolderClick(object sender, RoutedEventArgs e)
    {
        if (ShareList.SelectedItem is not string folder) return;
        _config.Folders.Remove(folder);
        ApplyShares();
    }

    /// <summary>Saves the folders and rules and hands them to the server, which serves them from the next request.</summary>
    private void ApplyShares()
    {
        _config.Save();
        _server.UpdateShares(_config.Folders, _config.FolderRules);
        RefreshShares();
        // This PC's own shares, when open, follow as a peer's follow its pings.
        if (_connections.FirstOrDefault(c => c.Kind == ConnectionKind.Local) is { } local)
            _ = ApplyShareListAsync(local, [.. new ShareSet(_config.Folders, null).Names]);
    }

    private void RefreshShares()
    {
        ShareList.ItemsSource = _config.Folders.ToList();
        RefreshFolderRules((FolderRuleList.SelectedItem as FolderRuleRow)?.Path);
    }

    // ————— connected peers —————

    /// <summary>Raised on the server's threads whenever a session comes, goes or changes rights.</summary>
    private void OnSessionsChanged()
    {
        OnSessionsChangedQuiet();
        Dispatcher.BeginInvoke(() =>
        {
            RefreshSessions();
            MarkConnectedRowsOnline();
            UpdateButtons();
            // A reverse session that went or lost its rights takes its tunnel with it.
            SyncShareBack();
        });
    }

    /// <summary>The peers signed in here, keeping the one selected; loopback sessions are this PC itself.</summary>
    private void RefreshSessions()
    {
        string? selected = (SessionList.SelectedItem as SessionStore.Session)?.PeerId;
        var sessions = _server.Sessions.Active.Where(s => !s.IsLoopback)
            .OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var session in sessions) session.Nickname = NicknameOf(session.PeerId);
        SessionList.ItemsSource = sessions;
        SessionList.SelectedItem = sessions.FirstOrDefault(s => s.PeerId == selected);
        SessionEmptyText.Visibility = sessions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>A session that ends takes its transfers with it, so their rows stop rather than wait out the sweep.</summary>
    private void OnSessionEnded(SessionStore.Session session)
    {
        TrafficMonitor.Interrupt(session.PeerId, "they were disconnected");
        if (!session.IsLoopback)
            ActivityLog.Note(TransferDirection.Upload, $"{session.DisplayName} disconnected", LogKind.Network);
    }

    private void OnSessionListClick(object sender, MouseButtonEventArgs e)
    {
        // Clicking empty space clears the selection, which also closes the editor.
        if (!IsOverListRow(e)) SessionList.UnselectAll();
    }

    private void OnSessionRightDown(object sender, MouseButtonEventArgs e) => SelectRowUnder(SessionList, e);

    /// <summary>The row right-clicked becomes the selection, so what follows acts on it.</summary>
    private static void SelectRowUnder(Selector list, MouseButtonEventArgs e)
    {
        if (WpfHelpers.FindListBoxItem(e.OriginalSource as DependencyObject) is { } item)
            list.SelectedItem = item.DataContext;
        e.Handled = true;
    }

    private void OnSessionMenuOpened(object sender, RoutedEventArgs e)
    {
        var session = SessionList.SelectedItem as SessionStore.Session;
        // Their own session towards us is what a share-back rides; a reverse one already is one.
        SessionMenuConnect.IsEnabled = session is { IsReverse: false };
        SessionMenuFavorite.IsEnabled = session is not null;
        SessionMenuRename.IsEnabled = session is not null;
        SessionMenuDisconnect.IsEnabled = session is not null;
        SessionMenuFavorite.Header = IsFavorite(session?.PeerId) ? "Remove from favorites" : "Add to favorites";
    }

    private void OnSessionFavoriteClick(object sender, RoutedEventArgs e)
    {
        if (SessionList.SelectedItem is SessionStore.Session session) ToggleFavorite(session.PeerId);
    }

    /// <summary>Ends the session; unlike Kick they may sign in again with the code.</summary>
    private void OnDisconnectSessionClick(object sender, RoutedEventArgs e)
    {
        if (SessionList.SelectedItem is not SessionStore.Session session) return;
        if (MessageBox.Show(this,
                $"Disconnect {session.DisplayName}?\r\n\r\nThey lose access now. They can connect again with your code.",
                "Disconnect", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // Their tunnel goes with a session they opened (ShareServer); a reverse one stops its
        // share-back through SyncShareBack.
        _server.Sessions.Revoke(session.PeerId);
    }

    /// <summary>Shows what the selected peer may do, written into the boxes without granting anything.</summary>
    private void OnSessionSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SessionList.SelectedItem is not SessionStore.Session session)
        {
            SessionEditor.Visibility = Visibility.Collapsed;
            return;
        }
        _suppressPeerWrite = true;
        try
        {
            var granted = session.Permissions;
            SessionEditorName.Text = session.DisplayName;
            PeerDownload.IsChecked = granted.Download;
            PeerSend.IsChecked = granted.Send;
            PeerModify.IsChecked = granted.Modify;
            PeerDelete.IsChecked = granted.Delete;
            PeerAutoApprove.IsChecked = KnownPeerOf(session.PeerId)?.AutoApprove == true;
            // Null shares means every folder.
            PeerFolders.ItemsSource = LocalShares.Names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => new ShareChoice { Name = n, IsSelected = granted.Shares is null || granted.Shares.Contains(n, StringComparer.OrdinalIgnoreCase) })
                .ToList();
            SessionEditorStatus.Text = granted.Summary;
        }
        finally { _suppressPeerWrite = false; }
        SessionEditor.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The boxes become the peer's grant at once (their next request and ping see it) and are
    /// remembered for the next time they connect.
    /// </summary>
    private void OnPeerPermissionChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressPeerWrite || SessionList.SelectedItem is not SessionStore.Session session) return;
        var choices = (List<ShareChoice>)PeerFolders.ItemsSource;
        var picked = choices.Where(c => c.IsSelected).Select(c => c.Name).ToList();
        var before = session.Permissions;
        // Every folder ticked is recorded as null, so folders shared later are included too.
        var granted = new Permissions(PeerDownload.IsChecked == true, PeerSend.IsChecked == true, PeerDelete.IsChecked == true,
            picked.Count == choices.Count ? null : picked, PeerModify.IsChecked == true);
        if (!_server.Sessions.UpdatePermissions(session.PeerId, granted))
        {
            SessionEditorStatus.Text = "They are no longer connected.";
            return;
        }
        Know(session.PeerId, session.Username).Remember(granted);
        _config.Save();
        SessionEditorStatus.Text = granted.Summary;
        ActivityLog.Note(TransferDirection.Upload,
            $"{session.DisplayName}: permission change: {DescribePermissions(before, granted)}", LogKind.Network);
    }

    private void OnPeerAutoApproveChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressPeerWrite || SessionList.SelectedItem is not SessionStore.Session session) return;
        var known = Know(session.PeerId, session.Username);
        known.AutoApprove = PeerAutoApprove.IsChecked == true;
        _config.Save();
        SessionEditorStatus.Text = known.AutoApprove
            ? $"{session.DisplayName} will be let in without asking, with these permissions."
            : $"You will be asked each time {session.DisplayName} connects.";
    }

    /// <summary>The saved record of a peer, made when there is none yet.</summary>
    private KnownPeer Know(string peerId, string username)
    {
        var known = KnownPeerOf(peerId);
        if (known is null) _config.Known.Add(known = new KnownPeer { PeerId = peerId, Username = username });
        return known;
    }

    /// <summary>What this PC last let a peer do, the suggestion for its next request.</summary>
    private Permissions? RememberedFor(string peerId) => KnownPeerOf(peerId)?.ToPermissions();

    /// <summary>Keeps what a host was granted when we shared back to it, for the next time it asks.</summary>
    private void RememberReverse(string peerId, string name, Permissions granted)
    {
        Know(peerId, name).Remember(granted);
        _config.Save();
    }

    /// <summary>Our folders as a host we share back to sees them: the rules kept, narrowed to the folders it was granted.</summary>
    private ShareSet ReverseSharesFor(string peerId) =>
        new ShareSet(_config.Folders, _config.FolderRules).Restrict(_server.Sessions.ReversePermissions(peerId)?.Shares);

    // ————— approvals —————

    /// <summary>Raised on a server thread; the dialogs are shown one at a time on the window's.</summary>
    private void OnApprovalNeeded(SessionStore.PendingApproval pending) => Dispatcher.BeginInvoke(async () =>
    {
        // A second asker waits its turn, and is let go if it gave up meanwhile.
        while (_approvalShowing) await Task.Delay(250);
        if (!_server.Sessions.IsPending(pending.RequestId)) return;
        _approvalShowing = true;
        try { AnswerApproval(pending); }
        finally { _approvalShowing = false; }
    });

    private void AnswerApproval(SessionStore.PendingApproval pending)
    {
        string name = DisplayNameOf(pending.PeerId, pending.Username);
        // The dialog closes by itself once the request lapses or the asker gives up.
        var dialog = new ApprovalDialog(pending, NicknameOf(pending.PeerId), () => _server.Sessions.IsPending(pending.RequestId))
        {
            AutoApproveSuggested = KnownPeerOf(pending.PeerId)?.AutoApprove ?? false
        };
        TrayIcon.FlashTaskbar(this);
        NotifyIfAway(("Connection request", $"{name} wants to connect to you."));
        dialog.ShowDialog();
        if (dialog.Withdrawn) return;

        switch (dialog.Decision)
        {
            case ApprovalDecision.Accept:
                if (!_server.Sessions.Approve(pending.RequestId, dialog.Granted)) return;
                var known = Know(pending.PeerId, pending.Username);
                known.Remember(dialog.Granted);
                known.AutoApprove = dialog.AutoApprove;
                // The first key a peer proves is the one it is known by; a different one later
                // shows as a mismatch.
                known.PublicKey ??= pending.PublicKey;
                _config.Save();
                RememberInbound(pending.PeerId, pending.Username, pending.RemoteAddress, pending.Os);
                ActivityLog.Note(TransferDirection.Upload, $"{name} connected — {dialog.Granted.Summary}", LogKind.Network);
                break;
            case ApprovalDecision.Block:
                if (!_config.Blocked.Any(b => string.Equals(b.PeerId, pending.PeerId, StringComparison.OrdinalIgnoreCase)))
                {
                    _config.Blocked.Add(new BlockedPeer { PeerId = pending.PeerId, Username = pending.Username, BlockedUtc = DateTime.UtcNow });
                    _config.Save();
                }
                _server.Sessions.Deny(pending.RequestId, true, "blocked");
                RefreshBlocked();
                ActivityLog.Note(TransferDirection.Upload, $"Blocked {name}", LogKind.Network);
                break;
            default:
                // Kick: turned away until FastShare restarts.
                _server.Sessions.Deny(pending.RequestId, true);
                ActivityLog.Note(TransferDirection.Upload, $"Turned {name} away", LogKind.Network);
                break;
        }
    }

    /// <summary>A remembered peer let in without asking; raised on a server thread.</summary>
    private void OnAutoApproved(SessionStore.PendingApproval pending) => Dispatcher.BeginInvoke(() =>
    {
        RememberInbound(pending.PeerId, pending.Username, pending.RemoteAddress, pending.Os);
        ActivityLog.Note(TransferDirection.Upload,
            $"{DisplayNameOf(pending.PeerId, pending.Username)} connected (allowed without asking)", LogKind.Network);
    });

    /// <summary>Nobody answered in time; the open dialog has closed itself.</summary>
    private void OnPendingExpired(SessionStore.PendingApproval pending) =>
        ActivityLog.Note(TransferDirection.Upload, $"{pending.Username}'s request to connect was not answered in time", LogKind.Network);

    // ————— share-back, the asking side —————

    /// <summary>
    /// Raised on a server thread as tunnels gain and lose sockets. A peer that has just started
    /// sharing back has its folders opened; a link whose tunnel has gone is closed.
    /// </summary>
    private void OnTunnelsChanged() => Dispatcher.BeginInvoke(async () =>
    {
        var usable = _server.Tunnels.Usable;
        foreach (var gone in _connections.Where(c => c.Peer is { } t && !usable.Contains(t)).ToList())
        {
            ActivityLog.Note(TransferDirection.Download, $"{gone.Name} stopped sharing back", LogKind.Network);
            CloseConnection(gone);
        }
        _tunnelsSeen.IntersectWith(usable);
        foreach (var tunnel in usable.Where(_tunnelsSeen.Add).ToList())
            if (!_connections.Any(c => c.Id == "peer:" + tunnel.PeerId))
                await BrowsePeerAsync(tunnel, switchTo: _active is null);
        UpdateButtons();
        UpdateConnectionSummary();
    });

    /// <summary>Opens a peer's folders over the tunnel they opened to us.</summary>
    private Task BrowsePeerAsync(PeerTunnel tunnel, bool switchTo) =>
        OpenConnectionAsync(new Connection
        {
            Id = "peer:" + tunnel.PeerId,
            Kind = ConnectionKind.Peer,
            Source = tunnel,
            Name = DisplayNameOf(tunnel.PeerId, tunnel.Username),
        }, switchTo);

    // ————— folder rules —————

    /// <summary>One row per shared folder, each followed by the rules on folders inside it.</summary>
    private void RefreshFolderRules(string? select)
    {
        var rows = new List<FolderRuleRow>();
        foreach (var share in _config.Folders.Select(FolderRule.Normalise))
        {
            rows.Add(new FolderRuleRow { Name = Path.GetFileName(share) is { Length: > 0 } n ? n : share, Path = share, IsShare = true, Rule = RuleAt(share) });
            foreach (var rule in _config.FolderRules.Where(r => IsInsideFolder(share, FolderRule.Normalise(r.Path))))
                rows.Add(new FolderRuleRow { Name = "    " + Path.GetRelativePath(share, rule.Path), Path = FolderRule.Normalise(rule.Path), Rule = rule });
        }
        FolderRuleList.ItemsSource = rows;
        FolderRuleList.SelectedItem = rows.FirstOrDefault(r => string.Equals(r.Path, select, StringComparison.OrdinalIgnoreCase));
    }

    private FolderRule? RuleAt(string path) =>
        _config.FolderRules.FirstOrDefault(r => string.Equals(FolderRule.Normalise(r.Path), path, StringComparison.OrdinalIgnoreCase));

    private static bool IsInsideFolder(string folder, string path) =>
        path.StartsWith(Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private void OnFolderRuleListClick(object sender, MouseButtonEventArgs e)
    {
        if (!IsOverListRow(e)) FolderRuleList.UnselectAll();
    }

    private void OnFolderRuleRightDown(object sender, MouseButtonEventArgs e) => SelectRowUnder(FolderRuleList, e);

    private void OnFolderRuleSelected(object sender, SelectionChangedEventArgs e)
    {
        var row = FolderRuleList.SelectedItem as FolderRuleRow;
        // A shared folder's own row stays; clearing its limits is ticking every box.
        RemoveFolderRuleButton.IsEnabled = row is { IsShare: false, Rule: not null };
        if (row is null)
        {
            FolderRuleEditor.Visibility = Visibility.Collapsed;
            return;
        }
        _suppressRuleWrite = true;
        try
        {
            RuleDownload.IsChecked = row.Rule?.Download ?? true;
            RuleSend.IsChecked = row.Rule?.Send ?? true;
            RuleModify.IsChecked = row.Rule?.Modify ?? true;
            RuleDelete.IsChecked = row.Rule?.Delete ?? true;
        }
        finally { _suppressRuleWrite = false; }
        FolderRuleName.Text = row.Path;
        FolderRuleStatus.Text = row.Summary;
        FolderRuleEditor.Visibility = Visibility.Visible;
    }

    /// <summary>Picks a folder inside a shared one and gives it a rule that withholds nothing yet.</summary>
    private void OnAddFolderRuleClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "A folder inside one you share" };
        if (FolderRuleList.SelectedItem is FolderRuleRow selected) dialog.InitialDirectory = selected.Path;
        if (dialog.ShowDialog(this) != true) return;
        string path = FolderRule.Normalise(dialog.FolderName);
        if (!_config.Folders.Select(FolderRule.Normalise).Any(share =>
                string.Equals(share, path, StringComparison.OrdinalIgnoreCase) || IsInsideFolder(share, path)))
        {
            MessageBox.Show(this, "That folder is not inside a folder you share.", "Not shared",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A shared folder already has its row, and a folder with a rule is only selected.
        if (RuleAt(path) is null && !_config.Folders.Any(f => string.Equals(FolderRule.Normalise(f), path, StringComparison.OrdinalIgnoreCase)))
        {
            _config.FolderRules.Add(new FolderRule { Path = path });
            _config.Save();
        }
        RefreshFolderRules(path);
    }

    private void OnRemoveFolderRuleClick(object sender, RoutedEventArgs e)
    {
        if (FolderRuleList.SelectedItem is not FolderRuleRow { IsShare: false, Rule: { } rule }) return;
        _config.FolderRules.Remove(rule);
        ApplyShares();
    }

    /// <summary>The four boxes become the folder's rule, in force from the next request.</summary>
    private void OnFolderRuleChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressRuleWrite || FolderRuleList.SelectedItem is not FolderRuleRow row) return;
        var rule = row.Rule;
        if (rule is null) _config.FolderRules.Add(rule = new FolderRule { Path = row.Path });
        rule.Download = RuleDownload.IsChecked == true;
        rule.Send = RuleSend.IsChecked == true;
        rule.Modify = RuleModify.IsChecked == true;
        rule.Delete = RuleDelete.IsChecked == true;
        ApplyShares();
    }
}
