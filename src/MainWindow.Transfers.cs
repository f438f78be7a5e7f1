using System.Collections.ObjectModel;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace FastShare;

public partial class MainWindow : Window
{
    // One lane per direction: each runs its queue one job at a time, the two side by side.
    private readonly TransferLane _downLane = new() { Direction = TransferDirection.Download };
    private readonly TransferLane _upLane = new() { Direction = TransferDirection.Upload };

    // Running and waiting jobs of both lanes, as the queue list shows them.
    private readonly ObservableCollection<QueuedJob> _queue = [];

    // The Transfers, Activity and Failed views, and the errors waiting for the dialog.
    private readonly ObservableCollection<SessionRow> _transfers = [];
    private readonly ObservableCollection<FailedFileRow> _failedFiles = [];
    private readonly Dictionary<string, SessionRow> _flowRows = new();
    private readonly Dictionary<string, SessionRow> _queuedFlowRows = new();
    private readonly ObservableCollection<LogEntry> _log = [];
    private readonly List<LogEntry> _allLog = [];
    private readonly List<string> _pendingErrors = [];

    // Our own rates per direction, and the rates of what peers run against this PC.
    private readonly RateMeter _downMeter = new();
    private readonly RateMeter _upMeter = new();
    private readonly RateMeter _servedInMeter = new();
    private readonly RateMeter _servedOutMeter = new();

    // Unfinished transfers already offered this run.
    private readonly HashSet<string> _resumeOffered = [];

    /// <summary>The lane of the transfer this flow runs; outside a transfer, the download lane.</summary>
    private TransferLane Lane => CurrentLane.Value ?? _downLane;

    private IEnumerable<TransferLane> Lanes => [_downLane, _upLane];

    private bool AnyRunning => Lanes.Any(l => l.Cts != null);

    // The running transfer's state, kept on its lane.
    private SessionRow? _activeRow { get => Lane.ActiveRow; set => Lane.ActiveRow = value; }
    private BatchInfo? _batch { get => Lane.Batch; set => Lane.Batch = value; }
    private Func<Task>? _undoCancel { get => Lane.UndoCancel; set => Lane.UndoCancel = value; }
    private CancellationTokenSource? _cts { get => Lane.Cts; set => Lane.Cts = value; }

    private TransferLane LaneFor(TransferDirection direction) => direction == TransferDirection.Download ? _downLane : _upLane;

    private static bool LooksLikeNetwork(string message) => TransferWording.LooksLikeNetwork(message);

    private void CancelAll()
    {
        foreach (var lane in Lanes)
            lane.Cts?.Cancel();
    }

    // ————— the queue —————

    private void Enqueue(QueuedJob job)
    {
        var lane = LaneFor(job.Direction);
        lane.Queue.Add(job);
        Reannounce(lane);
        _ = PumpAsync(lane);
    }

    /// <summary>Runs the lane's jobs in order until its queue is empty; a second call while it runs does nothing.</summary>
    private async Task PumpAsync(TransferLane lane)
    {
        if (lane.Pumping) return;
        lane.Pumping = true;
        // Flows into every job, so Lane and the _activeRow family mean this lane there.
        CurrentLane.Value = lane;
        try
        {
            while (lane.Queue.Count > 0)
            {
                var job = lane.Queue[0];
                lane.Queue.RemoveAt(0);
                lane.Current = job;
                job.Running = true;
                Reannounce(lane);
                try
                {
                    await job.Run();
                }
                catch (Exception ex)
                {
                    Diagnostics.Log("transfer", "queued job failed", ex);
                    ActivityLog.Error(ex.Message);
                }
                // A job that ended before its transfer began leaves nothing on the lane, nor a stage on the peer's screen.
                lane.Prep?.Clear();
                lane.Prep = null;
                lane.Current = null;
                lane.ConnectionId = null;
                lane.PendingId = null;
                RefreshQueue();
            }
        }
        finally
        {
            lane.Pumping = false;
        }
    }

    /// <summary>Gives every job of the lane its place: waiting ones count from 1, the running one is 0.</summary>
    private void Reannounce(TransferLane lane)
    {
        for (int i = 0; i < lane.Queue.Count; i++)
            SetPosition(lane.Queue[i], lane.Current != null ? i + 1 : 0);
        if (lane.Current != null)
            SetPosition(lane.Current, 0);
        foreach (var with in lane.Queue.Select(j => j.With).Concat(lane.Told.Keys).OfType<Connection>().Distinct().ToList())
            TellWaiting(lane, with);
        RefreshQueue();
    }

