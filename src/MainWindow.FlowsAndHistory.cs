namespace FastShare;

public partial class MainWindow : Window
{
    private void SyncPeerFlows()
    {
        var flows = TrafficMonitor.Active();
        // The rate comes from a meter per direction, not per flow. Every flow in the same
        // direction therefore shows the same combined rate, and a direction with no flow shows
        // zero.
        _servedInRate = flows.Exists(f => f.Direction == TransferDirection.Download)
            ? _servedInMeter.BytesPerSecond : 0;
        _servedOutRate = flows.Exists(f => f.Direction == TransferDirection.Upload)
            ? _servedOutMeter.BytesPerSecond : 0;
        // The drives on this PC, taken from the shared folders.
        string? localDrive = DriveDetect.Label(DriveDetect.ForPaths(_config.Folders));
        if (localDrive == "?") localDrive = null;  // No fixed disk to show, so there is nothing to say about this PC.

        foreach (var flow in flows)
        {
            // Each running flow has a row.
            if (!_flowRows.TryGetValue(flow.Key, out var row))
            {
                row = AddTransferRow(new HistoryEntry
                {
                    WhenUtc = flow.StartedUtc, Sent = flow.Direction == TransferDirection.Upload,
                    Peer = FlowName(flow.Key, flow.PeerName), PeerDriven = true,
                });
                _flowRows[flow.Key] = row;
                // The key is copied so the closure holds a string, not this pass's snapshot. Each
                // time the details are asked for, the latest snapshot is looked up, and an empty
                // list comes back once the flow has gone.
                string key = flow.Key;
                row.DetailsProvider = () =>
                {
                    var current = TrafficMonitor.Find(key);
                    return current == null ? new List<string>() : DescribeContents(current);
                };
                // Sits inside the new-row branch, so each flow notifies once, when it is first
                // seen.
                NotifyIfAway(flow.Direction == TransferDirection.Download
                    ? ("Incoming files", flow.PeerName + " is sending you files.")
                    : ("Files being downloaded", flow.PeerName + " is downloading from you."));
            }
            row.Checking = flow.Checking;
            UpdateRow(row, flow.Bytes, flow.Files, flow.Folders, flow.Seconds,
                flow.Direction == TransferDirection.Upload ? _servedOutRate : _servedInRate, flow.Total);
            // Drives are set on the row: this PC is the source of an upload and the destination of a download.
            if (flow.Direction == TransferDirection.Upload)
            {
                row.Entry.SourceDrive = localDrive;
                row.Entry.DestDrive = flow.PeerDrive;
            }
            else
            {
                row.Entry.SourceDrive = flow.PeerDrive;
                row.Entry.DestDrive = localDrive;
            }
        }

        // Rows the Transfers tab shows as [queued] before the folder transfer itself starts, so somebody waiting is not invisible during listing or the overwrite decision.
        var queued = TrafficMonitor.Queued();
        foreach (var waiting in queued)
        {
            if (!_queuedFlowRows.TryGetValue(waiting.Key, out var row))
            {
                row = AddTransferRow(new HistoryEntry
                {
                    WhenUtc = waiting.SinceUtc, Sent = waiting.Direction == TransferDirection.Upload,
                    Peer = FlowName(waiting.Key, waiting.PeerName), PeerDriven = true,
                });
                _queuedFlowRows[waiting.Key] = row;
            }
            var (heading, detail) = PreparingText(waiting);
            // Only touched when something changed, so the row is not re-rendered on every pass.
            if (row.QueuePosition != waiting.Position || row.Preparing != heading)
            {
                row.QueuePosition = waiting.Position;
                row.Preparing = heading;
                row.PreparingDetail = detail;
                row.Refresh();
            }
        }

        // A transfer refused for lack of free space ends its row with the reason.
        foreach (var notice in TrafficMonitor.DrainNoSpace())
        {
            string person = FlowName(notice.Key, notice.PeerName);
            string text = notice.Direction == TransferDirection.Upload
                ? $"Not enough free space on {person}'s PC: needs {Format.Bytes(notice.Need)}, {Format.Bytes(notice.Free)} free"
                : $"Not enough free space on this PC for {person}'s files: needs {Format.Bytes(notice.Need)}, {Format.Bytes(notice.Free)} free";
            // The finish reuses the queued row by taking it out of _queuedFlowRows here. That is
            // why this loop must run before the cleanup loop below, which would otherwise drop the
            // row from the Transfers list before it shows the reason.
            if (!_queuedFlowRows.Remove(notice.Key, out var noSpaceRow))
                noSpaceRow = AddTransferRow(new HistoryEntry
                {
                    WhenUtc = DateTime.UtcNow, Sent = notice.Direction == TransferDirection.Upload,
                    Peer = person, PeerDriven = true,
                });
            // Clears the queued state so the row shows the finishing text and not a position.
            noSpaceRow.QueuePosition = 0;
            noSpaceRow.Preparing = noSpaceRow.PreparingDetail = null;
            FinishRow(noSpaceRow, text);
            ActivityLog.Note(notice.Direction, text, LogKind.Transfer);
            NotifyIfAway(("Not enough space", text + "."));
        }
        // ToList is needed because entries are removed while iterating. Keys that are no longer
        // queued lose their row; finished no-space rows were already taken out above, so they
        // stay.
        foreach (var key in _queuedFlowRows.Keys.Where(k => !queued.Exists(q => q.Key == k)).ToList())
        {
            _transfers.Remove(_queuedFlowRows[key]);
            _queuedFlowRows.Remove(key);
            UpdateTransferEmpty();
        }

        // With nothing running, the first queued person is shown with a count of the rest. For
        // example, three waiting adds "(+2 more waiting)".
        _peerActivity = flows.Count switch
        {
            0 => queued.Count > 0 ? PreparingText(queued[0]).detail + (queued.Count > 1 ? $" (+{queued.Count - 1} more waiting)" : "") : null,
            1 => DescribeFlow(flows[0], _flowRows.GetValueOrDefault(flows[0].Key)),
            // Somebody picking files has not put a size on them yet, so including them in the byte total would show values that fell when they finished choosing.
            _ => $"{flows.Count} people transferring — " +
                 (flows.All(f => f.Total > 0)
                     ? $"{Format.Bytes(flows.Sum(f => f.Bytes))} / {Format.Bytes(flows.Sum(f => f.Total))}"
                     : $"{Format.Bytes(flows.Sum(f => f.Bytes))} so far"),
        };

        // Long enough to skip the pause between files on a slow link, short enough that a cancellation shows quickly.
        foreach (var flow in TrafficMonitor.Sweep(TimeSpan.FromSeconds(2.5)))
        {
            // Folders are logged for every swept flow, even one that never had a row.
            foreach (string folder in flow.FolderNames) ActivityLog.Folder(flow.Direction, folder);
            if (!_flowRows.Remove(flow.Key, out var row)) continue;
            // The rate is passed as zero because the flow has stopped moving.
            UpdateRow(row, flow.Bytes, flow.Files, flow.Folders, flow.Seconds, 0, 0);
            // The file list is kept on the row, since the flow itself is gone after this.
            row.Details = DescribeContents(flow);
            row.DetailsProvider = null;
            // A stop reason takes priority over flow.Problem. With a known total, the message
            // reads "Stopped at <moved> of <total> - <reason>".
            string? problem = flow.Stopped is { } stopped
                ? flow.Total > 0 ? $"Stopped at {Format.Bytes(flow.Bytes)} of {Format.Bytes(flow.Total)} - {stopped}" : "Stopped - " + stopped
                : null;
            FinishRow(row, problem ?? flow.Problem);
            // A flow that moved nothing and was not stopped raises no notification.
            if (problem != null)
                NotifyIfAway(("Transfer stopped", flow.PeerName + ": " + problem + "."));
            else if (flow.Bytes > 0)
                NotifyIfAway(flow.Direction == TransferDirection.Download
                    ? ("Files received", $"{flow.PeerName} sent you {flow.Files:N0} file(s), {Format.Bytes(flow.Bytes)}.")
                    : ("Download finished", $"{flow.PeerName} downloaded {flow.Files:N0} file(s), {Format.Bytes(flow.Bytes)} from you."));
            // Saved to History, since the row itself is not retained.
            if (flow.Bytes > 0)
            {
                row.Entry.FileNames = [.. flow.Names];
                // Empty folder names are left out.
                row.Entry.FolderNames = [.. flow.FolderNames.Where(f => f.Length > 0)];
                if (flow.Direction == TransferDirection.Upload)
                {
                    // The drives are set again from this pass's values before the entry is stored.
                    row.Entry.SourceDrive = localDrive;
                    row.Entry.DestDrive = flow.PeerDrive;
                }
                else
                {
                    row.Entry.SourceDrive = flow.PeerDrive;
                    row.Entry.DestDrive = localDrive;
                }
                RecordHistory(row.Entry);
                // A floor of 1 ms keeps the average rate from dividing by zero on an instant
                // transfer.
                double secs = Math.Max(flow.Seconds, 0.001);
                Diagnostics.Log("transfer", $"{flow.Direction} (peer-driven) · {flow.Files:N0} files · {Format.Bytes(flow.Bytes)} · {secs:0.0}s · avg {Format.Rate(flow.Bytes / secs)} · " +
                                   $"drives {row.Entry.SourceDrive ?? "?"}→{row.Entry.DestDrive ?? "?"} · peer {flow.PeerName}" +
                                   (problem == null ? "" : " · INCOMPLETE: " + problem));
                // The totals are saved after every finished peer transfer that moved bytes.
                CommitLifetime();
            }
        }
    }

