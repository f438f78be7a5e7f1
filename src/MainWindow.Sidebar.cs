using Microsoft.Win32;

namespace FastShare;

/// <summary>
/// The left tree and the file list beside it. Clicking a share opens it; right-clicking a connection
/// offers rename, close, kick and block. Clicking a column header sorts the list.
/// </summary>
public partial class MainWindow
{
	// ───────────────────────────── file listing ──────────────────────────────

	private static List<ListRow> ToRows(List<Entry> entries, string path) =>
		entries.Select(entry => new ListRow
		{
			Name = entry.Name,
			RemotePath = Join(path, entry.Name),
			IsDirectory = entry.IsDirectory,
			Size = entry.Size,
			Modified = DateTimeOffset.FromUnixTimeMilliseconds(entry.ModifiedUnixMs).LocalDateTime,
			Created = DateTimeOffset.FromUnixTimeMilliseconds(entry.CreatedUnixMs).LocalDateTime,
		}).ToList();

	/// <summary>Re-lists the open folder. An unchanged listing leaves the table alone; a changed one
	/// keeps whatever was selected.</summary>
	private async Task AutoRefreshAsync()
	{
		// The flag stops overlapping passes. With no source open there is nothing to list.
		if (_source is null || _refreshing) return;

		_refreshing = true;
		try
		{
			var path = _currentPath;
			var source = _source;
			var entries = await source.ListAsync(path);
			// Capture the path and source before awaiting. If the user moved elsewhere while the
			// listing was in flight, the stale result is dropped rather than overwriting the new
			// folder's rows.
			if (path != _currentPath || source != _source) return;   // navigated away while listing

			var rows = ToRows(entries, path);
			// _rows holds the unsorted server listing, so both sides are compared in server order.
			// Only Name, Size and Modified are looked at.
			if (Unchanged(rows, _rows)) return;

			// Read the selection before ApplySort, because replacing ItemsSource drops it. Rows
			// are new objects, so they are matched back by RemotePath, ignoring case. Rows that
			// vanished are just not reselected.
			var selected = FileList.SelectedItems.Cast<ListRow>()
				.Select(r => r.RemotePath)
				.ToHashSet(StringComparer.OrdinalIgnoreCase);
			_rows = rows;
			ApplySort();

			if (selected.Count > 0)
			{
				foreach (var row in FileList.Items.Cast<ListRow>().Where(r => selected.Contains(r.RemotePath)))
					FileList.SelectedItems.Add(row);
			}
		}
		catch
		{
			// A failed pass is skipped; the next one tries again.
		}
		finally
		{
			// Cleared in finally, so a pass that throws never blocks every later one.
			_refreshing = false;
		}
	}

	// ───────────────────────────── tree building ─────────────────────────────

	/// <summary>Everything the left tree shows. A connection is a tree node whose children are its
	/// own shares. Refreshed on demand — the network poll never calls this.</summary>
	private async Task RefreshTreeAsync()
	{
		if (_connections.Count == 0)
		{
			_sidebar.Clear();
			return;
		}

		// Resolve every connection's top-level shares directly, so the tree never depends on which
		// connection happens to be active.
		var changed = _sidebar.Count == 0;
		// Iterate a snapshot. Each await lets the UI run, and closing a connection meanwhile would
		// otherwise change the collection being enumerated.
		foreach (var connection in _connections.ToList())
		{
			try
			{
				var folders = await connection.Source.ListAsync("");
				// Sorted so the SequenceEqual below is not fooled by the server returning the same
				// shares in another order. Only directories count as shares.
				var names = folders.Where(entry => entry.IsDirectory)
					.Select(entry => entry.Name)
					.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
					.ToList();
				if (connection.TopLevel is null || !connection.TopLevel.SequenceEqual(names))
				{
					connection.TopLevel = names;
					changed = true;
				}
			}
			catch
			{
				// Unreachable right now — keep its row, with whatever is known before.
				if (connection.TopLevel is null)
				{
					// First failure only. An empty list makes the connection appear with no
					// shares. Later failures leave TopLevel set and trigger no rebuild.
					connection.TopLevel = new List<string>();
					changed = true;
				}
			}
		}

		// Building the tree wipes the highlight, so only rebuild when a listing or the set of
		// connections really moved.
		var shapeChanged = _sidebar.Count(row => row.Share is null) != _connections.Count;
		// shapeChanged counts root rows against connections. It catches a connection added or
		// removed even when no listing moved. changed already starts true for an empty tree.
		if (!changed && !shapeChanged) return;

		RebuildSidebar();
		HighlightCurrentShare();
	}

