namespace FastShare;

public partial class MainWindow : Window
{
    private void OnRecentRenameClick(object sender, RoutedEventArgs e)
    {
        if (RecentList.SelectedItem is not ConnectionRow row) return;

        string? typed = PromptDialog.Ask(this, "Rename", $"Name for {row.DisplayName}:", row.DisplayName);
        // A null answer leaves the name as it was.
        if (typed is null) return;

        SaveRename(typed);
    }

    private void SaveRename(string typed)
    {
        // The selection is read again; with nothing selected nothing is saved.
        if (RecentList.SelectedItem is not ConnectionRow row) return;

        string name = typed.Trim();
        // A blank or all-space name is stored as null, which clears the nickname.
        row.Model.Name = string.IsNullOrWhiteSpace(name) ? null : name;
        row.RefreshName();

        // A peer known by identity keeps its nickname wherever it turns up next.
        string? peerId = row.Model.PeerId;
        if (peerId is not null)
        {
            // A peer renamed for the first time gets a KnownPeer entry, with an empty username
            // when the machine name is unknown.
            var known = _config.Known.FirstOrDefault(k => string.Equals(k.PeerId, peerId, StringComparison.OrdinalIgnoreCase));
            if (known is null)
            {
                known = new KnownPeer { PeerId = peerId, Username = row.Model.MachineName ?? "" };
                _config.Known.Add(known);
            }
            known.Nickname = row.Model.Name;
        }

        _config.Save();
        ApplyNicknames();
        RefreshSessions();
        UpdateConnectionSummary();

        // The open tab is relabelled only when the renamed entry has the same host and port as the
        // current connection.
        if (_active?.Info is { } connected && row.Model.Port == connected.Port &&
            row.Model.Host.Equals(connected.Host, StringComparison.OrdinalIgnoreCase))
        {
            RebuildTreeRoot(row.DisplayName);
            UpdateConnectionSummary();
        }
    }