    /// <summary>The per-file list under a peer-driven transfer's name: a header with the file count, then each name indented.</summary>
    private static List<string> DescribeContents(FlowSnapshot flow)
    {
        var lines = new List<string> { $"Files ({flow.Files:N0})" };
        lines.AddRange(flow.Names.Select(n => "    " + n));
        // Names may hold fewer entries than Files. For example, 120 files with 100 names adds
        // "…and 20 more".
        if (flow.Files > flow.Names.Count) lines.Add($"    …and {flow.Files - flow.Names.Count:N0} more");
        return lines;
    }

    private string FlowName(string key, string reported) => DisplayNameOf(TrafficMonitor.PeerOf(key), reported);

    /// <summary>
    /// A negative count shows as 0. Only exactly 1 uses the singular, so 0 reads "0 files".
    /// </summary>
    private static string FilesLeft(int left) => $"{Math.Max(left, 0):N0} file{(left == 1 ? "" : "s")} left";

    /// <summary>What a queued row says while its transfer has not started yet: a heading, then the detail line with the person and what they are doing.</summary>
    private (string? heading, string detail) PreparingText(TrafficMonitor.QueuedFlow waiting)
    {
        string name = FlowName(waiting.Key, waiting.PeerName);
        bool sending = waiting.Direction == TransferDirection.Upload;
        // An unknown stage gives a null heading, and the row then shows only the queue position.
        return waiting.Stage switch
        {
            "location"  => ("Choosing a folder", name + " is picking where to save it"),
            "picking"   => ("Choosing files", name + " is choosing what to send you"),
            "listing"   => ("Getting file list", $"{name} is {(sending ? "getting the file list ready" : "getting ready to send you files")}"),
            "overwrite" => ("Checking files", $"{name} is {(sending ? "deciding what to do with files they already have" : "deciding whether to replace files you already have")}"),
            _           => (null, $"{name} has queued {(sending ? "a download from you" : "files to send you")} · position {waiting.Position}"),
        };
    }