	/// <summary>One tree from every connection. Each connection is a top-level node, with its own
	/// shares nested inside it — so there is no separate "connections" hierarchy to climb up.</summary>
	private void RebuildSidebar()
	{
		_sidebar.Clear();
		foreach (var connection in _connections)
		{
			// Even before its shares have been listed — a peer link shows itself immediately, so
			// the tree is never empty of connections.
			var top = connection.TopLevel ?? new List<string>();
			// Each root row is followed directly by its own shares, so a share always sits under
			// its connection.
			_sidebar.Add(new SidebarRow
			{
				Owner = connection,
				Label = connection.Name + (connection.Kind == ConnectionKind.Peer && connection.WriteApi is null ? " · download only" : ""),
			});
			foreach (var name in top)
				_sidebar.Add(new SidebarRow { Owner = connection, Share = name, Label = name });
		}
	}

	/// <summary>Highlights the share the current view belongs to — runs whenever the view changes, so
	/// the tree always agrees with where you are, even when the change came from the list itself.</summary>
	private void HighlightCurrentShare()
	{
		// Only the first segment picks the share; "Music/Live/2019" highlights "Music". An empty
		// path means the connection's top level, so its root row is chosen.
		var top = _currentPath.Length == 0 ? "" : _currentPath.Split('/')[0];
		// Raised so OnSidebarShareSelected ignores this programmatic selection instead of
		// navigating again. A null from FirstOrDefault simply clears the highlight.
		_syncingSidebar = true;
		try
		{
			// Find the row which is both on the current connection and the share being browsed —
			// never a share that merely has the same name on another connection.
			ShareSidebar.SelectedItem = _sidebar.FirstOrDefault(r =>
				ReferenceEquals(r.Owner, _active) &&
				(top.Length == 0
					? r.IsRoot
					: r.Share?.Equals(top, StringComparison.OrdinalIgnoreCase) == true));
		}
		finally
		{
			_syncingSidebar = false;
		}
	}

	/// <summary>Compares two listings so an unchanged listing does not rebuild the whole table.</summary>
	private static bool Unchanged(List<ListRow> a, List<ListRow> b)
	{
		if (a.Count != b.Count) return false;
		for (var index = 0; index < a.Count; index++)
		{
			if (a[index].Name != b[index].Name) return false;
			if (a[index].Size != b[index].Size) return false;
			if (a[index].Modified != b[index].Modified) return false;
		}
		return true;
	}

	// ─────────────────────────────── sorting ─────────────────────────────────

	/// <summary>Click a column header to sort — Explorer's own behaviour: a new column starts ascending,
	/// clicking the same column again flips it.</summary>
	private void OnHeaderClick(object sender, RoutedEventArgs e)
	{
		if (e.OriginalSource is not GridViewColumnHeader { Tag: string key }) return;

		if (_sortKey == key) _sortDescending = !_sortDescending;
		else { _sortKey = key; _sortDescending = false; }
		ApplySort();
	}

	/// <summary>Orders _rows by the chosen column, folders first. The raw list is kept, so every
	/// sort starts from the server's listing.</summary>
	private void ApplySort()
	{
		// Unknown or missing keys fall back to Name. Modified, Created and Size have no
		// tie-breaker; OrderBy is stable, so equal values keep server order.
		IOrderedEnumerable<ListRow> ordered = _sortKey switch
		{
			"Modified" => _rows.OrderBy(r => r.Modified),
			"Created" => _rows.OrderBy(r => r.Created),
			"Size" => _rows.OrderBy(r => r.Size),
			"Type" => _rows.OrderBy(r => r.TypeText, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase),
			_ => _rows.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase),
		};

		var result = ordered.ToList();
		// The reversal happens after sorting, so ties reverse too. The folder grouping below is a
		// stable sort, so it keeps this order within folders and within files. OrderByDescending
		// puts true, meaning folders, first.
		if (_sortDescending) result.Reverse();

