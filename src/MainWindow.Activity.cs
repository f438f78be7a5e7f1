namespace FastShare;

// File operations on the folder on screen, and the saved connections and
// favourites.
public partial class MainWindow
{
    private void OnContextMenuOpened(object sender, RoutedEventArgs e)
    {
        // Decide once, then reuse.
        var selected = FileList.SelectedItems.Cast<ListRow>().ToList();
        var count = selected.Count;

        // An empty path is the top level, the list of shares, not a folder. Upload, New, Paste,
        // Compress and Extract all need a real folder.
        var hasFolder = _currentPath.Length > 0;

        // With no granted rights known yet, downloading is allowed. It is refused only when they
        // are known and deny it.
        MenuDownload.IsEnabled = (_source != null)
                                 && ((_granted?.Download ?? true) && (count > 0 || hasFolder));
        // Right-clicking empty space is the only reliable way to send a whole
        // folder, so always let that work — the header says where it will go.
        MenuDownload.Header = count > 0
            ? "Download"
            : "Download \"" + CurrentFolderName() + "\"";

        MenuUpload.IsEnabled = CanSendHere && hasFolder;

        // The list pattern matches exactly one selected row, and only when it is a folder. Any
        // other selection uploads into the folder on screen.
        MenuUpload.Header = selected is [{ IsDirectory: true } dest]
            ? "Upload into \"" + dest.Name + "\""
            : "Upload here";

        ShowArchiveMenu(selected);

        MenuNewFolder.IsEnabled = CanModifyHere && hasFolder;
        MenuNewFile.IsEnabled = CanModifyHere && hasFolder;
        MenuCopy.IsEnabled = CanModifyHere && count > 0;
        MenuCut.IsEnabled = CanModifyHere && count > 0;
        MenuPaste.IsEnabled = CanModifyHere && hasFolder && _clipboard.Count > 0;
        MenuRename.IsEnabled = CanModifyHere && count == 1;
        MenuDelete.IsEnabled = CanDeleteHere && count > 0;
    }

    private string CurrentFolderName()
    {
        // At the top level the connection's name stands in. Otherwise this is the last path
        // segment, so "Docs/Invoices" gives "Invoices". A path with no '/' gives -1 + 1 = 0, which
        // is the whole string.
        return _currentPath.Length == 0
            ? _active?.Name ?? "this folder"
            : _currentPath[(_currentPath.LastIndexOf('/') + 1)..];
    }

    /// <summary>
    /// Compress and Extract only appear where they can work: a folder you own,
    /// and only when the run really has what it needs.
    /// </summary>
    private void ShowArchiveMenu(List<ListRow> rows)
    {
        var local = _active?.Kind == ConnectionKind.Local && _currentPath.Length > 0;

        var compress = local && Archives.CanCompress && rows.Count > 0;
        // Every selected row has to be a file that Archives recognises. A single folder or unknown
        // file hides Extract.
        var extract = local && Archives.CanExtract && rows.Count > 0
                      && rows.All(r => !r.IsDirectory && Archives.IsArchive(r.Name));

        MenuCompress.Visibility = compress ? Visibility.Visible : Visibility.Collapsed;
        MenuExtract.Visibility = extract ? Visibility.Visible : Visibility.Collapsed;
        MenuArchiveSeparator.Visibility = (compress || extract) ? Visibility.Visible : Visibility.Collapsed;
        // The header is set even when the item is hidden, so it is already right whenever Compress
        // becomes visible.
        MenuCompress.Header = rows.Count == 1
            ? "Compress \"" + rows[0].Name + "\" to .rar"
            : $"Compress {rows.Count} items to .rar";
    }