    private string DescribeFlow(FlowSnapshot flow, SessionRow? row)
    {
        string name = FlowName(flow.Key, flow.PeerName);
        string dir = flow.Direction == TransferDirection.Upload ? "is downloading from you" : "is sending you files";
        // Without the total there is nothing to compare against, so only the bytes moved are shown.
        string size = flow.Total > 0 ? Format.Bytes(flow.Bytes) + " / " + Format.Bytes(flow.Total) : Format.Bytes(flow.Bytes);
        // While the files are being checked, the time elapsed is shown instead of the time
        // remaining.
        if (flow.Checking)
            return $"{name}: all {flow.Files:N0} files, {size} moved · checking the files on both PCs" +
                   $" · {Format.Duration((DateTime.UtcNow - flow.StartedUtc).TotalSeconds)} elapsed";
        // TotalFiles of 0 means the file count is not known yet, so the files so far are shown
        // instead of the files left.
        string scope = flow.TotalFiles > 0 ? FilesLeft(flow.TotalFiles - flow.Files) : $"{flow.Files:N0} files so far";
        return $"{name} {dir} — {scope}, {size} · {Format.Duration((DateTime.UtcNow - flow.StartedUtc).TotalSeconds)} elapsed" +
               (row?.SecondsLeft is double rem ? $" · {Format.Duration(rem)} remaining" : "");
    }

