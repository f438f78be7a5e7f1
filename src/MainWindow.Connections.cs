using System.Collections.ObjectModel;
using System.Windows.Data;

namespace FastShare;

/// <summary>
/// The Connections tab — saved PCs, favourites, the PCs on this network and the blocked list — and
/// the life of each open connection: opening, switching, its pings and closing.
/// </summary>
public partial class MainWindow
{
    // Every open connection, in the order they were opened; the sidebar shows them in this order.
    private readonly List<Connection> _connections = [];

    private readonly ObservableCollection<ConnectionRow> _recent = [];
    private readonly ObservableCollection<FavoriteRow> _favorites = [];

    // "host:port" of every saved PC being probed right now, so one is never probed twice at once.
    private readonly HashSet<string> _probingHosts = new(StringComparer.OrdinalIgnoreCase);

    // Ids of the dropped connections that are trying to come back by themselves.
    private readonly HashSet<string> _reconnecting = [];

    // The status text a flash put up, cleared only while it is still the one showing.
    private string? _flashText;

    /// <summary>The captions, lists and templates of the Connections tab.</summary>
    private void BuildConnectionsTab()
    {
        ConnectButton.Content = "Connect";
        CodeBox.ToolTip = "Their code or address. Leave it empty to browse your own shared folders.";
        RefreshButton.Content = "Refresh";
        ForgetButton.Content = "Forget";
        ForgetButton.IsEnabled = false;
        SearchBox.ToolTip = "Search saved PCs";
        RecentMenuConnect.Header = "Connect";
        RecentMenuFavorite.Header = "Add to favorites";
        RecentMenuRename.Header = "Rename…";
        RecentMenuForget.Header = "Forget";
        RecentList.ItemsSource = _recent;
        RecentList.ItemTemplate = StateTemplate(nameof(ConnectionRow.DisplayName));

        FavoritesEmpty.Text = "No favorites yet. Right-click a saved PC to add it.";
        FavoriteMenuConnect.Header = "Connect";
        FavoriteMenuRemove.Header = "Remove from favorites";
        FavoritesList.ItemsSource = _favorites;
        FavoritesList.ItemTemplate = StateTemplate(nameof(FavoriteRow.Name));

        LanEmpty.Text = "Looking for PCs on this network…";
        LanList.DisplayMemberPath = nameof(LanDiscovery.Found.Name);
        ((MenuItem)LanList.ContextMenu.Items[0]).Header = "Connect";

        BlockedEmpty.Text = "Nobody is blocked.";
        BlockedPeersList.DisplayMemberPath = nameof(BlockedPeer.Username);
        ((MenuItem)BlockedPeersList.ContextMenu.Items[0]).Header = "Unblock";
        UnblockPeerButton.Content = "Unblock";
    }