    private async void OnCompressClick(object sender, RoutedEventArgs e)
    {
        var rows = FileList.SelectedItems.Cast<ListRow>().ToList();
        if (rows.Count == 0 || !Archives.CanCompress)
        {
            return;
        }

        if (!LocalPathsFor(rows, out var paths, out var folder))
        {
            return;
        }

        // Default the name from the selection so the common case — one item,
        // one archive — is just Enter.
        var baseName = rows.Count == 1
            ? Path.GetFileNameWithoutExtension(rows[0].Name)
            : Path.GetFileName(folder);

        // One item defaults to its own name without the extension, so "report.docx" suggests
        // "report.rar". Several items default to the name of the folder they sit in.
        var name = PromptDialog.Ask(this, "Compress",
            "Name for the archive:", baseName + ".rar");
        // Null or blank means the dialog was cancelled.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // The check ignores case, so "Backup.RAR" is kept as typed and "backup" becomes
        // "backup.rar".
        if (!name.EndsWith(".rar", StringComparison.OrdinalIgnoreCase))
        {
            name += ".rar";
        }

        // The new archive lands in the folder being shared.
        var archive = Path.Combine(folder, name);

        // No is the default button, so pressing Enter does not overwrite.
        if (File.Exists(archive) && MessageBox.Show(this,
                "\"" + name + "\" already exists. Replace it?", "Compress",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // The Progress is built here on the UI thread, so its callback writes TransferText on that
        // thread even while the job runs elsewhere.
        await RunArchiveAsync("Compressing to " + name,
            ct => Archives.CompressAsync(archive, paths, folder,
                new Progress<string>(text => TransferText.Text = text), ct));
    }

    private async void OnExtractClick(object sender, RoutedEventArgs e)
    {
        var rows = FileList.SelectedItems.Cast<ListRow>().ToList();
        if (rows.Count == 0 || !Archives.CanExtract)
        {
            return;
        }

        if (!LocalPathsFor(rows, out var paths, out var folder))
        {
            return;
        }

        // Each archive is unpacked into its own sibling folder, so five
        // archives never tip five sets of entries into the same directory.
        await RunArchiveAsync($"Extracting {rows.Count} archive(s)", ct => Archives.ExtractManyAsync(
            paths,
            a => Path.Combine(folder, Path.GetFileNameWithoutExtension(a.Name)),
            overwrite: true,
            new Progress<string>(text => TransferText.Text = text),
            new Progress<RecentFile>(f => FolderWatcher.Record(f.Path, f.Event, DateTime.UtcNow)),
            message => UiCall(() => ActivityLog.Note(
                TransferDirection.Upload, message, LogKind.Transfer)),
            ct));
    }

    /// <summary>
    /// Precondition: rows is non-empty, because paths[0] is read below; both callers check the
    /// count first. The folder comes from the first row only, since every row is from the same
    /// listing.
    /// </summary>
    private bool LocalPathsFor(List<ListRow> rows, out List<string> paths, out string folder)
    {
        paths = new List<string>();
        folder = "";

        var shares = new ShareSet(_config.Folders);
        foreach (var row in rows)
        {
            // One row outside every share abandons the whole operation, and the paths gathered so
            // far are discarded.
            if (!shares.TryResolve(row.RemotePath, out var local))
            {
                return false;
            }

            paths.Add(local);
        }

        folder = Path.GetDirectoryName(paths[0]) ?? "";
        return paths.Count > 0 && Directory.Exists(folder);
    }

    /// <summary>
    /// Runs an archive job, then refreshes the screen so that what it produced
    /// shows up.
    /// </summary>
    private async Task RunArchiveAsync(string what, Func<CancellationToken, Task<string?>> work)
    {
        TransferText.Text = what + "…";

        try
        {
            // The job is never cancelled from here. A null result means success, and any string is
            // the error message to show.
            var error = await work(CancellationToken.None);
            if (error != null)
            {
                ActivityLog.Error(error);
                TransferText.Text = "Archive failed.";
                return;
            }

            TransferText.Text = what + " — done.";
            ActivityLog.Note(TransferDirection.Upload, what + " — done.", LogKind.Transfer);
            // The listing is re-read only on success, so a failed job leaves the screen as it was.
            await NavigateAsync(_currentPath, pushHistory: false);
        }
        catch (Exception error)
        {
            Diagnostics.Log("archive", what, error);
            ActivityLog.Error(error.Message);
        }
    }

    private async void OnFileListKeyDown(object sender, KeyEventArgs e)
    {
        // This is a bitmask test, so Ctrl together with Shift or Alt also counts as Ctrl.
        var control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        switch (e.Key)
        {
            case Key.Delete:
                // With nothing selected the key is left unhandled and goes on to other handlers.
                if (FileList.SelectedItems.Count > 0)
                {
                    e.Handled = true;
                    OnDeleteClick(sender, e);
                }
                break;

            case Key.F2:
                if (FileList.SelectedItems.Count == 1)
                {
                    e.Handled = true;
                    await RenameSelectedAsync();
                }
                break;

            // Copy and Paste. Paste lands in the folder on screen.
            case Key.C when control:
                e.Handled = true;
                CopySelection(cut: false);
                break;
            case Key.X when control:
                e.Handled = true;
                CopySelection(cut: true);
                break;
            case Key.V when control:
                e.Handled = true;
                await PasteAsync();
                break;

            // F5 re-reads the current folder. It is what you want after
            // something outside the program changed what is being shared.
            case Key.F5:
                e.Handled = true;
                await NavigateAsync(_currentPath, pushHistory: false);
                break;
        }
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        CopySelection(cut: false);
    }

    private void OnCutClick(object sender, RoutedEventArgs e)
    {
        CopySelection(cut: true);
    }

    private async void OnPasteClick(object sender, RoutedEventArgs e)
    {
        await PasteAsync();
    }

    private async void OnRenameItemClick(object sender, RoutedEventArgs e)
    {
        await RenameSelectedAsync();
    }

    private void CopySelection(bool cut)
    {
        var paths = FileList.SelectedItems.Cast<ListRow>()
            .Select(r => r.RemotePath).ToList();

        if (paths.Count == 0)
        {
            return;
        }

        // Only the paths are stored. Nothing is read until the paste, so the sources can change in
        // between.
        _clipboard = paths;
        _clipboardIsCut = cut;

        TransferText.Text = $"{(cut ? "Cut" : "Copied")} {paths.Count} item(s) — paste into another folder.";
    }

    /// <summary>
    /// What I am sharing at this moment, built fresh from the live config so a
    /// change to the shared folders applies at once — and the single place a
    /// file operation maps a path to disk.
    /// </summary>
    private ShareSet LocalShares => new(_config.Folders);

    private async Task PasteAsync()
    {
        // Paste writes where it is - the folder on screen - so the same guard
        // as New folder applies: no permission, no way in.
        if (!CanModifyHere || _clipboard.Count == 0 || _currentPath.Length == 0)
        {
            return;
        }

        // Target and mode are read before any await, so navigating away or a new copy/cut while
        // the dialog or the job runs does not change where this paste lands or whether it moves.
        var target = _currentPath;
        var moving = _clipboardIsCut;

        // Pasting over an existing name is almost never what somebody means,
        // so ask before going on.
        var existing = _rows.Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pasting = _clipboard;
        // Each name is the last path segment, compared ignoring case against the listing on
        // screen.
        var clashing = pasting.Select(p => p[(p.LastIndexOf('/') + 1)..])
            .Where(existing.Contains).ToList();

        if (clashing.Count > 0)
        {
            var choice = AskOverwrite(clashing, "in that folder", moving ? "move" : "copy");
            if (choice == MessageBoxResult.Cancel)
            {
                return;
            }

            // No drops only the clashing items. Yes keeps them all and lets them overwrite.
            if (choice == MessageBoxResult.No)
            {
                pasting = pasting.Where(p => !existing.Contains(p[(p.LastIndexOf('/') + 1)..])).ToList();
            }

            // This is reached only when No filtered out every item.
            if (pasting.Count == 0)
            {
                TransferText.Text = "Nothing left to paste.";
                return;
            }
        }

        string? error;
        try
        {
            // The share set is built on the UI thread, before the work moves to the thread pool.
            var shares = LocalShares;
            if (_browsingLocal)
            {
                TransferText.Text = moving ? "Moving…" : "Copying…";
            }

            // A local paste runs on the thread pool so a large copy does not freeze the window.
            // Without a local view or an api, the error message is "Not connected."
            error = _browsingLocal
                ? await Task.Run(() => LocalFs.Transplant(shares, pasting, target, moving))
                : _api != null
                    ? await _api.TransplantAsync(pasting, target, moving)
                    : "Not connected.";

            if (error != null)
            {
                MessageBox.Show(this, error,
                    moving ? "Move failed" : "Copy failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                TransferText.Text = $"{(moving ? "Moved" : "Copied")} {pasting.Count} item(s).";
                ActivityLog.Note(TransferDirection.Upload,
                    $"{(moving ? "Moved" : "Copied")} {pasting.Count} item(s) into {target}", LogKind.Transfer);

                // A cut is a move, and the clipboard does not survive one.
                if (moving)
                {
                    // A copy keeps the clipboard so it can be pasted again into another folder. A
                    // cut clears it, because its sources are gone after the move.
                    _clipboard = new();
                }
            }

            // The folder is re-read after a failure too, so whatever part of the paste did go
            // through shows up.
            await NavigateAsync(_currentPath, pushHistory: false);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message,
                "Paste failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task RenameSelectedAsync()
    {
        // Rename writes where it is — the folder on screen — so the same guard
        // as New folder applies: no permission, no way in.
        if (!CanModifyHere)
        {
            return;
        }

        if (FileList.SelectedItems.Count != 1 || FileList.SelectedItem is not ListRow row)
        {
            return;
        }

        string? name = PromptDialog.Ask(this, "Rename", "New name for \"" + row.Name + "\":", row.Name);
        // Null means cancelled. The comparison is case-sensitive, so a change of case alone still
        // goes through.
        if (name == null || name == row.Name)
        {
            return;
        }

        string? error = _browsingLocal
            ? LocalFs.Rename(LocalShares, row.RemotePath, name)
            : _api != null
                ? await _api.RenameAsync(row.RemotePath, name)
                : "Not connected.";

        if (error != null)
        {
            MessageBox.Show(this, error, "Rename failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ActivityLog.Note(TransferDirection.Upload, "Renamed " + row.Name + " to " + name, LogKind.Transfer);
        await NavigateAsync(_currentPath, pushHistory: false);
    }

    private async void OnNewFolderClick(object sender, RoutedEventArgs e)
    {
        await CreateAsync(folder: true);
    }

    private async void OnNewFileClick(object sender, RoutedEventArgs e)
    {
        await CreateAsync(folder: false);
    }

    /// <summary>
    /// Creates a folder or an empty file in the folder on screen — refused
    /// outright where the share forbids writes.
    /// </summary>
    private async Task CreateAsync(bool folder)
    {
        // The top level is refused, so the path built below never starts with '/'.
        if (!CanModifyHere || _currentPath.Length == 0)
        {
            return;
        }

        var name = PromptDialog.Ask(this,
            folder ? "New folder" : "New file",
            folder ? "Name for the new folder:" : "Name for the new file:",
            folder ? "New folder" : "New file.txt");
        if (name == null)
        {
            return;
        }

        // The name lands under the folder on screen, which is where the user
        // just right-clicked - the same place Rename and Delete act.
        var path = _currentPath + "/" + name;

        string? error = _browsingLocal
                            ? LocalFs.Create(LocalShares, path, folder)
                            : _api == null ? "Not connected."
                            : await _api.CreateAsync(path, folder);

        if (error != null)
        {
            MessageBox.Show(this, error, "Could not create",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ActivityLog.Note(TransferDirection.Upload, "Created " + name, LogKind.Transfer);
        await NavigateAsync(_currentPath, pushHistory: false);
    }

    // --- Saved connections -------------------------------------------------

    private void ReloadRecent()
    {
        // Remember what was highlighted by the address it points at, not
        // where it sits in the rebuilt list.
        var selected = (RecentList.SelectedItem as ConnectionRow)?.Model;

        // Keep what we know about their reachability.
        var known = _recent
            .GroupBy(RowKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().State, StringComparer.OrdinalIgnoreCase);

        // A missing search box gives an empty filter, and then every entry shows.
        var filter = SearchBox?.Text?.Trim() ?? "";

        // The known states were taken from the old rows above, so the clear has to come after
        // that. When two old rows share a key, the first one's state is kept.
        _recent.Clear();
        foreach (var saved in _config.Recent
                     .Where(r => Matches(r, filter))
                     .OrderByDescending(r => r.LastConnectedUtc))
        {
            var row = new ConnectionRow(saved);
            // Rows not seen before keep their default state until the next probe.
            if (known.TryGetValue(RowKey(row), out var state))
            {
                row.State = state;
            }

            _recent.Add(row);
        }

        if (selected != null)
        {
            // The selection follows the entry, not its index. If nothing matches any more, the
            // selection becomes empty.
            RecentList.SelectedItem = _recent.FirstOrDefault(r => r.Model.SameHostAs(selected));
        }

        // This runs after the old states are restored, so a live connection overrides a stale
        // Unreachable.
        MarkConnectedRowsOnline();

        // Favorites are built from the same Recent entries, so they refresh in
        // step.
        RebuildFavorites();
    }

    /// <summary>
    /// Ids are compared ignoring case. A null or empty id is never a favourite.
    /// </summary>
    private bool IsFavorite(string? peerId) =>
        !string.IsNullOrEmpty(peerId) &&
        _config.Favorites.Any(f => string.Equals(f, peerId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Adds or removes a favourite by peer id and refreshes the Favorites list.
    /// </summary>
    private void ToggleFavorite(string? peerId)
    {
        if (string.IsNullOrEmpty(peerId))
        {
            return;
        }

        if (IsFavorite(peerId))
        {
            // This removes every case variant of the id, not just the first one.
            _config.Favorites.RemoveAll(f =>
                string.Equals(f, peerId, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            _config.Favorites.Add(peerId);
        }

        // The change is saved before the list is rebuilt, so it survives a restart even if the
        // rebuild fails.
        _config.Save();
        RebuildFavorites();
    }

    /// <summary>
    /// Turns the favourite ids into rows to show and connect to. Every favourite
    /// gets a row even if nothing in Recent or Known matches yet.
    /// </summary>
    private void RebuildFavorites()
    {
        _favorites.Clear();
        foreach (var peerId in _config.Favorites)
        {
            var recent = _config.Recent.FirstOrDefault(r =>
                string.Equals(r.PeerId, peerId, StringComparison.OrdinalIgnoreCase));
            var known = _config.Known.FirstOrDefault(k =>
                string.Equals(k.PeerId, peerId, StringComparison.OrdinalIgnoreCase));

            // The name is taken from the nickname first, then the Recent display name, then the
            // Known username, then "Unknown".
            string name = NicknameOf(peerId)
                ?? (!string.IsNullOrEmpty(recent?.DisplayName) ? recent!.DisplayName : null)
                ?? (!string.IsNullOrEmpty(known?.Username) ? known!.Username : null)
                ?? "Unknown";

            // With no Recent entry the Host is null and the Port is 0.
            _favorites.Add(new FavoriteRow
            {
                PeerId = peerId,
                Name = name,
                Host = recent?.Host,
                Port = recent?.Port ?? 0,
                Code = recent?.Code,
            });
        }

        FavoritesList.Visibility = _favorites.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        FavoritesEmpty.Visibility = _favorites.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The star toggles whether a saved connection is a favourite.</summary>
    private void OnRecentFavoriteClick(object sender, RoutedEventArgs e)
    {
        if (RecentList.SelectedItem is ConnectionRow row)
        {
            ToggleFavorite(row.Model.PeerId);
        }
    }

    private async void OnFavoriteDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FavoritesList.SelectedItem is FavoriteRow row)
        {
            await ConnectFavoriteAsync(row);
        }
    }

    private async void OnFavoriteConnectClick(object sender, RoutedEventArgs e)
    {
        if (FavoritesList.SelectedItem is FavoriteRow row)
        {
            await ConnectFavoriteAsync(row);
        }
    }

    /// <summary>Dials the favourite's stored code, the same path Recent takes for its Connect button.</summary>
    private async Task ConnectFavoriteAsync(FavoriteRow fav)
    {
        if (fav.Target is { } target)
        {
            await ConnectToAsync(target, null);
            return;
        }

        // A favourite can exist before its connection has ever been dialled,
        // in which case there is no endpoint to call. Say why rather than
        // silently doing nothing.
        MessageBox.Show(this,
            "There is no saved code for " + fav.Name + ", so you cannot dial them " +
            "from here. They can connect to you, or paste their code into the box.",
            "No saved code", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnFavoriteRemoveClick(object sender, RoutedEventArgs e)
    {
        if (FavoritesList.SelectedItem is FavoriteRow row)
        {
            ToggleFavorite(row.PeerId);
        }
    }

    private void OnFavoriteMenuOpened(object sender, RoutedEventArgs e)
    {
        var hasSelection = FavoritesList.SelectedItem is FavoriteRow;
        FavoriteMenuConnect.IsEnabled = hasSelection;
        FavoriteMenuRemove.IsEnabled = hasSelection;
    }

    private static bool Matches(SavedConnection saved, string filter)
    {
        // An empty filter matches everything. Otherwise the text is matched inside the display
        // name or the host, ignoring case.
        return filter.Length == 0 ||
               saved.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
               saved.Host.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    private Task RefreshStatusesAsync()
    {
        return ProbeRecentAsync();
    }

    private void OnRecentSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ForgetButton.IsEnabled = RecentList.SelectedItem is ConnectionRow;
    }

    /// <summary>
    /// The key is host and port, for example "server:5050". It uses the same shape as the endpoints
    /// gathered in WhoIsLive.
    /// </summary>
    private static string ProbeKey(ConnectionRow row) => $"{row.Model.Host}:{row.Model.Port}";

    /// <summary>
    /// How a recent row is identified for the purpose of keeping its reachability
    /// — prefers the peer id, and falls back to the endpoint for the
    /// connections that predate peer ids.
    /// </summary>
    private static string RowKey(ConnectionRow row) =>
        string.IsNullOrWhiteSpace(row.Model.PeerId) ? ProbeKey(row) : row.Model.PeerId!;

    /// <summary>Applies a reachability result to every row for that host and port.</summary>
    private void SetRowState(string key, bool reachable)
    {
        // A live connection is proof of life even if the host would not answer
        // the direct probe.
        var live = WhoIsLive();
        // Every row on this endpoint gets the same result, including duplicates the probe list
        // collapsed.
        foreach (var row in _recent.Where(r => string.Equals(ProbeKey(r), key, StringComparison.OrdinalIgnoreCase)))
        {
            // A live connection wins over a failed probe, so a row is Unreachable only when both
            // say no.
            row.State = reachable || live.Has(row.Model.PeerId, row.Model.Host, row.Model.Port)
                ? ConnectionState.Online
                : ConnectionState.Unreachable;
        }
    }

    /// <summary>
    /// Tests each distinct host once, in the background, and colours the rows
    /// by the result.
    /// </summary>
    private async Task ProbeRecentAsync()
    {
        // Collapse by the full endpoint, not the host alone: two connections can
        // share an address and still listen on different ports, and probing only
        // the first would colour the other from the wrong result.
        var hosts = _recent
            .GroupBy(ProbeKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Where(row => !_probingHosts.Contains(ProbeKey(row)))
            .ToList();

        if (hosts.Count == 0)
        {
            return;
        }

        await Task.WhenAll(hosts.Select(async row =>
        {
            var key = ProbeKey(row);

            // An inbound-only entry is never dialled, so there is nothing here
            // to test.
            if (row.Model.InboundOnly)
            {
                // No probe is made, but SetRowState still lets a live connection mark the row
                // Online.
                SetRowState(key, false);
                return;
            }

            var online = false;
            // This and everything before the first await run on the calling thread as each lambda
            // starts, so the key is marked busy before any other probe can look at it.
            _probingHosts.Add(key);
            try
            {
                // The probe waits at most three seconds, so one silent host cannot hold up the
                // whole refresh for long.
                online = await ApiClient.IsOnlineAsync(
                    new ConnectionInfo(row.Model.Host, row.Model.Port, "", row.Model.PinnedFingerprint ?? "",
                        row.Model.MachineName),
                    TimeSpan.FromSeconds(3));
            }
            catch
            {
                // Treated as unreachable.
            }
            finally
            {
                _probingHosts.Remove(key);
            }

            SetRowState(key, online);
        }));

        // Live connections show Online whatever the probe said.
        MarkConnectedRowsOnline();

        // Refresh the favourites with the current verdicts.
        RefreshFavoriteStates();
    }

    /// <summary>
    /// Everything that is alive right now, gathered from what this program is
    /// actually doing rather than from a probe.
    /// </summary>
    private LiveSet WhoIsLive()
    {
        var set = new LiveSet();

        // Everything connected to us by id.
        foreach (var peer in ConnectedPeerIds())
        {
            set.PeerIds.Add(peer);
        }

        // Someone who connected to us proves their machine is reachable.
        // Loopback is skipped.
        foreach (var session in _server.Sessions.Active)
        {
            // A loopback session comes from this machine and proves nothing about any saved remote
            // entry.
            if (!session.IsLoopback && !string.IsNullOrWhiteSpace(session.RemoteAddress))
            {
                set.SessionAddresses.Add(session.RemoteAddress);
            }
        }

        // What we connected to ourselves proves the same about the other end.
        foreach (var connection in _connections)
        {
            // Connections with no host are skipped, because they give no endpoint to match
            // against.
            if (connection.Info is { Host.Length: > 0 } info)
            {
                set.Endpoints.Add($"{info.Host}:{info.Port}");
            }
        }

        return set;
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while probing, and finally turns it back on even if the
        // refresh throws.
        RefreshButton.IsEnabled = false;
        try
        {
            await RefreshStatusesAsync();
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    private async void OnRecentDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click on empty space does not dial whatever row happens to be selected.
        if (!IsOverListRow(e))
        {
            return;
        }

        if (RecentList.SelectedItem is ConnectionRow row)
        {
            await ConnectToAsync(row.Model.Code);
        }
    }

    private void OnRecentMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsOverListRow(e))
        {
            // Clicking empty space clears the selection, which also disables Forget.
            RecentList.UnselectAll();
        }
    }

    private static bool IsOverListRow(MouseButtonEventArgs e) =>
        WpfHelpers.FindListBoxItem(e.OriginalSource as DependencyObject) is not null;

    private void OnRecentRightDown(object sender, MouseButtonEventArgs e)
    {
        if (WpfHelpers.FindListBoxItem(e.OriginalSource as DependencyObject) is
            { } item)
        {
            // The row under the pointer becomes the selection, so the menu acts on what was
            // right-clicked.
            RecentList.SelectedItem = item.DataContext;
        }
        e.Handled = true;
    }

    private void OnRecentMenuOpened(object sender, RoutedEventArgs e)
    {
        // The selection does not change between one right-click and the
        // next — so this is the one place the toggle's label can be right.
        var row = RecentList.SelectedItem as ConnectionRow;
        var hasSelection = row != null;
        RecentMenuConnect.IsEnabled = hasSelection;
        RecentMenuRename.IsEnabled = hasSelection;
        RecentMenuForget.IsEnabled = hasSelection;

        var hasPeerId = !string.IsNullOrEmpty(row?.Model.PeerId);
        // Favourites are keyed by peer id, so an entry without one cannot become a favourite.
        RecentMenuFavorite.IsEnabled = hasPeerId;
        RecentMenuFavorite.Header = hasPeerId && IsFavorite(row!.Model.PeerId)
            ? "Remove from favorites"
            : "Add to favorites";
    }

    private async void OnRecentConnectClick(object sender, RoutedEventArgs e)
    {
        if (RecentList.SelectedItem is ConnectionRow row)
        {
            await ConnectToAsync(row.Model.Code);
        }
    }

    /// <summary>
    /// Refreshes the session counter from a background thread.
    /// </summary>
    private void OnSessionsChangedQuiet()
    {
        // The update is queued onto the UI thread without waiting, so the caller's thread never
        // blocks on the window.
        Dispatcher.BeginInvoke(UpdateConnectionSummary);
    }
}