    private void OnShowBatchClick(object sender, RoutedEventArgs e)
    {
        // Only entries that carry a file list open the dialog.
        if ((sender as FrameworkElement)?.DataContext is not LogEntry { Details: { } names } entry) return;
        new DetailsDialog(this, entry.Text, names).ShowDialog();
    }

    /// <summary>Takes part in the running top-10 only when it is larger than the smallest of the ten already recorded. The check is made on the UI thread, where the list is changed.</summary>
    private void OnFileCompleted(TransferDirection direction, string name, long size, string? peer)
    {
        // 1,048,576 bytes is 1 MiB.
        if (size < 1048576) return;   // Nothing this small belongs in a list that is about the larger files.
        // The check and the change both run on the dispatcher, one after another. Two completions
        // arriving together therefore cannot both pass against the same smallest entry.
        Dispatcher.BeginInvoke(() =>
        {
            // With fewer than ten records the bar is zero, so any file of 1 MiB or more gets in.
            long smallest = _config.BiggestTransfers.Count < 10 ? 0 : _config.BiggestTransfers.Min(r => r.Bytes);
            // A file equal in size to the current smallest does not displace it.
            if (_config.BiggestTransfers.Count >= 10 && size <= smallest) return;
            _config.BiggestTransfers.Add(new TransferRecord
            {
                FileName = Path.GetFileName(name.Replace('/', Path.DirectorySeparatorChar)),
                Bytes = size, Sent = direction == TransferDirection.Upload,
                // Passed in by the caller when known, since the selected connection need not be the one the file came from.
                Peer = peer ?? CurrentPeerName(), WhenUtc = DateTime.UtcNow,
            });
            // Re-sorted and cut to ten, so adding an eleventh drops the smallest.
            _config.BiggestTransfers = [.. _config.BiggestTransfers.OrderByDescending(r => r.Bytes).Take(10)];
            _config.Save();
            RefreshBiggest();
        });
    }

    private string CurrentPeerName() => PeerNameOf(_active);

    /// <summary>The name to show for a connection: "You" for this machine, otherwise the person behind it.</summary>
    private string PeerNameOf(Connection? connection)
    {
        // Order matters: a direct connection is always "You", a lone tunnel uses its username, and
        // no Info falls back to "You".
        if (connection is { Kind: ConnectionKind.Direct }) return "You";
        if (connection?.Source is PeerTunnel lone) return lone.Username;
        if (connection?.Info is not { } info) return "You";
        return IsLoopbackAddress(info.Host) ? "You (localhost)" : NameFor(info);
    }

    /// <summary>A connection on this very machine, by name or by loopback address.</summary>
    private static bool IsLoopbackAddress(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        // ::ffff:127.0.0.1 is how a 127.0.0.1 connection arrives on a dual-stack listener, so it must count as loopback too.
        IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip);