    /// <summary>A list row: a dot coloured by the row's State, then its name.</summary>
    private static DataTemplate StateTemplate(string nameProperty)
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var dot = new FrameworkElementFactory(typeof(TextBlock), "Dot");
        dot.SetValue(TextBlock.TextProperty, "● ");
        dot.SetResourceReference(TextBlock.ForegroundProperty, "Idle");
        panel.AppendChild(dot);
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameProperty));
        panel.AppendChild(name);

        var template = new DataTemplate { VisualTree = panel };
        foreach (var (state, brush) in new[] { (ConnectionState.Online, "Good"), (ConnectionState.Unreachable, "Bad") })
            template.Triggers.Add(new DataTrigger
            {
                Binding = new Binding(nameof(ConnectionRow.State)),
                Value = state,
                Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(brush), "Dot") },
            });
        return template;
    }

    /// <summary>Keeps the status bar current, and the saved PCs' colours while they are on screen.</summary>
    private void OnStatusTick()
    {
        UpdateConnectionSummary();
        if (ConnectionsTab.IsSelected && IsVisible) _ = ProbeRecentAsync();
    }

    // ───────────────────────────── the saved PCs ─────────────────────────────

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => ReloadRecent();

    /// <summary>Every saved PC this program is connected to, or that is connected to it, shows as online.</summary>
    private void MarkConnectedRowsOnline()
    {
        var live = WhoIsLive();
        foreach (var row in _recent.Where(r => live.Has(r.Model.PeerId, r.Model.Host, r.Model.Port)))
            row.State = ConnectionState.Online;
    }

    /// <summary>A favourite takes the colour of its saved entries; online wins when there are several.</summary>
    private void RefreshFavoriteStates()
    {
        foreach (var favorite in _favorites)
            favorite.State = _recent.Where(r => string.Equals(r.Model.PeerId, favorite.PeerId, StringComparison.OrdinalIgnoreCase))
                                    .Select(r => r.State)
                                    .OrderBy(s => s == ConnectionState.Online ? 0 : s == ConnectionState.Unreachable ? 1 : 2)
                                    .FirstOrDefault();
    }

    /// <summary>Everyone connected either way: sessions to us, their tunnels, and the connections we opened.</summary>
    private IEnumerable<string> ConnectedPeerIds() =>
        _server.Sessions.Active.Where(s => !s.IsLoopback).Select(s => s.PeerId)
            .Concat(_server.Tunnels.Usable.Select(t => t.PeerId))
            .Concat(_connections.Select(PeerIdOf).OfType<string>());

    // ───────────────────────────── names ─────────────────────────────

    private KnownPeer? KnownPeerOf(string? peerId) =>
        _config.Known.FirstOrDefault(k => string.Equals(k.PeerId, peerId, StringComparison.OrdinalIgnoreCase));

    /// <summary>The name the user gave this peer, or null for none.</summary>
    private string? NicknameOf(string? peerId) =>
        KnownPeerOf(peerId)?.Nickname is { } nickname && !string.IsNullOrWhiteSpace(nickname) ? nickname : null;

    private string DisplayNameOf(string? peerId, string fallback) => NicknameOf(peerId) ?? fallback;

    /// <summary>Names a peer by its identity, so the name follows it to every list; a blank name
    /// goes back to the one the peer announces.</summary>
    private void SetNickname(string peerId, string username, string? nickname)
    {
        var known = KnownPeerOf(peerId);
        if (known is null)
        {
            known = new KnownPeer { PeerId = peerId, Username = username };
            _config.Known.Add(known);
        }
        known.Nickname = string.IsNullOrWhiteSpace(nickname) ? null : nickname.Trim();
        // Its saved entries carry the same name, as a rename in the Recent list does.
        foreach (var saved in _config.Recent.Where(r => string.Equals(r.PeerId, peerId, StringComparison.OrdinalIgnoreCase)))
            saved.Name = known.Nickname;
        _config.Save();

        ApplyNicknames();
        RefreshSessions();
        RebuildSidebar();
        HighlightCurrentShare();
        ReloadRecent();
        UpdateConnectionSummary();
    }

    /// <summary>Puts the saved nicknames on the sessions and the open connections.</summary>
    private void ApplyNicknames()
    {
        foreach (var session in _server.Sessions.Active)
            session.Nickname = NicknameOf(session.PeerId);
        foreach (var connection in _connections)
            if (NicknameOf(PeerIdOf(connection)) is { } nickname)
                connection.Name = nickname;
    }

    // ───────────────────────────── blocked ─────────────────────────────

    private void RefreshBlocked()
    {
        BlockedPeersList.ItemsSource = _config.Blocked.ToList();
        BlockedPeersList.Visibility = _config.Blocked.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        BlockedEmpty.Visibility = _config.Blocked.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UnblockPeerButton.IsEnabled = false;
    }

    private void OnBlockedSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        UnblockPeerButton.IsEnabled = BlockedPeersList.SelectedItem is BlockedPeer;

    /// <summary>They may ask to connect again; the server reads the block list on every request.</summary>
    private void OnUnblockPeerClick(object sender, RoutedEventArgs e)
    {
        if (BlockedPeersList.SelectedItem is not BlockedPeer peer) return;
        _config.Blocked.RemoveAll(b => string.Equals(b.PeerId, peer.PeerId, StringComparison.OrdinalIgnoreCase));
        _config.Save();
        ActivityLog.Note(TransferDirection.Upload, $"Unblocked {peer.Username}", LogKind.Network);
        RefreshBlocked();
    }

    // ───────────────────────────── this network ─────────────────────────────

    /// <summary>Looks for PCs sharing on this network while the Connections tab is shown.</summary>
    private async void OnLanTick()
    {
        if (_lanLooking || !ConnectionsTab.IsSelected || !IsVisible) return;
        _lanLooking = true;
        try
        {
            // This PC does not answer its own search, so another PC with the same code is listed.
            var found = await LanDiscovery.ScanAsync(TimeSpan.FromSeconds(1));
            // Replaced only when something changed, so a selection is not lost every few seconds.
            if (LanList.ItemsSource is not List<LanDiscovery.Found> shown || !shown.SequenceEqual(found))
            {
                var selected = LanList.SelectedItem;
                LanList.ItemsSource = found;
                LanList.SelectedItem = selected;
            }
            LanEmpty.Text = "No other PC on this network is sharing.";
            LanEmpty.Visibility = found.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception e)
        {
            Diagnostics.Log("lan", "search failed", e);
        }
        finally
        {
            _lanLooking = false;
        }
    }

    private async void OnLanDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (IsOverListRow(e) && LanList.SelectedItem is LanDiscovery.Found found)
            await ConnectToAsync(found.Code, (found.Host, found.Port));
    }

    private async void OnLanConnectClick(object sender, RoutedEventArgs e)
    {
        if (LanList.SelectedItem is LanDiscovery.Found found)
            await ConnectToAsync(found.Code, (found.Host, found.Port));
    }

    /// <summary>The words in the code box that mean this PC's own shares.</summary>
    private static bool IsLoopbackKeyword(string text) =>
        text.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        text.Equals("local", StringComparison.OrdinalIgnoreCase);

    // ───────────────────────────── each connection's life ─────────────────────────────

    /// <summary>Adds a connection to the sidebar and starts looking after it: the watch and the pings
    /// for a host we signed in to, the pings for a peer link, and the offer to resume what was left
    /// unfinished with them.</summary>
    private async Task OpenConnectionAsync(Connection connection, bool switchTo)
    {
        _connections.Add(connection);
        if (connection.Api is not null) WatchConnection(connection);
        if (connection.Kind != ConnectionKind.Local) StartPingTimer();
        _ = OfferResumeAsync(connection);

        if (switchTo) await SwitchToAsync(connection);
        await RefreshTreeAsync();
        MarkConnectedRowsOnline();
        RefreshFavoriteStates();
        UpdateConnectionSummary();
        UpdateButtons();
    }

    /// <summary>Shows a connection in the Browse tab where it was left; the one being left keeps its place.</summary>
    private async Task SwitchToAsync(Connection connection)
    {
        if (_active is not null) _active.CurrentPath = _currentPath;
        _active = connection;
        _source = connection.Source;
        // Emptied first, so a listing that fails leaves none of the previous connection's rows.
        ClearView();
        PingText.Text = connection.LastPingMs > 0 ? $"{connection.LastPingMs:0} ms" : "";
        Tabs.SelectedItem = BrowseTab;
        await NavigateAsync(connection.CurrentPath, false);
        UpdateConnectionSummary();
    }

    /// <summary>Empties the Browse view: the top level, no history, no rows.</summary>
    private void ClearView()
    {
        _currentPath = "";
        _history.Clear();
        _forward.Clear();
        _rows = [];
        ApplySort();
        UpdateEmptyHint();
        RebuildCrumbs();
    }

    /// <summary>Closes one connection: its watch stops and the host is told we left. Closed by hand
    /// (<paramref name="remember"/>), its saved entry becomes the latest in Recent.</summary>
    private void CloseConnection(Connection connection, bool remember = false)
    {
        if (!_connections.Remove(connection)) return;
        connection.Watch?.Cancel();
        if (connection.Api is { } api)
            _ = Task.Run(async () => { await api.LeaveAsync("closed"); api.Dispose(); });
        connection.WriteApi?.Dispose();

        // Our folders went to them over this connection; that stops with it.
        if (_reverseConnection == connection)
        {
            _reverseConnection = null;
            SyncShareBack();
        }

        if (remember && connection.Info is { } info &&
            _config.Recent.FirstOrDefault(r => r.Port == info.Port && r.Host.Equals(info.Host, StringComparison.OrdinalIgnoreCase)) is { } saved)
        {
            saved.LastConnectedUtc = DateTime.UtcNow;
            _config.Save();
            ReloadRecent();
        }

        if (_active == connection)
        {
            _active = null;
            _source = null;
            ClearView();
            PingText.Text = "";
        }

        RebuildSidebar();
        HighlightCurrentShare();
        UpdateConnectionSummary();
        UpdateButtons();
        if (!_connections.Any(c => c.Kind != ConnectionKind.Local)) _pingTimer?.Stop();
    }

    /// <summary>The status bar: who is connected, counting each PC once however many ways it is
    /// connected, with the full list in the tooltip.</summary>
    private void UpdateConnectionSummary()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var links = new List<Connected>();
        foreach (var c in _connections)
            links.Add(new Connected(c.Name,
                c.Kind switch { ConnectionKind.Outbound => "you connected", ConnectionKind.Peer => "over their connection", _ => "this PC" },
                c.LastPingMs > 0 ? $"{c.LastPingMs:0} ms" : "",
                c.Kind is ConnectionKind.Outbound or ConnectionKind.Peer && (PeerIdOf(c) is not { } id || seen.Add(id))));
        foreach (var s in _server.Sessions.Active.Where(s => !s.IsLoopback && !s.IsReverse))
            links.Add(new Connected(s.DisplayName, "connected to you",
                s.ReportedRttMs is { } ms ? $"{ms:0} ms" : "", seen.Add(s.PeerId)));

        int count = links.Count(l => l.Counts);
        StateDot.Text = "●";
        StateDot.SetResourceReference(TextBlock.ForegroundProperty, count > 0 ? "Good" : "Idle");
        StateText.Text = count switch { 0 => "Not connected", 1 => "Connected:", _ => $"{count} PCs connected:" };
        var shown = links.Where(l => l.Counts).FirstOrDefault(l => l.Name == _active?.Name) ?? links.FirstOrDefault(l => l.Counts);
        StateButtonText.Text = shown?.Name ?? "Connect…";
        StateButton.ToolTip = links.Count == 0
            ? null
            : string.Join("\n", links.Select(l => $"{l.Name} · {l.How}" + (l.Ping.Length > 0 ? $" · {l.Ping}" : "")));
    }

    /// <summary>The ping listed other shares: the sidebar follows, and a share on screen that went away
    /// takes the view back to the list of shares.</summary>
    private async Task ApplyShareListAsync(Connection connection, string[] shares)
    {
        if (connection.VisibleShares.SequenceEqual(shares)) return;
        connection.VisibleShares = shares;
        connection.TopLevel = shares.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        RebuildSidebar();
        HighlightCurrentShare();

        bool Gone(string path) => path.Length > 0 && !shares.Contains(path.Split('/')[0], StringComparer.OrdinalIgnoreCase);
        if (connection != _active)
        {
            if (Gone(connection.CurrentPath)) connection.CurrentPath = "";
            return;
        }
        // At the top the list itself changed; inside a share that is still there nothing did.
        if (_currentPath.Length == 0 || Gone(_currentPath))
            await NavigateAsync("", false);
    }

    /// <summary>A peer link is written to through their tunnel, to their own server, with what they
    /// allowed when they shared back. Asked on every ping; until they allow a change the link is
    /// download only.</summary>
    private async Task RefreshPeerWritesAsync(Connection connection)
    {
        if (connection.Peer is not { } tunnel) return;
        var api = connection.WriteApi ?? TunnelClient(tunnel);
        Permissions? granted = null;
        try
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            granted = (await api.PingAsync(deadline.Token)).Granted;
        }
        catch
        {
            // Nothing on their side takes changes (yet).
        }

        bool writes = _connections.Contains(connection) && granted is { } g && (g.Send || g.Modify || g.Delete);
        var before = connection.WriteApi;
        connection.WriteApi = writes ? api : null;
        if (!writes) api.Dispose();
        if (granted is not null && granted != connection.Granted)
        {
            connection.Granted = granted;
            if (connection == _active) UpdateButtons();
        }
        if ((before is null) != writes && _connections.Contains(connection))
        {
            RebuildSidebar();
            HighlightCurrentShare();
        }
    }

    /// <summary>A client of their own server, reached through the tunnel they opened to us.</summary>
    private static ApiClient TunnelClient(PeerTunnel tunnel) =>
        new(new ConnectionInfo("tunnel", 0, "", "", tunnel.Username), tunnel.CreateTransport());

    /// <summary>They cancelled what runs with them; the lanes say who stopped it.</summary>
    private void CancelledByThem(Connection connection)
    {
        foreach (var lane in Lanes)
            if (lane.ConnectionId == connection.Id)
            {
                lane.CancelledBy = connection.Name;
                lane.Cts?.Cancel();
            }
    }

    /// <summary>Measures the link to a host we signed in to. A test they asked for sends them the result.</summary>
    private async Task RunSpeedTestAsync(Connection connection, bool fromPeer)
    {
        if (_speedTesting || connection.Api is not { } api) return;
        _speedTesting = true;
        try
        {
            var result = await SpeedTest.RunAsync(api, text => Dispatcher.BeginInvoke(() => TransferText.Text = text), CancellationToken.None);
            ActivityLog.Note(TransferDirection.Download, $"Speed test with {connection.Name}: {result.Summary}", LogKind.Network);
            FlashStatus($"Speed test with {connection.Name} done — see the activity log");
            if (fromPeer) await api.SendSpeedResultAsync(result.Summary);
        }
        catch (Exception e)
        {
            Diagnostics.Log("speedtest", $"with {connection.Name} failed", e);
            FlashStatus($"Speed test with {connection.Name} failed: {e.Message}");
        }
        finally
        {
            _speedTesting = false;
        }
    }

    /// <summary>A peer's result of a test we asked for. Raised on the server's threads.</summary>
    private void OnSpeedTestReported(string text)
    {
        ActivityLog.Note(TransferDirection.Upload, text, LogKind.Network);
        Dispatcher.BeginInvoke(() => FlashStatus(text));
    }
}