    /// <summary>Tells a connection's host the lowest place it has waiting in the lane, 0 for none: the
    /// host keeps one place a peer and direction. Nothing when that is what it was told, unless a job
    /// of it has just started (<paramref name="again"/>), which takes that place on the host.</summary>
    private void TellWaiting(TransferLane lane, Connection? with, bool again = false)
    {
        if (with is null) return;
        int lowest = lane.Queue.Where(j => j.With == with).Select(j => j.AnnouncedPosition).DefaultIfEmpty(0).Min();
        if (again ? lowest == 0 : lane.Told.GetValueOrDefault(with) == lowest) return;
        if (lowest > 0) lane.Told[with] = lowest;
        else lane.Told.Remove(with);
        _ = with.Api?.AnnounceQueuedAsync(lane.Direction == TransferDirection.Download, lowest);
    }

    /// <summary>Gives the job's waiting row a new place; nothing when it did not change.</summary>
    private void SetPosition(QueuedJob job, int position)
    {
        if (job.AnnouncedPosition == position) return;
        job.AnnouncedPosition = position;
        if (position > 0)
        {
            job.WaitingRow ??= AddTransferRow(new HistoryEntry
            {
                WhenUtc = DateTime.UtcNow,
                Sent = job.Direction == TransferDirection.Upload,
                Peer = PeerNameOf(job.With),
            });
            job.WaitingRow.QueuePosition = position;
            job.WaitingRow.Refresh();
        }
        else if (job.WaitingRow != null)
        {
            _transfers.Remove(job.WaitingRow);
            job.WaitingRow = null;
            UpdateTransferEmpty();
        }
    }

    private void RefreshQueue()
    {
        var selected = QueueList.SelectedItem;
        _queue.Clear();
        foreach (var lane in Lanes)
        {
            if (lane.Current != null) _queue.Add(lane.Current);
            foreach (var job in lane.Queue) _queue.Add(job);
        }
        QueueList.SelectedItem = selected;
        QueuePanel.Visibility = _queue.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        OnQueueSelectionChanged(QueueList, null!);
    }