    private void RecordHistory(HistoryEntry entry)
    {
        // Trimmed rather than rejected, so an unusually large transfer is still recorded.
        if (entry.FileNames is { Count: > HistoryNameCap } names) entry.FileNames = [.. names.Take(HistoryNameCap)];
        if (entry.FolderNames is { Count: > HistoryNameCap } folders) entry.FolderNames = [.. folders.Take(HistoryNameCap)];
        _config.History.Add(entry);
        while (_config.History.Count > MaxHistory) _config.History.RemoveAt(0);
        // On every record, all entries older than the newest HistoryDetailKept lose their file
        // lists.
        for (int i = 0; i < _config.History.Count - HistoryDetailKept; i++)
            HistoryDetails.Delete(_config.History[i]);   // The rest keep their metadata but not their file lists.
        _config.Save();
        RefreshHistory();
    }

    private void RefreshHistory()
    {
        // Only the displayed copy is sorted newest first. _config.History stays in the order
        // entries were added, which the RemoveAt(0) cap relies on to drop the oldest.
        var rows = _config.History.OrderByDescending(h => h.WhenUtc).Select(h => new HistoryRow { Entry = h }).ToList();
        HistoryList.ItemsSource = rows;
        HistoryEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        long total = _config.History.Sum(h => h.Bytes);
        HistorySummary.Text = rows.Count == 0
            ? "Nothing recorded yet."
            : $"{rows.Count:N0} transfers · {Format.Bytes(total)} moved in total";
    }