		// Folders stay together, whichever way the rest is sorted.
		FileList.ItemsSource = result.OrderByDescending(r => r.IsDirectory).ToList();
	}

	// ──────────────────────────── sidebar clicks ─────────────────────────────

	private static string Join(string parent, string name) => parent.Length == 0 ? name : parent + "/" + name;

	/// <summary>Clicking a share (or a sub-folder) opens it — there is no sidebar button; double-click
	/// and right-click → Open do the same thing.</summary>
	private async void OnSidebarShareSelected(object sender, SelectionChangedEventArgs e)
	{
		if (_syncingSidebar) return;
		if (ShareSidebar.SelectedItem is not SidebarRow row) return;

		// Switch first, so RemotePath is compared and opened on the row's own connection.
		if (!ReferenceEquals(row.Owner, _active)) await SwitchToAsync(row.Owner);
		// Checked after the switch, against the new connection's current path.
		if (row.RemotePath == _currentPath) return;   // already there — do not reload the same listing

		await NavigateAsync(row.RemotePath);

		// The share is now open in the list, so put the selection where Explorer leaves it: on the
		// folder body, not on a highlighted row you would otherwise try to drag.
		FileList.UnselectAll();
		FileList.Focus();
	}

	/// <summary>Is there anyone to ask? Only a login connection whose person is connected back to us
	/// as a session qualifies.</summary>
	private bool CanAskForShareBack(Connection connection, out string who)
	{
		who = connection.Name;
		// Only login connections qualify; direct and peer links never do.
		if (connection.Kind is ConnectionKind.Direct or ConnectionKind.Peer) return false;

		// Matched by display name ignoring case. If two sessions share a name, the first one is
		// used.
		var session = _server.Sessions.Active.FirstOrDefault(sess => !sess.IsLoopback && sess.DisplayName.Equals(connection.Name, StringComparison.OrdinalIgnoreCase));
		if (session is null) return false;
		who = session.DisplayName;
		return true;
	}

	/// <summary>Send the question — the other person has to answer before anything can be shared back.</summary>
	private void AskForShareBack(string name)
	{
		var peer = _server.Sessions.Active.FirstOrDefault(s => !s.IsLoopback && s.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase));
		// Looked up again by name, since the session may have left. A refused request is reported
		// the same way as a departure.
		if (peer is null || !_server.Sessions.AskForShareBack(peer.PeerId))
		{
			MessageBox.Show(this, $"{name} is not connected any more.", "Cannot ask", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}

		ActivityLog.Note(TransferDirection.Upload, $"Asked {name} to share their folders back", LogKind.Network);
		MessageBox.Show(this,
			$"{name} has been asked to share their folders back.\r\n\r\nIt will appear on their screen within a few seconds. They have to agree — you\r\ncannot start sharing on someone else's PC.",
			"Asked to share back", MessageBoxButton.OK, MessageBoxImage.Information);
	}

	private void OnSidebarRightDown(object sender, MouseButtonEventArgs e)
	{
		// Select what was right-clicked, so the target-less menu ops below always agree with the row
		// you pointed at — Explorer's own right-click.
		if (WpfHelpers.FindListBoxItem(e.OriginalSource as DependencyObject) is { } item)
		{
			// Selects the pointed-at row without navigating, because the guard makes
			// OnSidebarShareSelected return early.
			_syncingSidebar = true;
			try
			{
				ShareSidebar.SelectedItem = item.DataContext;  // the same SidebarRow we just built
			}
			finally
			{
				_syncingSidebar = false;
			}
		}
		// Marked handled even when no row was hit, so the list's own right-button handling never
		// runs.
		e.Handled = true;
	}

	/// <summary>Click on the connection itself (not on a share) — back to the top-level view.</summary>
	private async void OnSidebarRootClick(object sender, RoutedEventArgs e)
	{
		if (_source is null || _currentPath.Length == 0) return;
		await NavigateAsync("");
	}

	/// <summary>Shapes the menu for the selected row — a share gets Open and Download, a connection
	/// gets Rename, Close and the peer controls.</summary>
	private void OnSidebarMenuOpened(object sender, RoutedEventArgs e)
	{
		// The menu belongs to the row you pointed at — the right-click already selected it.
		var selected = ShareSidebar.SelectedItem as SidebarRow;
		var row = selected is { IsRoot: false } ? selected : null;
		var connection = selected?.Owner;
		var isShare = selected is { IsRoot: false };

		SidebarMenuOpen.Visibility = isShare ? Visibility.Visible : Visibility.Collapsed;
		SidebarMenuOpen.IsEnabled = isShare;
		SidebarMenuOpen.Header = "Open";

		SidebarMenuDownload.Visibility = row is null ? Visibility.Collapsed : Visibility.Visible;
		SidebarMenuDownload.Header = row is null ? "Download this folder" : $"Download \"{row.Label}\"";

		// A direct link has no nickname to change.
		SidebarMenuRename.Visibility = selected is { IsRoot: true } && connection?.Kind != ConnectionKind.Direct ? Visibility.Visible : Visibility.Collapsed;

		SidebarMenuClose.Visibility = selected is { IsRoot: true } ? Visibility.Visible : Visibility.Collapsed;

		var peerControls = selected is { IsRoot: true } && selected.Owner.Kind != ConnectionKind.Direct;
		SidebarMenuSeparator.Visibility = peerControls ? Visibility.Visible : Visibility.Collapsed;
		SidebarMenuReject.Visibility = peerControls ? Visibility.Visible : Visibility.Collapsed;
		SidebarMenuBlock.Visibility = peerControls ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>Close one connection — the tree and the saved list both update.</summary>
	private void OnSidebarDisconnectClick(object sender, RoutedEventArgs e)
	{
		if (ShareSidebar.SelectedItem is SidebarRow { IsRoot: true } root)
			CloseConnection(root.Owner, remember: true);
	}

	/// <summary>The ✕ on an unselected row — closes that connection without selecting it.</summary>
	private void OnSidebarRowCloseClick(object sender, RoutedEventArgs e)
	{
		if (sender is FrameworkElement { Tag: SidebarRow { IsRoot: true } row })
			CloseConnection(row.Owner, remember: true);
		// Handled so the click does not also select the row, which would navigate into it.
		e.Handled = true;
	}

	/// <summary>Kick: cut the session now; they may come back after a restart. Use Block for
	/// "do not let this person back in".</summary>
	private void OnSidebarRejectClick(object sender, RoutedEventArgs e)
	{
		if (ShareSidebar.SelectedItem is not SidebarRow { IsRoot: true } root) return;
		// With no resolvable peer id, Kick does nothing and shows no message.
		var peerId = PeerIdOf(root.Owner);
		if (peerId is null) return;

		// The default answer is No, so Enter alone does not kick.
		if (MessageBox.Show(this,
				$"Kick {root.Owner.Name}?\r\n\r\nThey lose access now and cannot reconnect until you restart FastShare.",
				"Kick", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
			return;

		// The session is cut and its tunnel dropped before the connection closes. remember is
		// false here, while a plain close passes true.
		_server.Sessions.RejectPeer(peerId);
		_server.Tunnels.Drop(peerId);
		CloseConnection(root.Owner, remember: false);
		ActivityLog.Note(TransferDirection.Upload, $"Kicked {root.Owner.Name}", LogKind.Network);
		UpdateConnectionSummary();
	}

	/// <summary>Permanent: cut the session AND refuse every future reconnect. The peer id is what gets
	/// persisted in the block list and kept across restarts.</summary>
	private void OnSidebarBlockClick(object sender, RoutedEventArgs e)
	{
		if (ShareSidebar.SelectedItem is not SidebarRow { IsRoot: true } root) return;
		var peerId = PeerIdOf(root.Owner);
		if (peerId is null) return;

		if (MessageBox.Show(this,
				$"Block {root.Owner.Name}?\r\n\r\nThey lose access now and can never reconnect until you unblock them (Connections tab, under Favorites).",
				"Block", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
			return;

		// Checked by peer id ignoring case, so blocking twice adds no second entry. The session is
		// still revoked and the tunnel dropped either way.
		if (!_config.Blocked.Any(b => string.Equals(b.PeerId, peerId, StringComparison.OrdinalIgnoreCase)))
		{
			_config.Blocked.Add(new BlockedPeer { PeerId = peerId, Username = root.Owner.Name, BlockedUtc = DateTime.UtcNow });
			_config.Save();
		}

		_server.Sessions.Revoke(peerId, "blocked");
		_server.Tunnels.Drop(peerId);
		CloseConnection(root.Owner, remember: false);
		ActivityLog.Note(TransferDirection.Upload, $"Blocked {root.Owner.Name}", LogKind.Network);
		UpdateConnectionSummary();
		RefreshBlocked();
	}

	/// <summary>Renames one peer or saved host — the login IP is still what is connected to, so this is
	/// safe to do anytime. Clearing the field restores the name the host itself announces.</summary>
	private void OnSidebarRenameClick(object sender, RoutedEventArgs e)
	{
		if (ShareSidebar.SelectedItem is not SidebarRow { IsRoot: true } root || root.Owner.Kind == ConnectionKind.Direct) return;
		var connection = root.Owner;

		var input = PromptDialog.Ask(this, "Rename", $"Name for {connection.Name}:", connection.Name);
		// Null means cancelled. An empty or whitespace-only answer resets the name after the Trim
		// below.
		if (input is null) return;   // cancelled — keep the old name

		var name = input.Trim();
		var peerId = PeerIdOf(connection);
		if (peerId is not null)
		{
			// A peer line — the nickname is on its SESSION row, the one that survives its departure.
			var current = connection.Peer?.Username ?? connection.Info?.MachineName ?? connection.Name;
			SetNickname(peerId, current, name.Length == 0 ? null : name);
			// On reset the label reverts at once to the announced name.
			if (name.Length == 0) connection.Name = current;
		}
		else if (connection.Info is { } info)
		{
			// A saved host is matched by host and port. With no saved entry nothing is stored, but
			// the views below still rebuild.
			var saved = _config.Recent.FirstOrDefault(r => r.Port == info.Port && r.Host.Equals(info.Host, StringComparison.OrdinalIgnoreCase));
			if (saved is not null)
			{
				saved.Name = name.Length == 0 ? null : name;
				_config.Save();
				ReloadRecent();
				connection.Name = saved.Name ?? info.DisplayName;
			}
		}
		// Every place that shows the connection's name is rebuilt, with the tree first so the
		// highlight can be reapplied.
		RebuildSidebar();
		HighlightCurrentShare();
		RebuildCrumbs();
		UpdateConnectionSummary();
	}

	/// <summary>The peer's id for this connection — which is exactly what a tunnel dictionary is
	/// keyed by. A peer connection carries it (Id = "peer:" + id); a login connection resolves the
	/// same thing through its login IP.</summary>
	private string? PeerIdOf(Connection connection)
	{
		// A peer id is stored as "peer:" plus the id, so "peer:abc" gives "abc".
		if (connection.Kind == ConnectionKind.Peer) return connection.Id["peer:".Length..];
		if (connection.Kind == ConnectionKind.Direct || connection.Info is null) return null;

		// A live session whose address matches the login host wins. Otherwise the id saved with
		// the recent host is used, so a person who is offline can still be blocked. Only the host
		// is compared, not the port.
		var session = _server.Sessions.Active.FirstOrDefault(sess =>
			!sess.IsLoopback && sess.RemoteAddress.Equals(connection.Info!.Host, StringComparison.OrdinalIgnoreCase));
		return session?.PeerId ?? _config.Recent.FirstOrDefault(r => r.Host.Equals(connection.Info!.Host, StringComparison.OrdinalIgnoreCase))?.PeerId;
	}

	/// <summary>Asks the selected peer to share their folders back.</summary>
	private void OnSessionConnectClick(object sender, RoutedEventArgs e)
	{
		if (SessionList.SelectedItem is not SessionStore.Session session) return;
		AskForShareBack(session.DisplayName);
	}

	/// <summary>Rename whichever peer is selected — same rule as the sidebar's Rename: empty restores
	/// the name the peer announced, and the change is remembered by identity.</summary>
	private void OnSessionRenameClick(object sender, RoutedEventArgs e)
	{
		if (SessionList.SelectedItem is not SessionStore.Session session) return;
		var input = PromptDialog.Ask(this, "Rename", $"Name for {session.Username}:", session.DisplayName);
		if (input is null) return;
		SetNickname(session.PeerId, session.Username, input);
	}

	/// <summary>Asks the person behind the selected connection to share their folders back.</summary>
	private void OnSidebarAskShareBackClick(object sender, RoutedEventArgs e)
	{
		if (ShareSidebar.SelectedItem is SidebarRow { IsRoot: true } root) AskForShareBack(root.Owner.Name);
	}

	/// <summary>Explicit keyboard/menu Open — switch to the connection first if needed, then navigate.</summary>
	private async void OnSidebarOpenClick(object sender, RoutedEventArgs e)
	{
		if (ShareSidebar.SelectedItem is not SidebarRow row) return;
		if (!ReferenceEquals(row.Owner, _active)) await SwitchToAsync(row.Owner);
		await NavigateAsync(row.RemotePath);
	}

	/// <summary>Download a shared folder directly from the sidebar, without opening it first.</summary>
	private async void OnSidebarDownloadClick(object sender, RoutedEventArgs e)
	{
		if (ShareSidebar.SelectedItem is not SidebarRow { } share || share.IsRoot) return;
		if (!ReferenceEquals(share.Owner, _active)) await SwitchToAsync(share.Owner);

		// The share is downloaded as one folder row built from the sidebar entry.
		await DownloadToChosenFolderAsync([new ListRow { Name = share.Label, RemotePath = share.RemotePath, IsDirectory = true }],
			$"Save \"{share.Label}\" to");
	}

	/// <summary>Asks where to save, then downloads the rows there; the peer is told a location is being chosen.</summary>
	private async Task DownloadToChosenFolderAsync(List<ListRow> rows, string title)
	{
		var preparing = new Preparing(_active?.Api, true);
		preparing.Say("location");
		var dialog = new OpenFolderDialog
		{
			Title = title,
		};
		if (Directory.Exists(_config.LastDestination)) dialog.InitialDirectory = _config.LastDestination;

		// A cancelled pick clears the preparing notice, and no destination is saved.
		if (dialog.ShowDialog(this) != true)
		{
			preparing.Clear();
			return;
		}

		_config.LastDestination = dialog.FolderName;
		_config.Save();
		await DownloadToAsync(rows, dialog.FolderName, null, 1, preparing);
	}

	// ─────────────────────────────── file list ───────────────────────────────

	private void OnFileListMouseUp(object sender, MouseButtonEventArgs e)
	{
		if (_marqueeFrom is not null) EndMarquee();
	}

	/// <summary>A double-click opens a row; over empty space it does nothing (Explorer's own
	/// behaviour).</summary>
	private async void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
	{
		// Checked first because SelectedItem can still hold an earlier row when empty space is
		// double-clicked.
		if (!IsOverRow(e.OriginalSource as DependencyObject)) return;

		if (FileList.SelectedItem is not ListRow row) return;
		if (row.IsDirectory)
			await NavigateAsync(row.RemotePath);
		else
			OnDownloadClick(sender, e);   // a file - download it
	}

	// ───────────────────────── back / forward / up ───────────────────────────

	private async void OnBackClick(object sender, RoutedEventArgs e)
	{
		if (_history.Count == 0) return;
		// Back pushes the current path onto forward. pushHistory is false so the move does not
		// push onto history as well.
		_forward.Push(_currentPath);
		await NavigateAsync(_history.Pop(), pushHistory: false);
	}

	private async void OnUpClick(object sender, RoutedEventArgs e)
	{
		if (_currentPath.Length == 0) return;
		var cut = _currentPath.LastIndexOf('/');
		// "a/b/c" goes up to "a/b", and "a" goes up to "".
		await NavigateAsync(cut < 0 ? "" : _currentPath[..cut]);
	}

	// ─────────────────────────────── selection ───────────────────────────────

	private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

	private void UpdateButtons()
	{
		var connected = _source is not null;
		var picked = FileList.SelectedItems.Count > 0;
		var inAShare = _currentPath.Length > 0;

		DownloadButton.IsEnabled = connected && picked;
		// Uploads go into a share, never into the top-level list of shares.
		UploadButton.IsEnabled = CanSendHere && inAShare;
		DeleteButton.IsEnabled = CanDeleteHere && picked && !_deleting;
		// Enabled while anything is connected in either direction: an open source, a non-loopback
		// session or a usable tunnel.
		DisconnectButton.IsEnabled = connected || _server.Sessions.Active.Any(x => !x.IsLoopback) || _server.Tunnels.Usable.Count > 0;
		CancelButton.Visibility = AnyRunning ? Visibility.Visible : Visibility.Collapsed;
	}

	// ──────────────────────────── breadcrumbs ────────────────────────────────

	private void RebuildCrumbs()
	{
		var crumbs = new List<Crumb>();
		var rootName = _active?.Name ?? "All shares";
		// RemoveEmptyEntries turns "a//b" into "a" and "b".
		var segments = _currentPath.Length == 0 ? Array.Empty<string>() : _currentPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
		crumbs.Add(new Crumb(rootName, "", segments.Length == 0));

		var accumulated = "";
		for (var index = 0; index < segments.Length; index++)
		{
			accumulated = accumulated.Length == 0 ? segments[index] : accumulated + "/" + segments[index];
			// "Music/Live" yields crumbs for the root (""), Music ("Music") and Live
			// ("Music/Live"), with only the last one marked current.
			crumbs.Add(new Crumb(segments[index], accumulated, index == segments.Length - 1));
		}
		Crumbs.ItemsSource = crumbs;

		// The editable address the button drops down — updated together with the breadcrumbs, so
		// no navigation path can forget to refresh it.
		_addressText = BuildAddressText(rootName, segments);
		// Deferred to Loaded priority, so the scroll runs after the new crumbs are laid out.
		Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
			() => CrumbScroller.ScrollToRightEnd());
	}

	/// <summary>Root name plus every segment of the current path, slash-separated.</summary>
	private static string BuildAddressText(string rootName, string[] segments)
	{
		// "PC" with segments Music and Live gives "PC/Music/Live".
		return segments.Length == 0 ? rootName : rootName + "/" + string.Join("/", segments);
	}

	private void OnCopyAddressClick(object sender, RoutedEventArgs e) => CopyToClipboard(_addressText);

	private void OnCopyFolderNameClick(object sender, RoutedEventArgs e)
	{
		// At the top the whole address is copied. For "a" LastIndexOf returns -1, so the slice
		// starts at 0 and copies the whole segment.
		CopyToClipboard(_currentPath.Length == 0
			? _addressText
			: _currentPath[(_currentPath.LastIndexOf('/') + 1)..]);
	}

	/// <summary>Clipboard calls fail when another program happens to hold it at the same moment — say
	/// so rather than claiming "Copied:" for something that did not happen.</summary>
	private void CopyToClipboard(string? text)
	{
		// Nothing to copy leaves the status text unchanged.
		if (string.IsNullOrEmpty(text)) return;
		try
		{
			Clipboard.SetText(text);
			TransferText.Text = $"Copied: {text}";
		}
		catch (Exception exception)
		{
			Diagnostics.Log("clipboard", "copy failed", exception);
			TransferText.Text = "Could not copy — another program is using the clipboard.";
		}
	}

	private async void OnCrumbClick(object sender, RoutedEventArgs e)
	{
		// Clicking the crumb for the current folder does not reload it.
		if (sender is Button { Tag: string path } && path != _currentPath)
			await NavigateAsync(path);
	}

	private async void OnForwardClick(object sender, RoutedEventArgs e)
	{
		if (_forward.Count == 0) return;
		var target = _forward.Pop();
		// The mirror of Back: the current path goes onto history before moving forward.
		_history.Push(_currentPath);
		await NavigateAsync(target, pushHistory: false);
	}

	/// <summary>
	/// Each right needs both the active connection's CanWrite and the matching grant. A null grant
	/// denies all three.
	/// </summary>
	private bool CanWriteHere => _active?.CanWrite == true;
	private bool CanSendHere => CanWriteHere && _granted?.Send == true;
	private bool CanModifyHere => CanWriteHere && _granted?.Modify == true;
	private bool CanDeleteHere => CanWriteHere && _granted?.Delete == true;
}