    private void OnQueueSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var job = QueueList.SelectedItem as QueuedJob;
        int index = job == null ? -1 : LaneFor(job.Direction).Queue.IndexOf(job);
        QueueUpButton.IsEnabled = index > 0;
        QueueDownButton.IsEnabled = index >= 0 && index < LaneFor(job!.Direction).Queue.Count - 1;
        QueueCancelButton.IsEnabled = job != null;
    }

    private void OnQueueUpClick(object sender, RoutedEventArgs e) => MoveQueued(-1);

    private void OnQueueDownClick(object sender, RoutedEventArgs e) => MoveQueued(1);

    private void MoveQueued(int by)
    {
        if (QueueList.SelectedItem is not QueuedJob job) return;
        var queue = LaneFor(job.Direction).Queue;
        int index = queue.IndexOf(job);
        if (index < 0 || index + by < 0 || index + by >= queue.Count) return;
        (queue[index], queue[index + by]) = (queue[index + by], queue[index]);
        Reannounce(LaneFor(job.Direction));
        QueueList.SelectedItem = job;
    }

    private void OnQueueCancelClick(object sender, RoutedEventArgs e)
    {
        if (QueueList.SelectedItem is QueuedJob job) CancelJob(job);
    }

    /// <summary>Stops a running job, or takes a waiting one out of its queue.</summary>
    private void CancelJob(QueuedJob job)
    {
        var lane = LaneFor(job.Direction);
        if (lane.Current == job)
        {
            lane.Cts?.Cancel();
            return;
        }
        if (!lane.Queue.Remove(job)) return;
        SetPosition(job, 0);
        ActivityLog.Note(job.Direction, "Took " + job.Description + " out of the queue", LogKind.Transfer);
        Reannounce(lane);
    }

    // ————— downloads —————

    /// <summary>Queues a download of the rows from the connection on screen into a local folder.</summary>
    private Task DownloadToAsync(IReadOnlyList<ListRow> rows, string destination, string? pendingId, int attempt, Preparing? prep = null)
    {
        if (_active != null)
            DownloadFrom(_active.Id, rows.Select(r => r.RemotePath).ToList(), destination, pendingId, attempt, prep);
        return Task.CompletedTask;
    }

    /// <summary>Queues a download of remote paths, all in one folder, from a connection named by its id.</summary>
    private void DownloadFrom(string connectionId, List<string> selected, string destination, string? pendingId, int attempt, Preparing? prep = null)
    {
        var connection = _connections.FirstOrDefault(c => c.Id == connectionId);
        if (connection == null || selected.Count == 0) return;
        var description = selected.Count == 1 ? "\"" + NameOfRemote(selected[0]) + "\"" : $"{selected.Count:N0} items";
        Enqueue(new QueuedJob
        {
            Direction = TransferDirection.Download,
            Description = description + " from " + PeerNameOf(connection),
            With = connection,
            Run = () => StartDownloadAsync(connectionId, selected, destination, description, pendingId, attempt, prep),
        });
    }

    private async Task StartDownloadAsync(string connectionId, List<string> selected, string destination, string description,
        string? pendingId, int attempt, Preparing? prep)
    {
        // The connection can close, or be opened again, while the job waits in the queue.
        var connection = _connections.FirstOrDefault(c => c.Id == connectionId);
        if (connection == null)
        {
            ActivityLog.Error("The connection closed before a queued download could start.");
            return;
        }
        Lane.ConnectionId = connection.Id;
        pendingId ??= TrackPending(connection, true, destination, description, selected, null);
        Lane.PendingId = pendingId;
        prep ??= new Preparing(connection.Api, true);
        Lane.Prep = prep;
        prep.Say("listing");

        var peerName = PeerNameOf(connection);
        // A share-back link is checked through their tunnel whenever its grant allows download.
        using var tunnelChecker = connection.Peer is { } tunnel && connection.Granted?.Download == true ? TunnelClient(tunnel) : null;
        var downloader = new Downloader(connection.Source) { CurrentRate = () => _downMeter.BytesPerSecond };
        var wasThere = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var weCreated = new List<string>();
        _undoCancel = () => UndoDownloadAsync(downloader, wasThere, weCreated);
        // Names the row after this connection, not the one on screen; the plan fills in the rest.
        _batch = new BatchInfo { From = peerName, To = "you" };
        await RunTransferAsync(TransferDirection.Download, downloader.Stats,
            ct => DownloadPlanAsync(ParentOfRemote(selected[0]), selected, destination, peerName, AskForSpace(connection, true),
                connection.Api, connection.Api ?? tunnelChecker, prep, wasThere, weCreated, downloader, ct),
            "Received",
            next => { DownloadFrom(connectionId, selected, destination, pendingId, next); return Task.CompletedTask; },
            attempt);
    }

    private static string NameOfRemote(string path) => path[(path.LastIndexOf('/') + 1)..];

    private static string ParentOfRemote(string path) => path.LastIndexOf('/') is var cut and >= 0 ? path[..cut] : "";

    /// <summary>
    /// The files under the selection, each with its place under the destination, and the folders
    /// that hold none; a chosen item that is gone is a failure in <paramref name="stats"/>.
    /// <paramref name="source"/> is the remote folder the selection was made in.
    /// </summary>
    private async Task<(List<PlanItem> Listed, List<string> EmptyFolders)> BuildDownloadPlanAsync(
        string source, IReadOnlyList<string> selected, string destination, TransferStats stats, CancellationToken ct)
    {
        var connection = _connections.First(c => c.Id == Lane.ConnectionId);
        var files = connection.Source;
        _planSourceDrive = connection.Api is { } api ? await api.DriveForAsync(source, ct) : null;
        var here = (await files.ListAsync(source, ct)).ToDictionary(e => source.Length == 0 ? e.Name : source + "/" + e.Name);
        // Relative to the folder the selection was made in, so a chosen folder arrives as itself.
        string Local(string remote) => LocalPath(destination, source.Length == 0 ? remote : remote[(source.Length + 1)..]);

        var listed = new List<PlanItem>();
        var emptyFolders = new List<string>();
        foreach (var path in selected)
        {
            // Gone since it was chosen: failed, as a file that vanishes during the transfer is.
            if (!here.TryGetValue(path, out var entry))
            {
                stats.Fail(path, new HttpRequestException(null, null, HttpStatusCode.NotFound));
                continue;
            }
            if (!entry.IsDirectory)
            {
                listed.Add(new PlanItem(path, Local(path), entry.Size, entry.ModifiedUnixMs));
                continue;
            }
            var manifest = await files.ManifestAsync(path, ct);
            _planSourceDrive ??= manifest.Drive;
            listed.AddRange(manifest.Files.Select(f => new PlanItem(f.Path, Local(f.Path), f.Size, f.ModifiedUnixMs)));
            emptyFolders.AddRange((manifest.EmptyFolders ?? []).Select(Local));
            // A chosen folder with nothing in it still arrives.
            if (manifest.Files.Count == 0) emptyFolders.Add(Local(path));
        }
        return (listed, emptyFolders);
    }

    /// <summary>
    /// Notes which targets exist already, drops those that look identical, and asks once about the
    /// rest. Null means the person cancelled.
    /// </summary>
    private async Task<List<PlanItem>?> ResolveCollisionsAsync(List<PlanItem> listed, HashSet<string> wasThere, Action onAsking)
    {
        var identical = new HashSet<PlanItem>();
        var clashes = new List<PlanItem>();
        await Task.Run(() =>
        {
            foreach (var item in listed)
            {
                var file = new FileInfo(item.Local);
                if (!file.Exists) continue;
                wasThere.Add(item.Local);
                if (PartFiles.LooksIdentical(file.Length, file.LastWriteTimeUtc, item.Size, item.ModifiedUnixMs))
                    identical.Add(item);
                else
                    clashes.Add(item);
            }
        });
        if (clashes.Count > 0)
        {
            onAsking();
            switch (AskOverwrite(clashes.Select(c => c.Remote).ToList(), "on this PC", "download"))
            {
                case MessageBoxResult.Cancel:
                    return null;
                case MessageBoxResult.No:
                    identical.UnionWith(clashes);
                    break;
            }
        }
        return listed.Where(i => !identical.Contains(i)).ToList();
    }

    private MessageBoxResult AskOverwrite(IReadOnlyList<string> names, string where, string verb)
    {
        var dialog = new OverwriteDialog(this, names, where, verb);
        dialog.ShowDialog();
        return dialog.Result;
    }

    /// <summary>After a cancel: removes the files this download wrote that were not there before,
    /// then the folders it made, deepest first, while they are empty.</summary>
    private static Task UndoDownloadAsync(Downloader downloader, HashSet<string> wasThere, List<string> weCreated)
    {
        foreach (var file in downloader.Written.Where(f => !wasThere.Contains(f)))
        {
            try { File.Delete(file); }
            catch (Exception ex) { Diagnostics.Log("transfer", "could not remove " + file, ex); }
        }
        foreach (var folder in weCreated.OrderByDescending(f => f.Length))
        {
            try
            {
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
            }
            catch (Exception ex) { Diagnostics.Log("transfer", "could not remove " + folder, ex); }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The no-space question. For a download it is asked here; for an upload the peer is asked on
    /// their screen, or here when they cannot be. True means look again.
    /// </summary>
    private Func<long, long, string, Task<bool>> AskForSpace(Connection connection, bool download) => async (need, free, where) =>
    {
        var ct = _cts?.Token ?? CancellationToken.None;
        if (!download && connection.Writer is { } api
            && await api.AskSpaceAsync($"files that need {Format.Bytes(need)}, with {Format.Bytes(free)} free on your drive") is { } id)
        {
            TransferText.Text = $"Waiting for {PeerNameOf(connection)} to make room…";
            try
            {
                // As long as a resume question is waited for.
                for (var deadline = DateTime.UtcNow.AddMinutes(2); DateTime.UtcNow < deadline;)
                {
                    await Task.Delay(1000, ct);
                    var state = await api.QuestionStateAsync(id);
                    if (state != "pending") return state == "yes";
                }
            }
            catch (OperationCanceledException)
            {
                await api.WithdrawQuestionAsync(id);
                throw;
            }
            await api.WithdrawQuestionAsync(id);
            return false;
        }
        var dialog = new ConfirmDialog(this, "Not enough space", "Not enough free space on " + where,
            $"This transfer needs {Format.Bytes(need)} and {where} has {Format.Bytes(free)} free.\n\nFree up some space and choose Retry, or discard the transfer.",
            "Retry", "Discard");
        return dialog.ShowDialog() == true;
    };

    // ————— uploads —————

    /// <summary>
    /// Checks what the items would overwrite on the peer, asks once, and queues the upload of what
    /// is left into the remote folder <paramref name="target"/>.
    /// </summary>
    private async Task SendAsync(List<UploadItem> items, string target, string connectionId, int attempt, string? pendingId,
        Func<long, long, string, Task<bool>>? onNoSpace)
    {
        var connection = _connections.FirstOrDefault(c => c.Id == connectionId);
        if (connection?.Writer is not { } api)
        {
            ActivityLog.Error("The connection closed before the upload could start.");
            return;
        }
        var peerName = PeerNameOf(connection);
        var prep = new Preparing(api, false);
        var srcDrive = DriveDetect.Label(DriveDetect.ForPaths(items.Select(i => i.Local)));
        if (srcDrive == "?") srcDrive = null;

        var there = new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var file in (await api.ManifestAsync(target, CancellationToken.None)).Files)
                there[file.Path] = file;
        }
        catch (Exception ex)
        {
            // Nothing known to be there; the upload still goes.
            Diagnostics.Log("transfer", $"could not list \"{target}\" before sending", ex);
        }
        var wasThere = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var skip = new HashSet<UploadItem>();
        var clashes = new List<UploadItem>();
        foreach (var item in items)
        {
            if (item.IsEmptyFolder || !there.TryGetValue(target + "/" + item.Relative, out var remote)) continue;
            wasThere.Add(remote.Path);
            if (PartFiles.LooksIdentical(item.Size, File.GetLastWriteTimeUtc(item.Local), remote.Size, remote.ModifiedUnixMs))
                skip.Add(item);
            else
                clashes.Add(item);
        }
        if (clashes.Count > 0)
        {
            prep.Say("overwrite");
            switch (AskOverwrite(clashes.Select(c => c.Relative).ToList(), $"on {peerName}'s PC", "send"))
            {
                case MessageBoxResult.Cancel:
                    prep.Clear();
                    return;
                case MessageBoxResult.No:
                    skip.UnionWith(clashes);
                    break;
            }
        }
        var sending = items.Where(i => !skip.Contains(i)).ToList();
        var files = sending.Where(i => !i.IsEmptyFolder).ToList();
        Enqueue(new QueuedJob
        {
            Direction = TransferDirection.Upload,
            Description = (sending.Count == 1 ? "\"" + sending[0].Relative + "\"" : $"{sending.Count:N0} items") + " to " + peerName,
            With = connection,
            Run = () => StartUploadAsync(connection, pendingId, sending, target, prep, peerName, srcDrive, api, wasThere, items, onNoSpace, attempt,
                (uploader, ct) => UploadBatchAsync(api, target, sending, files.Sum(i => i.Size), files.Count, srcDrive, peerName, onNoSpace, prep, uploader, ct)),
        });
    }

    /// <summary>After a cancel: deletes on the peer what this upload wrote that was not there before.</summary>
    private static async Task UndoUploadAsync(ApiClient api, Uploader uploader, HashSet<string> wasThere)
    {
        var ours = uploader.Written.Where(p => !wasThere.Contains(p)).ToList();
        if (ours.Count == 0) return;
        if (await api.DeleteAsync(ours, CancellationToken.None) is { } problem)
            Diagnostics.Log("transfer", "cancel cleanup on the peer: " + problem);
    }

    // ————— after a transfer: checking, retrying, resuming —————

    /// <summary>Compares every file on both PCs; each one that differs becomes a failure of the transfer.</summary>
    private async Task CheckTransferAsync(ApiClient api, TransferStats stats, List<(string Remote, string Local)> files, CancellationToken ct)
    {
        var row = _activeRow;
        try
        {
            foreach (var different in await CompareFilesAsync(api, files, row, ct))
                stats.Fail(different, new InvalidDataException("Differs on the two PCs after the transfer"));
        }
        finally
        {
            if (row != null)
            {
                row.Checking = false;
                row.Refresh();
            }
        }
    }

    /// <summary>Only when every failure looks like the network, and attempts are left.</summary>
    private bool WillRetryBySelf(Func<int, Task> retry, int attempt, IReadOnlyList<string> errors) =>
        retry != null && attempt < AutoAttempts && !_pausingForClose && errors.Count > 0 && errors.All(LooksLikeNetwork);

    /// <summary>
    /// Tries again by itself after a pause that grows with each attempt; otherwise leaves the retry
    /// on the row for the Transfers menu.
    /// </summary>
    private async void OfferRetry(SessionRow row, Func<int, Task> retry, int attempt, IReadOnlyList<string> errors)
    {
        if (!WillRetryBySelf(retry, attempt, errors))
        {
            row.Retry = () => retry(attempt + 1);
            return;
        }
        _pendingRetries++;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5 * attempt));
            if (!_pausingForClose)
                await retry(attempt + 1);
        }
        finally
        {
            _pendingRetries--;
        }
    }

    /// <summary>Saves a record of a transfer about to start, so it can be resumed if it does not finish; null without a peer id.</summary>
    private string? TrackPending(Connection connection, bool download, string target, string description, List<string>? remotePaths, List<string>? localRoots)
    {
        if (PeerIdOf(connection) is not { } peerId) return null;
        var record = new PendingTransfer
        {
            Id = Guid.NewGuid().ToString("N"),
            PeerId = peerId,
            Download = download,
            Description = description,
            Target = target,
            RemotePaths = remotePaths,
            LocalRoots = localRoots,
            UpdatedUtc = DateTime.UtcNow,
        };
        _config.PendingTransfers.Add(record);
        _config.Save();
        return record.Id;
    }

    /// <summary>Keeps the record with how far it got, or drops it.</summary>
    private void SettlePending(string? pendingId, bool keep, TransferStats stats)
    {
        if (_config.PendingTransfers.Find(p => p.Id == pendingId) is not { } record) return;
        if (keep)
            Progressed(record, stats);
        else
            _config.PendingTransfers.Remove(record);
        _config.Save();
    }

    private static void Progressed(PendingTransfer record, TransferStats stats)
    {
        record.TotalBytes = stats.TotalBytes;
        record.DoneBytes = stats.BytesDone;
        record.UpdatedUtc = DateTime.UtcNow;
    }

    /// <summary>Starts an unfinished transfer again, under its own record.</summary>
    private async Task StartResumeAsync(PendingTransfer record, Connection connection)
    {
        if (record.Download)
        {
            DownloadFrom(connection.Id, record.RemotePaths ?? [], record.Target, record.Id, 1);
            return;
        }
        var items = await Task.Run(() => ItemsToSend(record.LocalRoots ?? []));
        await SendAsync(items, record.Target, connection.Id, 1, record.Id, AskForSpace(connection, false));
    }

    /// <summary>A peer asks the person here: to resume a transfer, or to make room for one. Raised on the server's threads.</summary>
    private void OnResumeAsked(SessionStore.ResumeAsk ask) => Dispatcher.BeginInvoke(() =>
    {
        string name = DisplayNameOf(ask.PeerId, ask.PeerName);
        bool space = ask.Kind == "space";
        TrayIcon.FlashTaskbar(this);
        NotifyIfAway(space
            ? ("Not enough space", $"{name} wants to send you files that do not fit.")
            : ("Unfinished transfer", $"{name} wants to carry on an unfinished transfer."));
        var dialog = space
            ? new ConfirmDialog(this, "Not enough space", $"{name} wants to send you {ask.What}",
                "Free up some space on this PC, then choose Retry. Discard stops their transfer.", "Retry", "Discard")
            : new ConfirmDialog(this, "Unfinished transfer", $"{name} wants to resume {ask.What}",
                "Files already here are skipped and big files carry on from where they stopped.", "Resume", "Decline");
        dialog.ShowDialog();
        // Closed without a choice, they are left to wait until they give up, and asked again next time.
        if (dialog.Answered)
            _server.Sessions.AnswerResume(ask.Id, dialog.DialogResult == true);
        else
            _server.Sessions.WithdrawResume(ask.Id);
    });

    // ————— the Transfers view —————

    private void OnTransferMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (!IsOverRow(e.OriginalSource as DependencyObject) || TransferLog.SelectedItem is not SessionRow row)
        {
            e.Handled = true;
            return;
        }
        var menu = TransferLog.ContextMenu;
        menu.Items.Clear();
        void Add(string header, bool enabled, Action click)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => click();
            menu.Items.Add(item);
        }
        Add("Details…", row.Details != null || row.Entry.Failed != null, () => OpenTransferDetails(row));
        Add("Retry failed files", row.Retry != null, () =>
        {
            var retry = row.Retry!;
            row.Retry = null;
            _ = retry();
        });
        Add("Cancel", row.Live, () => CancelRow(row));
    }

    /// <summary>Our own running or waiting transfer stops; a peer's is refused and its row ends.</summary>
    private void CancelRow(SessionRow row)
    {
        if (Lanes.FirstOrDefault(l => l.ActiveRow == row) is { } lane)
        {
            lane.Cts?.Cancel();
            return;
        }
        if (Lanes.SelectMany(l => l.Queue).FirstOrDefault(j => j.WaitingRow == row) is { } job)
        {
            CancelJob(job);
            return;
        }
        var key = _flowRows.Concat(_queuedFlowRows).FirstOrDefault(p => p.Value == row).Key;
        if (key == null) return;
        _server.Sessions.AskCancel(TrafficMonitor.PeerOf(key));
        TrafficMonitor.Stop(key, "Cancelled by you");
    }

    /// <summary>Once a second: the rates, the lanes' rows, the status line, peers' transfers and the statistics.</summary>
    private void OnUiTick()
    {
        _downMeter.Sample(_downStats?.BytesDone ?? 0);
        _upMeter.Sample(_upStats?.BytesDone ?? 0);
        _servedInMeter.Sample(TrafficMonitor.TotalBytes(TransferDirection.Download));
        _servedOutMeter.Sample(TrafficMonitor.TotalBytes(TransferDirection.Upload));
        double down = _downMeter.BytesPerSecond + _servedInMeter.BytesPerSecond;
        double up = _upMeter.BytesPerSecond + _servedOutMeter.BytesPerSecond;
        _peakRate = Math.Max(_peakRate, Math.Max(down, up));
        DownSpeedText.Text = Format.Rate(down);
        UpSpeedText.Text = Format.Rate(up);
        DownProgress.Value = _downStats is { TotalBytes: > 0 } d ? d.BytesDone * 100.0 / d.TotalBytes : 0;
        UpProgress.Value = _upStats is { TotalBytes: > 0 } u ? u.BytesDone * 100.0 / u.TotalBytes : 0;
        UpdateLane(_downLane, _downStats, _downMeter);
        UpdateLane(_upLane, _upStats, _upMeter);

        SyncPeerFlows();
        // Our own transfers speak first; what peers do shows when we do nothing, and is cleared once they stop.
        var own = new[] { (Lane: _downLane, Stats: _downStats, Verb: "Receiving"), (Lane: _upLane, Stats: _upStats, Verb: "Sending") }
            .Where(x => x.Stats is { TotalFiles: > 0 } && x.Lane.ActiveRow is { Checking: false })
            .Select(x => ActiveProgress(x.Verb, x.Stats!, x.Lane.ActiveRow))
            .ToList();
        if (own.Count > 0)
        {
            TransferText.Text = string.Join("   ", own);
            _peerTextShown = false;
        }
        else if (!AnyRunning && _peerActivity != null)
        {
            TransferText.Text = _peerActivity;
            _peerTextShown = true;
        }
        else if (_peerTextShown && _peerActivity == null)
        {
            TransferText.Text = "";
            _peerTextShown = false;
        }

        UpdateStats();
        StatPort.Text = _server.IsSharing ? $"port {_config.Port}" : "not sharing";
        UpdateLifetime();

        // How far each unfinished transfer got, saved now and then in case the program does not end cleanly.
        if (DateTime.UtcNow - _pendingSavedUtc > TimeSpan.FromSeconds(30))
        {
            _pendingSavedUtc = DateTime.UtcNow;
            bool changed = false;
            foreach (var (lane, stats) in new[] { (_downLane, _downStats), (_upLane, _upStats) })
            {
                if (stats == null || _config.PendingTransfers.Find(p => p.Id == lane.PendingId) is not { } record) continue;
                Progressed(record, stats);
                changed = true;
            }
            if (changed) _config.Save();
        }
    }

    private static GridViewColumn Column(string header, string path, double width) =>
        new() { Header = header, Width = width, DisplayMemberBinding = new Binding(path) };

    /// <summary>The Transfers, Activity and Failed views, the queue, the history and the top ten.</summary>
    private void BuildTransferViews()
    {
        var progress = new FrameworkElementFactory(typeof(ProgressBar));
        progress.SetValue(FrameworkElement.HeightProperty, 12.0);
        progress.SetBinding(RangeBase.ValueProperty, new Binding(nameof(SessionRow.Percent)));
        TransferLog.View = new GridView
        {
            Columns =
            {
                Column("", nameof(SessionRow.Arrow), 30),
                Column("Time", nameof(SessionRow.WhenText), 70),
                Column("With", nameof(SessionRow.Peer), 140),
                Column("Files", nameof(SessionRow.FilesText), 130),
                Column("Size", nameof(SessionRow.SizeText), 140),
                Column("Speed", nameof(SessionRow.RateText), 90),
                new GridViewColumn { Header = "Progress", Width = 120, CellTemplate = new DataTemplate { VisualTree = progress } },
                Column("Status", nameof(SessionRow.Status), 240),
                Column("Drives", nameof(SessionRow.Drives), 120),
            },
        };
        TransferLog.ItemsSource = _transfers;
        // Filled each time it opens.
        TransferLog.ContextMenu = new ContextMenu();

        FailedLog.View = new GridView
        {
            Columns =
            {
                Column("Time", nameof(FailedFileRow.WhenText), 70),
                Column("With", nameof(FailedFileRow.Peer), 140),
                Column("", nameof(FailedFileRow.Direction), 130),
                Column("File", nameof(FailedFileRow.File), 300),
                Column("Why", nameof(FailedFileRow.Reason), 360),
            },
        };

        // An activity line, with a button to its file list when it has one.
        var line = new FrameworkElementFactory(typeof(DockPanel));
        var files = new FrameworkElementFactory(typeof(Button)) { Name = "Batch" };
        files.SetValue(ContentControl.ContentProperty, "Files…");
        files.SetValue(DockPanel.DockProperty, Dock.Right);
        files.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnShowBatchClick));
        line.AppendChild(files);
        var time = new FrameworkElementFactory(typeof(TextBlock));
        time.SetBinding(TextBlock.TextProperty, new Binding(nameof(LogEntry.Time)) { StringFormat = "HH:mm:ss  " });
        line.AppendChild(time);
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(LogEntry.Text)));
        line.AppendChild(text);
        var template = new DataTemplate { VisualTree = line };
        template.Triggers.Add(new DataTrigger
        {
            Binding = new Binding(nameof(LogEntry.Details)),
            Value = null,
            Setters = { new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "Batch") },
        });
        LogList.ItemTemplate = template;
        LogList.ItemsSource = _log;

        QueueUpButton.Content = "Move up";
        QueueDownButton.Content = "Move down";
        QueueCancelButton.Content = "Cancel";
        QueueList.DisplayMemberPath = nameof(QueuedJob.Label);
        QueueList.ItemsSource = _queue;
        RefreshQueue();

        HistoryList.View = new GridView
        {
            Columns =
            {
                Column("", nameof(HistoryRow.Arrow), 30),
                Column("When", nameof(HistoryRow.WhenText), 130),
                Column("With", nameof(HistoryRow.Peer), 140),
                Column("", nameof(HistoryRow.Direction), 130),
                Column("Files", nameof(HistoryRow.FilesText), 90),
                Column("Size", nameof(HistoryRow.SizeText), 90),
                Column("Took", nameof(HistoryRow.DurationText), 80),
                Column("Drives", nameof(HistoryRow.Drives), 120),
                Column("Result", nameof(HistoryRow.Status), 240),
            },
        };
        BiggestList.DisplayMemberPath = nameof(BiggestRow.Text);
        ClearStatsButton.Content = "Reset totals";
        ClearBiggestButton.Content = "Reset top 10";
        ClearHistoryButton.Content = "Clear history";

        // Index 0 transfers, 1 activity, 2 failed files; choosing one sets the views up.
        LogViewPicker.ItemsSource = new[] { "Transfers", "Activity", "Failed files" };
        LogViewPicker.SelectedIndex = 0;
    }
}