    private void OnClearHistoryClick(object sender, RoutedEventArgs e)
    {
        if (_config.History.Count == 0) return;
        var result = MessageBox.Show(this,
            $"Delete all {_config.History.Count:N0} history entries?\r\n\r\n" +
            "This cannot be undone. All-time totals and the top ten are not affected.",
            "Clear history", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (result != MessageBoxResult.Yes) return;
        _config.History.Clear();
        _config.Save();
        RefreshHistory();
    }

    private void OnClearStatsClick(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(this,
            "Reset the all-time totals?\r\n\r\n" +
            "This cannot be undone. The top ten and the History tab are not affected.",
            "Reset totals", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (result != MessageBoxResult.Yes) return;
        _config.LifetimeDownloadedBytes = 0;
        _config.LifetimeUploadedBytes = 0;
        _config.LifetimeDownloadedFiles = 0;
        _config.LifetimeUploadedFiles = 0;
        // The screen can still show a peak and largest file after this. Both are displayed as the
        // maximum with this session's values, which are not reset.
        _config.LifetimeLargestFileBytes = 0;
        _config.LifetimePeakBytesPerSecond = 0;
        _config.LifetimeRuns = 0;
        // Restarts the "since" date shown under the totals.
        _config.FirstRunUtc = DateTime.UtcNow;
        // Restart from zero so the values already on screen are cleared too, rather than only applying from the next launch.
        _baseDownBytes = -ActivityLog.DownloadedBytes;
        _baseUpBytes = -ActivityLog.UploadedBytes;
        _baseDownFiles = -ActivityLog.DownloadedFiles;
        _baseUpFiles = -ActivityLog.UploadedFiles;
        _config.Save();
        UpdateLifetime();
    }

    private void OnClearBiggestClick(object sender, RoutedEventArgs e)
    {
        if (_config.BiggestTransfers.Count == 0) return;
        var result = MessageBox.Show(this,
            "Clear the top ten biggest transfers?\r\n\r\n" +
            "This cannot be undone. The all-time totals and the History tab are not affected.",
            "Reset top 10", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (result != MessageBoxResult.Yes) return;
        _config.BiggestTransfers.Clear();
        _config.Save();
        RefreshBiggest();
    }

    private void RefreshBiggest()
    {
        var rows = _config.BiggestTransfers
            .OrderByDescending(r => r.Bytes)
            .Select((r, i) => new BiggestRow { Rank = i + 1, Record = r })
            .ToList();
        BiggestList.ItemsSource = rows;
        BiggestEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The saved total and this session's so far, added together for display only.</summary>
    private void UpdateLifetime()
    {
        if (!LifeDownBytes.IsVisible) return;   // The counters are only read when they are on screen.
        long down = _baseDownBytes + ActivityLog.DownloadedBytes;
        long up = _baseUpBytes + ActivityLog.UploadedBytes;
        long downFiles = _baseDownFiles + ActivityLog.DownloadedFiles;
        long upFiles = _baseUpFiles + ActivityLog.UploadedFiles;

        LifeDownBytes.Text = Format.Bytes(down);
        LifeDownFiles.Text = $"{downFiles:N0} files";
        LifeUpBytes.Text = Format.Bytes(up);
        LifeUpFiles.Text = $"{upFiles:N0} files";
        LifeTotalBytes.Text = Format.Bytes(down + up);
        LifeTotalFiles.Text = $"{downFiles + upFiles:N0} files";
        LifeRuns.Text = $"{_config.LifetimeRuns:N0}";
        LifePeak.Text = Format.Rate(Math.Max(_config.LifetimePeakBytesPerSecond, _peakRate));
        LifeBiggest.Text = Format.Bytes(Math.Max(_config.LifetimeLargestFileBytes, ActivityLog.LargestFileBytes));
        LifetimeSince.Text = _config.FirstRunUtc is { } first ? $"since {first.ToLocalTime():d MMMM yyyy}" : "";
    }

    private void CommitLifetime()
    {
        _config.LifetimeDownloadedBytes = _baseDownBytes + ActivityLog.DownloadedBytes;
        _config.LifetimeUploadedBytes = _baseUpBytes + ActivityLog.UploadedBytes;
        _config.LifetimeDownloadedFiles = _baseDownFiles + ActivityLog.DownloadedFiles;
        _config.LifetimeUploadedFiles = _baseUpFiles + ActivityLog.UploadedFiles;
        // Max keeps the saved record from going down when this session's largest is smaller.
        _config.LifetimeLargestFileBytes = Math.Max(_config.LifetimeLargestFileBytes, ActivityLog.LargestFileBytes);
        _config.LifetimePeakBytesPerSecond = Math.Max(_config.LifetimePeakBytesPerSecond, _peakRate);
        _config.Save();
    }

    private void UpdateStats()
    {
        StatDown.Text = Format.Bytes(ActivityLog.DownloadedBytes);
        StatUp.Text = Format.Bytes(ActivityLog.UploadedBytes);
        StatDownItems.Text = $"{ActivityLog.DownloadedFolders:N0} / {ActivityLog.DownloadedFiles:N0}";
        StatUpItems.Text = $"{ActivityLog.UploadedFolders:N0} / {ActivityLog.UploadedFiles:N0}";
        StatErrors.Text = $"{ActivityLog.Errors:N0}";
        StatPeak.Text = Format.Rate(_peakRate);
        if (ActivityLog.StartedUtc is not { } started) { StatUptime.Text = "--:--"; return; }
        var up = DateTime.UtcNow - started;
        // For example, 1 h 5 min 3 s shows "1:05:03", and anything under an hour shows "05:03".
        StatUptime.Text = up.TotalHours >= 1
            ? $"{(int)up.TotalHours}:{up.Minutes:00}:{up.Seconds:00}"
            : $"{up.Minutes:00}:{up.Seconds:00}";
    }

    private void OnFileListMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        e.Handled = true;                                   // The list must not scroll at the same time.
        // One step per wheel notch, however large the delta.
        int current = _config.ViewScale + (e.Delta > 0 ? 1 : -1);
        current = Math.Clamp(current, 0, ViewScales.Length - 1);
        if (current == _config.ViewScale) return;           // Already at an end, so nothing to change or save.
        _config.ViewScale = current;
        _config.Save();
        ApplyViewScale();
        FlashStatus(current == 0 ? "Details view" : $"Tiles {ViewScales[current] * 100:0}%");
    }

    private void FlashStatus(string text)
    {
        TransferText.Text = text;
        _flashText = text;
        // Cancel rather than start a second timer, so repeated scrolling does not leave earlier ones to clear a message that is already up to date.
        if (_flashTimer == null)
        {
            _flashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // Clears only if the text is still the flashed one, so a message written since then is
            // kept.
            _flashTimer.Tick += (_, _) => { _flashTimer.Stop(); if (TransferText.Text == _flashText) TransferText.Text = ""; };
        }
        // Stop then Start restarts the full two seconds.
        _flashTimer.Stop();
        _flashTimer.Start();
    }

    private void ApplyViewScale()
    {
        // Clamped because the saved value is used as an index.
        int step = Math.Clamp(_config.ViewScale, 0, ViewScales.Length - 1);
        double scale = ViewScales[step];
        if (step == 0)
        {
            Resources["RowFontSize"] = 13.0;
            Resources["RowGlyphSize"] = 15.0;
            Resources["RowHeight"] = 24.0;
            FileList.ItemTemplate = null;
            FileList.ItemContainerStyle = (Style)Resources["DetailsItemStyle"];
            FileList.ItemsPanel = (ItemsPanelTemplate)Resources["DetailsPanel"];
            FileList.View = DetailsView;
            // Restores widths only for columns that have a saved width.
            for (int c = 0; c < DetailsView.Columns.Count && c < ColumnWidths.Length; c++) DetailsView.Columns[c].Width = ColumnWidths[c];
            FitColumns();
            return;
        }
        double font = 12 * scale;
        Resources["TileWidth"] = 92 * scale;
        Resources["TileGlyphSize"] = 34 * scale;
        Resources["TileFontSize"] = font;
        // For example, at scale 1.0 the font is 12 and 12 × 1.35 × 4 = 64.8, so the height is 65.
        Resources["TileNameHeight"] = Math.Ceiling(font * 1.35 * 4);   // Exactly four lines, so a long list does not reflow the grid as names appear.
        FileList.View = null;
        FileList.ItemContainerStyle = (Style)Resources["TileItemStyle"];
        FileList.ItemsPanel = (ItemsPanelTemplate)Resources["TilePanel"];
        FileList.ItemTemplate = (DataTemplate)Resources["TileTemplate"];
    }

    private void OnFileListSizeChanged(object sender, SizeChangedEventArgs e) => FitColumns();

    private void FitColumns()
    {
        // Only the details view has columns to fit.
        if (FileList.View is not GridView || NameColumn == null) return;
        // The fixed columns and the scrollbar allowance.
        double nameWidth = FileList.ActualWidth - 500 - 34;
        NameColumn.Width = Math.Max(180, nameWidth);
    }

    private async Task NavigateAsync(string path, bool pushHistory = true)
    {
        if (_source == null) return;
        try
        {
            var listing = await _source.ListAsync(path);
            // History is pushed only after the listing succeeds, so a folder that fails to open
            // leaves back and forward unchanged.
            if (pushHistory) { _history.Push(_currentPath); _forward.Clear(); }
            _currentPath = path;
            _rows = ToRows(listing, path);
            ApplySort();
            UpdateEmptyHint();
            HighlightCurrentShare();
            RebuildCrumbs();
            BackButton.IsEnabled = _history.Count > 0;
            ForwardButton.IsEnabled = _forward.Count > 0;
            // An empty path is the top level, where there is nothing above.
            UpButton.IsEnabled = path.Length > 0;
            UpdateButtons();
        }
        catch (Exception ex)
        {
            Diagnostics.Log("browse", $"list \"{path}\" failed", ex);
            TransferText.Text = "Could not open folder: " + ex.Message;
        }
    }

    /// <summary>Distinguishes between a peer that is sharing nothing and a folder that is genuinely empty, which are otherwise identical.</summary>
    private void UpdateEmptyHint()
    {
        if (_rows.Count > 0 || _source == null)
        {
            EmptyHint.Visibility = Visibility.Collapsed;
            return;
        }
        // An empty path is the top level, where no rows means no shared folders.
        EmptyHint.Text = _currentPath.Length == 0
            ? "They are online but are not sharing any folders right now.\n\nIf they add one it will appear here within a few seconds."
            : "This folder is empty.";
        EmptyHint.Visibility = Visibility.Visible;
    }
}