    private void OnForgetClick(object sender, RoutedEventArgs e)
    {
        if (RecentList.SelectedItem is not ConnectionRow row) return;

        if (MessageBox.Show(this,
                $"Remove \"{row.DisplayName}\" from the list?\n\nThis only forgets the saved code here — it changes nothing on the other PC.",
                "Forget connection", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // Every saved entry for the same host as the selected row goes, not just this row.
        _config.Recent.RemoveAll(r => r.SameHostAs(row.Model));
        _config.Save();
        ReloadRecent();
    }

    private async void OnConnectClick(object sender, RoutedEventArgs e)
    {
        string text = CodeBox.Text.Trim();
        // An empty box means localhost, which browses this PC's own folders.
        await ConnectToAsync(text.Length == 0 ? "localhost" : text);
    }

    private void OnCodeBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OnConnectClick(sender, e);
    }

    // Opens a code, an address, or localhost for this computer's own folders.
    private async Task ConnectToAsync(string codeOrKeyword, (string Host, int Port)? lanHint = null)
    {
        // Loopback keywords are handled here, before ResolveTarget, and need no running server.
        if (IsLoopbackKeyword(codeOrKeyword)) { await BrowseOwnSharesAsync(); return; }

        ConnectionInfo info;
        try { info = ResolveTarget(codeOrKeyword); }
        catch (Exception e)
        {
            MessageBox.Show(this, e.Message, "Cannot connect", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        bool onThisNetwork = false;

        // A short code rather than an address: ask this network which PC answers to it now,
        // since its address may have changed since it was last seen.
        var code = ShortCode.AddressPart(codeOrKeyword);
        if (code is not null)
        {
            // Parsed again only for the secret part; host and port come from ResolveTarget.
            ShortCode.TryParse(codeOrKeyword, out string _, out int _, out string? secret);

            // A known LAN address skips discovery; otherwise the network gets 800 ms to answer.
            var found = lanHint is { } hint
                ? new List<(string Host, int Port)> { hint }
                : await LanDiscovery.FindAllAsync(code, secret, info.Port, TimeSpan.FromMilliseconds(800));

            (string Host, int Port)? picked = found.Count switch
            {
                0 => null,
                1 => found[0],
                // Two PCs on this network both answer to this code. Silently picking one of them would
                // be wrong some of the time, so ask.
                _ => MessageBox.Show(this,
                        $"{found.Count} PCs on your network answer to that code:\n\n" +
                        string.Join("\n", found.Select(a => "  " + a.Host)) +
                        $"\n\nConnect to {found[0].Host}? Choose No for {found[1].Host}.\n\n" +
                        $"To stop this, press New Code on one of them so their codes differ.",
                        "Same code on two PCs", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes
                    ? found[0] : found[1],
            };

            // The live address replaces the resolved one. The fingerprint and machine name come
            // from the saved entry for that address when there is one, so a PC found at a new
            // address is still checked against its saved fingerprint.
            if (picked is { } live)
            {
                Diagnostics.Log("connect", $"{code} is on this network at {live.Host}:{live.Port}");
                onThisNetwork = true;
                var stored = _config.Recent.FirstOrDefault(r => r.Port == live.Port && r.Host.Equals(live.Host, StringComparison.OrdinalIgnoreCase));
                info = info with { Host = live.Host, Port = live.Port,
                                   Fingerprint = stored?.PinnedFingerprint ?? info.Fingerprint,
                                   MachineName = stored?.MachineName ?? info.MachineName };
            }
        }

        // One outbound tab per host and port. Host names are compared without case.
        var already = _connections.FirstOrDefault(c => c.Kind == ConnectionKind.Outbound &&
                                                       c.Info is { } i &&
                                                       i.Host.Equals(info.Host, StringComparison.OrdinalIgnoreCase) &&
                                                       i.Port == info.Port);
        if (already is not null) { CodeBox.Text = ""; await SwitchToAsync(already); return; }

        // A private address that also has a session open to us may still be behind a firewall:
        // check quickly whether it answers directly.
        if (!onThisNetwork && ShortCode.IsPrivate(info.Host) && InboundSessionAt(info.Host) is not null)
            onThisNetwork = await ApiClient.IsOnlineAsync(info, TimeSpan.FromSeconds(1.5));

        // They are already sharing with us over a session they opened themselves - switch to that tab.
        if (InboundSessionAt(info.Host) is { } sharingBack &&
            _connections.FirstOrDefault(c => c.Kind == ConnectionKind.Peer &&
                                             (c.Id == "peer:" + sharingBack.PeerId ||
                                              c.Name.Equals(sharingBack.DisplayName, StringComparison.OrdinalIgnoreCase)))
                is { } over)
        {
            CodeBox.Text = "";
            await SwitchToAsync(over);
            return;
        }

        // Reached only when the direct check failed or was skipped and they have a session open to
        // us.
        if (!onThisNetwork && InboundSessionAt(info.Host) is { } present)
        {
            // They are connected to us but cannot be reached directly, so ask them to share
            // back over their own connection and wait for their folders to appear.
            CodeBox.Text = "";
            string peerName = DisplayNameOf(present.PeerId, present.DisplayName);
            var dialog = new ConnectDialog(this, peerName,
                                           token => WaitForShareBackAsync(present.PeerId, peerName, token),
                                           connectingToOurselves: false);
            if (dialog.ShowDialog() == true) Tabs.SelectedItem = BrowseTab;
            return;
        }

        var connectDialog = new ConnectDialog(this, NameFor(info),
                                        token => AttemptAsync(info, codeOrKeyword, token, switchTo: true),
                                        connectingToOurselves: ShortCode.IsPrivate(info.Host));
        if (connectDialog.ShowDialog() == true) { CodeBox.Text = ""; Tabs.SelectedItem = BrowseTab; }
    }

    /// <summary>
    /// Their code could not be reached from here, but they are connected to us, so ask them
    /// to share back over that connection and wait for their folders to turn up.
    /// </summary>
    private async Task WaitForShareBackAsync(string peerId, string name, CancellationToken ct)
    {
        if (_connections.Any(c => c.Kind == ConnectionKind.Peer && c.Id == "peer:" + peerId))
            return;

        // They may be sharing with us already.
        if (await ReopenPeerAsync(peerId)) return;

        // A false result means the request could not be delivered to that peer.
        if (!_server.Sessions.AskForShareBack(peerId))
            throw new InvalidOperationException(
                "Couldn't reach them to ask — they may have just disconnected. " +
                "If they are still connected, their folders appear here on their own once they share back.");

        ActivityLog.Note(TransferDirection.Download, $"Asked to connect to {name} over their connection", LogKind.Network);

        // With a 300 ms pause between checks, the 90 s allow about 300 checks. Cancelling the
        // dialog ends the wait through the token, either at the check or inside the delay.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(90);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();

            if (_connections.Any(c => c.Kind == ConnectionKind.Peer && c.Id == "peer:" + peerId))
                return;

            // They may have shared back since the last check.
            if (await ReopenPeerAsync(peerId)) return;

            await Task.Delay(300, ct);
        }

        // Reaching here does not withdraw the request; their folders still open later if they
        // accept.
        throw new InvalidOperationException(
            $"{name} hasn't accepted yet. The request is on their screen — they can still accept it, " +
            $"and their folders will appear here the moment they do.");
    }

    /// <summary>
    /// Opens their folders over the tunnel they opened to us, if there is one.
    /// </summary>
    private async Task<bool> ReopenPeerAsync(string peerId)
    {
        var tunnel = _server.Tunnels.Usable.FirstOrDefault(t => string.Equals(t.PeerId, peerId, StringComparison.OrdinalIgnoreCase));
        if (tunnel is null) return false;

        // True whenever a usable tunnel exists, whether this opens a tab or one is already open.
        if (!_connections.Any(c => c.Id == "peer:" + peerId))
            await BrowsePeerAsync(tunnel, switchTo: true);

        return true;
    }

    /// <summary>
    /// Browses this computer's own shared folders.
    /// </summary>
    private async Task BrowseOwnSharesAsync()
    {
        // With nothing shared there is nothing to browse, so the Share tab is shown instead.
        if (_config.Folders.Count == 0)
        {
            MessageBox.Show(this, "Add at least one folder on the Share tab first.",
                            "Nothing to browse", MessageBoxButton.OK, MessageBoxImage.Information);
            Tabs.SelectedItem = ShareTab;
            return;
        }

        // Already open - just bring it back.
        var existing = _connections.FirstOrDefault(c => c.Kind == ConnectionKind.Local);
        if (existing is not null) { await SwitchToAsync(existing); CodeBox.Text = ""; return; }

        await OpenConnectionAsync(new Connection
        {
            Id = "local",
            Kind = ConnectionKind.Local,
            Source = new LocalSource(() => new ShareSet(_config.Folders, null)),
            Granted = Permissions.All,
            Name = "localhost",
        }, switchTo: true);

        CodeBox.Text = "";
        ActivityLog.Note(TransferDirection.Download, "Browsing your own shared folders", LogKind.Network);
    }

    private SessionStore.Session? InboundSessionAt(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return null;

        // A saved identity for this address also matches sessions from that peer at other
        // addresses. Loopback sessions are never matched.
        var known = _config.Recent.FirstOrDefault(r => r.Host.Equals(host, StringComparison.OrdinalIgnoreCase) && r.PeerId is not null);

        return _server.Sessions.Active.FirstOrDefault(session =>
            !session.IsLoopback &&
            (string.Equals(session.PeerId, known?.PeerId, StringComparison.OrdinalIgnoreCase) ||
             session.RemoteAddress.Equals(host, StringComparison.OrdinalIgnoreCase)));
    }

    private static string Short(string? fingerprint)
    {
        if (string.IsNullOrEmpty(fingerprint)) return "(none)";

        // For example, a 64-character fingerprint becomes its first 10 characters, "…", and its
        // last 6, 17 characters in all. Up to 20 characters are shown whole.
        return fingerprint.Length > 20
            ? fingerprint[..10] + "…" + fingerprint[^6..]
            : fingerprint;
    }

    /// <summary>
    /// Remember pins a fingerprint only when none is stored, so clearing it here lets the next
    /// successful connection pin whatever it sees.
    /// </summary>
    private void ForgetPinnedFingerprint(ConnectionInfo info)
    {
        var saved = _config.Recent.FirstOrDefault(r => r.Port == info.Port && r.Host.Equals(info.Host, StringComparison.OrdinalIgnoreCase));
        if (saved?.PinnedFingerprint is null) return;

        saved.PinnedFingerprint = null;
        _config.Save();
    }

    private ConnectionInfo ResolveTarget(string text)
    {
        if (text.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("local", StringComparison.OrdinalIgnoreCase))
        {
            if (!_server.IsRunning || _server.Info is null)
                throw new InvalidOperationException("Start sharing on the Share tab first, then connect to localhost.");

            // The running server's own details, reached over loopback.
            return _server.Info with { Host = "127.0.0.1" };
        }

        // A full FS1- code carries everything, so saved entries are not consulted.
        if (text.StartsWith("FS1-", StringComparison.OrdinalIgnoreCase))
            return AppConfig.ParseCode(text);

        if (!ShortCode.TryParse(text, out string host, out int port))
            throw new FormatException("That is not a FastShare code. Paste the ten-character code, or an address.");

        var saved = _config.Recent.FirstOrDefault(x => x.Port == port && x.Host.Equals(host, StringComparison.OrdinalIgnoreCase));
        // A short code carries only host and port. The saved fingerprint and machine name are
        // reused when this address was seen before; with no saved entry the fingerprint is empty.
        return new ConnectionInfo(host, port, "", saved?.PinnedFingerprint ?? "", saved?.MachineName);
    }

    /// <summary>
    /// Keeps retrying a dropped outbound connection for a few minutes, until it comes back
    /// or is opened again by hand.
    /// </summary>
    private async Task ReconnectAsync(ConnectionInfo info, string name)
    {
        // The id must match the Id an outbound connection gets, because the loop below stops when
        // a tab with this id reappears. The set lets only one retry loop run per address and port;
        // a second drop of the same target returns here at once.
        var id = $"out:{info.Host}:{info.Port}";
        if (!_reconnecting.Add(id)) return;

        try
        {
            // With no saved code, the attempt uses a plain host:port string.
            string code = _config.Recent.FirstOrDefault(r => r.Port == info.Port &&
                                                             r.Host.Equals(info.Host, StringComparison.OrdinalIgnoreCase))
                          ?.Code ?? $"{info.Host}:{info.Port}";

            // Each round waits 10 s and then allows the attempt up to 60 s. Quick failures give
            // about 18 tries in the 3 minutes. An attempt started just before the limit can run up
            // to a minute past it.
            var until = DateTime.UtcNow + TimeSpan.FromMinutes(3);
            int tries = 1;

            while (DateTime.UtcNow < until)
            {
                await Task.Delay(TimeSpan.FromSeconds(10));

                // Brought back by hand - done here.
                if (_connections.Any(c => c.Id == id)) return;

                try
                {
                    using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    await AttemptAsync(info, code, deadline.Token, switchTo: false);
                    ActivityLog.Note(TransferDirection.Download, $"Reconnected to {name} by itself", LogKind.Network);
                    FlashStatus($"Reconnected to {name}");
                    return;
                }
                catch (Exception e)
                {
                    // Still not there - try again shortly.
                    Diagnostics.Log("connect", $"reconnect to {name} attempt {tries} failed: {e.Message}");
                }

                tries++;
            }

            ActivityLog.Note(TransferDirection.Download, $"Gave up reconnecting to {name} after 3 minutes — connect again from the Connections tab", LogKind.Network);
        }
        finally
        {
            // Removed even when the loop throws, so a later drop of the same target can start a
            // fresh loop.
            _reconnecting.Remove(id);
        }
    }

    /// <summary>
    /// Starts or stops serving our folders back over the reverse connection, to match
    /// whether that is currently allowed.
    /// </summary>
    private void SyncShareBack()
    {
        var conn = _reverseConnection;
        string? revToken = conn?.Api?.Grant?.Token;
        bool shouldBeSharingBack = conn?.Info is not null && revToken is not null &&
                                   _reversePeerId is not null &&
                                   _server.Sessions.ReversePermissions(_reversePeerId) is not null;

        if (!shouldBeSharingBack)
        {
            if (_tunnel is not null)
            {
                // The field is cleared before disposal so any later sync starts from no tunnel.
                // Disposal is not awaited.
                var previous = _tunnel;
                _tunnel = null;
                previous.DisposeAsync().AsTask();
                ActivityLog.Note(TransferDirection.Upload, "Stopped serving folders back", LogKind.Network);
            }
            return;
        }

        // At most one tunnel runs. An existing one is kept as it is, even if the token or peer has
        // changed since it started.
        if (_tunnel is not null) return;

        // Captured so the write target keeps pointing at this peer even if the reverse peer
        // changes later.
        string peerId = _reversePeerId!;
        _tunnel = new TunnelService
        {
            PeerLabel = conn!.Name,
            PeerKey = peerId,
            // Where their changes to our folders are sent over this connection.
            WriteTarget = () => TunnelWriteTarget(peerId),
        };

        // Not awaited, so the host may not be up yet. Until it is, TunnelWriteTarget returns null.
        EnsureTunnelHostAsync();

        _tunnel.Start(conn.Info!, revToken!, () => ReverseSharesFor(peerId));

        ActivityLog.Note(TransferDirection.Upload, $"Serving folders to {conn.Name} over their connection", LogKind.Network);
    }

    /// <summary>
    /// The listener their changes travel back over - started once, the first time a tunnel opens.
    /// </summary>
    private Task EnsureTunnelHostAsync()
        => _tunnelHostStarting ??= StartTunnelHostAsync();

    /// <summary>
    /// Starts the local server that handles their changes coming in over the tunnel.
    /// </summary>
    private async Task StartTunnelHostAsync()
    {
        // Yielded first, so a failure clears the cached task only after ??= has stored it.
        await Task.Yield();
        var host = ShareServer.ForTunnel(_server.Sessions,
                                         () => new ShareSet(_config.Folders, _config.FolderRules));

        try
        {
            // The field is set only after a successful start. On failure the cached task is
            // dropped so the next tunnel tries to start the host again.
            await host.StartAsync(_config, true);
            _tunnelHost = host;
            Diagnostics.Log("tunnel", $"changes from the host are handled on 127.0.0.1:{host.Info?.Port}");
        }
        catch (Exception e)
        {
            Diagnostics.Log("tunnel", "could not start the server for changes over the tunnel", e);
            _tunnelHostStarting = null;
        }
    }

    private (ConnectionInfo Controls, string Token)? TunnelWriteTarget(string peerId)
    {
        var host = _tunnelHost?.Info;
        if (host is null) return null;

        // Writes go only through a reverse session of this same peer; without one there is no
        // target.
        var session = _server.Sessions.Active.FirstOrDefault(
            s => s.IsReverse && string.Equals(s.PeerId, peerId, StringComparison.OrdinalIgnoreCase));

        return session is null ? null : (host, session.Token);
    }

    private string NameFor(ConnectionInfo info)
    {
        var saved = _config.Recent.FirstOrDefault(x => x.Port == info.Port &&
                                                   x.Host.Equals(info.Host, StringComparison.OrdinalIgnoreCase));
        // A saved non-blank name wins over the connection's own display name.
        return string.IsNullOrWhiteSpace(saved?.Name) ? info.DisplayName : saved.Name!;
    }

    private void RebuildTreeRoot(string label)
    {
        if (_active is null) return;

        _active.Name = label;
        RebuildSidebar();       // the tab changes name, the others do not - and nothing selected is lost
    }

    /// <summary>
    /// An entry with a different known peer identity at the same address and port is not reused; a
    /// new entry is added for this peer.
    /// </summary>
    private void Remember(string code, ConnectionInfo info, string fingerprint, string? peerId = null, string? os = null)
    {
        // Match on address and port, and on the peer's identity when both sides know it.
        var existing = _config.Recent.FirstOrDefault(r => r.Port == info.Port &&
                                                          r.Host.Equals(info.Host, StringComparison.OrdinalIgnoreCase) &&
                                                          (string.IsNullOrWhiteSpace(peerId) || r.PeerId is null ||
                                                           string.Equals(r.PeerId, peerId, StringComparison.OrdinalIgnoreCase)));
        if (existing is null)
        {
            existing = new SavedConnection { Host = info.Host, Port = info.Port };
            _config.Recent.Add(existing);
        }

        existing.Code = code;
        existing.MachineName = info.MachineName;
        if (!string.IsNullOrWhiteSpace(os)) existing.Os = os;
        // An entry's peer identity is set once and never overwritten.
        if (!string.IsNullOrWhiteSpace(peerId)) existing.PeerId ??= peerId;
        // Other entries for the same peer with the same short code get the latest code too.
        if (!string.IsNullOrWhiteSpace(existing.PeerId) && ShortCode.AddressPart(code) is not null)
        {
            foreach (var other in _config.Recent.Where(r => !ReferenceEquals(r, existing) &&
                                                            string.Equals(r.PeerId, existing.PeerId, StringComparison.OrdinalIgnoreCase) &&
                                                            ShortCode.AddressPart(r.Code) == ShortCode.AddressPart(code)))
                other.Code = code;
        }
        existing.LastConnectedUtc = DateTime.UtcNow;
        // Only the first fingerprint seen is kept; later connections never replace it.
        existing.PinnedFingerprint ??= fingerprint;
        // Connecting outward clears the inbound-only mark that RememberInbound sets.
        existing.InboundOnly = false;
        _config.Save();

        ReloadRecent();

        // Remembering a code is the same as seeing that computer online.
        foreach (var row in _recent.Where(r => r.Model.SameHostAs(existing)))
            row.State = ConnectionState.Online;
    }

    private void RememberInbound(string peerId, string name, string address, string? os = null)
    {
        // Nothing to remember without an address.
        if (string.IsNullOrWhiteSpace(address)) return;

        // Only logged; the entry is still saved under this shared identity.
        if (string.Equals(peerId, _config.PeerId, StringComparison.OrdinalIgnoreCase))
            Diagnostics.Log("identity",
                $"{name} at {address} uses this PC's own identity - their FastShare settings were probably copied from here");

        // Match by identity first, then by address, but only against entries that have no identity
        // yet.
        var existing = _config.Recent.FirstOrDefault(r => string.Equals(r.PeerId, peerId, StringComparison.OrdinalIgnoreCase))
                    ?? _config.Recent.FirstOrDefault(r => r.PeerId is null && r.Host.Equals(address, StringComparison.OrdinalIgnoreCase));

        if (existing is null)
        {
            // A peer seen only inbound gets port 5201.
            existing = new SavedConnection { Host = address, Port = 5201 };
            _config.Recent.Add(existing);
        }

        existing.MachineName = name;
        existing.LastConnectedUtc = DateTime.UtcNow;
        existing.PeerId ??= peerId;
        if (!string.IsNullOrWhiteSpace(os)) existing.Os = os;
        // Inbound-only marks a peer that has connected to us but has never had a fingerprint
        // pinned by connecting to it.
        if (existing.PinnedFingerprint is null) existing.InboundOnly = true;

        // Without a saved code, one built from the address is the best there is.
        if (string.IsNullOrEmpty(existing.Code))
            existing.Code = ShortCode.Build(address, 5201);

        _config.Save();
        ReloadRecent();
    }

    /// <summary>
    /// The old timer is stopped so a restart never leaves two timers pinging side by side.
    /// </summary>
    private void StartPingTimer()
    {
        _pingTimer?.Stop();
        _pingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // Ticks keep coming while a pass is still running; the busy flag in PingAllAsync skips the
        // overlapping ones.
        _pingTimer.Tick += async (_, _) => await PingAllAsync();
        _pingTimer.Start();
    }

    private async Task PingAllAsync()
    {
        // The timer ticks on the UI thread, so this plain flag is enough to stop two passes
        // overlapping.
        if (_pinging) return;
        _pinging = true;
        try
        {
            // Every open connection is checked in parallel - the list runs to as many tabs as
            // computers happen to be sharing with this app.
            var outbound = _connections.Where(c => c.Api is not null).ToList();
            var inbound = _connections.Where(c => c.Kind == ConnectionKind.Peer).ToList();
            await Task.WhenAll(outbound.Select(RefreshOneAsync).Concat(inbound.Select(RefreshPeerWritesAsync)));
        }
        finally { _pinging = false; }
    }

    private async Task RefreshOneAsync(Connection connection)
    {
        if (connection.Api is not null)
        {
            // Anything that throws in this block counts as a missed ping, including applying the
            // share list or asking about the reverse connection, not only the ping itself.
            try
            {
                // The 6 s limit is longer than the 4 s timer, so a pass of timeouts makes the next
                // tick be skipped by the busy flag. Passes then fall about 8 s apart, and four
                // misses in a row cut the connection after roughly half a minute.
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                var ping = await connection.Api.PingAsync(deadline.Token);

                // Back after missing some pings.
                if (connection.MissedPings > 0)
                {
                    connection.MissedPings = 0;
                    ActivityLog.Note(TransferDirection.Download, $"Reconnected to {connection.Name}", LogKind.Network);
                }

                connection.LastPingMs = ping.Milliseconds;
                if (connection == _active)
                    PingText.Text = $"{ping.Milliseconds:0} ms";

                // They changed what we are allowed to do.
                if (ping.Granted is { } granted && granted != connection.Granted)
                {
                    var before = connection.Granted;
                    connection.Granted = granted;
                    if (connection == _active) UpdateButtons();

                    ActivityLog.Note(TransferDirection.Download,
                        $"{connection.Name}: permission change: {DescribePermissions(before, granted)}", LogKind.Network);
                }

                await ApplyShareListAsync(connection, ping.Shares);

                // They were sharing with us already and asked to be connected the other
                // way - the question goes up as soon as we notice, without waiting for the
                // next open of their folders.
                if (ping.ShareBackRequested && ping.HostPeerId is { Length: > 0 } asking)
                    await HandleReverseConnectAsync(asking, connection);

                // They asked for a speed test.
                if (ping.SpeedTestRequested) RunSpeedTestAsync(connection, fromPeer: true);

                if (ping.CancelRequested) CancelledByThem(connection);
            }
            catch
            {
                // Closed while the ping was still in flight - nothing more to do.
                if (!_connections.Contains(connection)) return;

                // One missed ping is not yet a lost connection; give it a few more tries.
                connection.MissedPings++;

                if (connection.MissedPings < LostAfterPings)
                {
                    // Show that the connection is being retried.
                    if (connection == _active)
                        PingText.Text = "reconnecting…";

                    return;
                }

                ActivityLog.Note(TransferDirection.Download, $"Lost the connection to {connection.Name}", LogKind.Network);
                Diagnostics.Log("connect", $"{connection.Name}: connection closed - lost connection (no answer to {LostAfterPings} pings)");
                FlashStatus($"Lost the connection to {connection.Name}");
                // Closing first takes the dead tab out of the list the reconnect loop watches.
                // Otherwise the loop would take the old tab for one reopened by hand and stop. The
                // reconnect is started without being awaited.
                CloseConnection(connection);

                // A connection we opened ourselves tries to come back on its own.
                if (connection.Kind == ConnectionKind.Outbound && connection.Info is { } lost)
                    ReconnectAsync(lost, connection.Name);
            }
        }
    }

    /// <summary>
    /// How many pings in a row may go unanswered before a connection is cut.
    /// </summary>
    private const int LostAfterPings = 4;

    /// <summary>
    /// With no previous permissions, every permission is listed as it now stands. For example,
    /// going from download only to download and upload gives "upload enabled".
    /// </summary>
    private static string DescribePermissions(Permissions before, Permissions now)
    {
        var parts = new List<string>(4);
        void Note(string name, bool had, bool has)
        {
            if (before is null || had != has) parts.Add($"{name} {(has ? "enabled" : "disabled")}");
        }

        Note("download", before?.Download ?? false, now.Download);
        // Shown as "upload", taken from Send.
        Note("upload", before?.Send ?? false, now.Send);
        Note("modify", before?.Modify ?? false, now.Modify);
        Note("delete", before?.Delete ?? false, now.Delete);
        return parts.Count == 0 ? "no change" : string.Join(", ", parts);
    }
}
