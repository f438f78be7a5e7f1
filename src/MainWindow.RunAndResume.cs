/*
 * Offers to resume unfinished transfers saved in the config once a peer has connected, and runs
 * one transfer at a time, sorting how it ended. OfferResumeAsync asks the local user and then the
 * peer, and only then calls StartResumeAsync. RunTransferAsync fills the shared per-run state: the
 * token source, the stats field for the direction, the active history row and the Lane fields.
 * Each ending updates that row and calls SettlePending with a flag. The flag is true for a pause
 * on close, for network-like errors and for discards marked Keep, and false for a cancel. The
 * finally block clears all per-run state so the next run starts empty.
 */
namespace FastShare;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shortly after a peer connects, offers to resume each unfinished
    /// transfer with that peer. The peer is asked to agree before anything moves.
    /// </summary>
    private async Task OfferResumeAsync(Connection connection)
    {
        // After the wait the connection is looked up again, because it may have dropped in the
        // meantime.
        await Task.Delay(TimeSpan.FromSeconds(5));
        if (!_connections.Contains(connection))
            return;
        var peerId = PeerIdOf(connection);
        if (peerId == null)
            return;

        // ToList takes a snapshot, so the loop body can remove records from PendingTransfers
        // without disturbing the enumeration.
        foreach (var record in _config.PendingTransfers.Where(p => p.PeerId == peerId).ToList())
        {
            // A record is skipped when a lane already carries it, when any retry is pending, or
            // when it was offered before. HashSet.Add returns false for an id already in
            // _resumeOffered.
            if (Lanes.Any(l => l.PendingId == record.Id) || _pendingRetries > 0 || !_resumeOffered.Add(record.Id))
                continue;

            var peerName = PeerNameOf(connection);
            var what = record.Download
                ? $"downloading {record.Description} from {peerName}"
                : $"sending {record.Description} to {peerName}";
            // Math.Max keeps the remainder from going negative. With TotalBytes 100 and DoneBytes
            // 130 the text reads as 0 of 100 left, not minus 30.
            var left = record.TotalBytes > 0
                ? $"Up to {Format.Bytes(Math.Max(0L, record.TotalBytes - record.DoneBytes))} of {Format.Bytes(record.TotalBytes)} left"
                : "Only what is missing moves";
            var ago = Format.Duration((DateTime.UtcNow - record.UpdatedUtc).TotalSeconds);

            var dialog = new ConfirmDialog(this, "Unfinished transfer", $"Resume {what}?",
                $"{left}. It stopped {ago} ago.\n\nFiles already there are skipped and big files carry on from where they stopped. {peerName} is asked to agree first.",
                "Resume", "Discard");
            dialog.ShowDialog();
            // If the dialog closes without a choice, the record stays saved and its id stays in
            // _resumeOffered, so this method does not offer it again.
            if (!dialog.Answered)
                continue;

            // Any answer other than Resume removes the record and saves the config at once, so it
            // is not offered again.
            if (dialog.DialogResult != true)
            {
                _config.PendingTransfers.Remove(record);
                _config.Save();
                ActivityLog.Note(record.Download ? TransferDirection.Download : TransferDirection.Upload,
                    $"Unfinished transfer with {peerName} discarded", LogKind.Transfer);
                continue;
            }

            // Only the first character of left is lowercased, so "Up to 5 MB of 9 MB left" becomes
            // "up to 5 MB of 9 MB left" inside the parentheses.
            var ask = record.Download
                ? $"downloading {record.Description} from you ({left.ToLowerInvariant()[0]}{left.Substring(1)})"
                : $"sending you {record.Description} ({left.ToLowerInvariant()[0]}{left.Substring(1)})";
            TransferText.Text = $"Waiting for {peerName} to agree to resume…";
            // A connection with no Writer cannot be asked, so it is treated as NotSupported, which
            // goes on to resume.
            var answer = connection.Writer is { } api
                ? await api.AskResumeAsync(ask)
                : ApiClient.ResumeAnswer.NotSupported;
            TransferText.Text = "";

            // A refusal drops the saved record for good.
            if (answer == ApiClient.ResumeAnswer.Declined)
            {
                _config.PendingTransfers.Remove(record);
                _config.Save();
                MessageBox.Show(this, $"{peerName} did not agree to resume the last transfer.", "Not resumed",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                continue;
            }
            // With no answer the record is kept and its id is taken out of _resumeOffered, so a
            // later call can offer it again.
            if (answer == ApiClient.ResumeAnswer.NoAnswer)
            {
                MessageBox.Show(this, $"{peerName} did not answer, so the transfer was not resumed. You will be asked again next time you connect.",
                    "Not resumed", MessageBoxButton.OK, MessageBoxImage.Information);
                _resumeOffered.Remove(record.Id);
                continue;
            }
            // NotSupported only adds a log line and then falls through to resume.
            if (answer == ApiClient.ResumeAnswer.NotSupported)
                Diagnostics.Log("transfer", $"{peerName}'s FastShare cannot be asked about resuming (older version); resuming anyway");

            Diagnostics.Log("transfer", $"resuming {what}");
            // The resume is awaited, so the offers for this peer are handled one after another.
            await StartResumeAsync(record, connection);
        }
    }

    /// <summary>
    /// Runs one transfer and records how it ended: finished, paused for
    /// close, discarded, failed or cancelled.
    /// </summary>
    private async Task RunTransferAsync(TransferDirection direction, TransferStats stats,
        Func<CancellationToken, Task> work, string verb, Func<int, Task> retry, int attempt)
    {
        // Each run gets its own token source; the finally block disposes it and sets the field to
        // null.
        _cts = new CancellationTokenSource();
        if (direction == TransferDirection.Download)
        {
            _downStats = stats;
            _downMeter.Reset();
        }
        else
        {
            _upStats = stats;
            _upMeter.Reset();
        }
        UpdateButtons();
        _activeRow = AddTransferRow(new HistoryEntry
        {
            WhenUtc = DateTime.UtcNow,
            Sent = direction == TransferDirection.Upload,
            Peer = _batch?.Counterparty ?? CurrentPeerName()
        });
        // The stopwatch gives the elapsed time used in the summary, the log and the history entry.
        var clock = Stopwatch.StartNew();

        try
        {
            // A plain cancel is only flagged inside the catch; its cleanup and recording run after
            // the inner try.
            var cancelled = false;
            try
            {
                await work(_cts.Token);
                clock.Stop();
                var bytes = stats.BytesDone;
                // The 1 ms floor stops a division by zero. A run of 0 s with 5,000 bytes reports
                // 5,000,000 bytes per second, not infinity.
                var seconds = Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                var summary = $"{verb} {stats.FilesDone:N0} files, {Format.Bytes(bytes)} in {Format.Duration(clock.Elapsed.TotalSeconds)} "
                    + $"(average {Format.Rate(bytes / seconds)})";
                TransferText.Text = summary;
                NotifyIfAway((stats.Errors.Count > 0 ? "Transfer finished with problems" : "Transfer finished", summary));
                Diagnostics.Log("transfer",
                    $"{direction} · {stats.FilesDone:N0} files · {Format.Bytes(bytes)} · {seconds:0.0}s · "
                    + $"avg {Format.Rate(bytes / seconds)} · drives {_batch?.SourceDrive ?? "?"}→{_batch?.DestDrive ?? "?"} · "
                    + $"peer {_batch?.Counterparty ?? CurrentPeerName()}"
                    + (stats.Errors.Count > 0 ? $" · {stats.Errors.Count} failed" : ""));

                if (_batch is { } batch)
                    _activeRow.Details = batch.Lines();

                // One decision covers all errors. If a retry will follow, each error is logged as
                // a note; otherwise each is logged as an error.
                var willRetry = WillRetryBySelf(retry, attempt, stats.Errors);
                foreach (var error in stats.Errors)
                {
                    if (willRetry)
                        ActivityLog.Note(direction, "Will retry: " + error, LogKind.Transfer);
                    else
                        ActivityLog.Error(error);
                }

                // Failed files are stored on the entry and listed in the row before FinishRow and
                // RecordHistory run, so the saved history includes them.
                if (stats.Errors.Count > 0)
                {
                    _activeRow.Entry.Failed = stats.Errors.ToList();
                    AddFailedFiles(_activeRow, stats.Errors);
                }
                _activeRow.Entry.Files = stats.FilesDone;
                _activeRow.Entry.Folders = _batch?.Folders.Count ?? 0;
                _activeRow.Entry.Bytes = bytes;
                _activeRow.Entry.Seconds = clock.Elapsed.TotalSeconds;
                _activeRow.Entry.FileNames = _batch?.Files.ToList();
                _activeRow.Entry.FolderNames = _batch?.Folders.ToList();
                _activeRow.Entry.SourceDrive = _batch?.SourceDrive;
                _activeRow.Entry.DestDrive = _batch?.DestDrive;
                FinishRow(_activeRow, stats.Errors.Count > 0 ? $"{stats.Errors.Count:N0} failed - double-click for why" : null);
                RecordHistory(_activeRow.Entry);
                if (stats.Errors.Count > 0)
                    OfferRetry(_activeRow, retry, attempt, stats.Errors);
                // The flag is true when any error message looks like a network error.
                SettlePending(Lane.PendingId, stats.Errors.Any(LooksLikeNetwork), stats);
            }
            catch (OperationCanceledException) when (_pausingForClose && Lane.PendingId != null)
            {
                // The filter picks this branch only when the cancel comes from closing the app and
                // the lane holds a pending record. Any other cancel goes to the next catch, so
                // this one must stay first.
                clock.Stop();
                SettlePending(Lane.PendingId, true, stats);
                _activeRow.Entry.Files = stats.FilesDone;
                _activeRow.Entry.Bytes = stats.BytesDone;
                _activeRow.Entry.Seconds = clock.Elapsed.TotalSeconds;
                FinishRow(_activeRow, "Paused - FastShare was closed; resume next time you connect");
                RecordHistory(_activeRow.Entry);
                Diagnostics.Log("transfer",
                    "paused for close at " + Format.Bytes(stats.BytesDone) + " of " + Format.Bytes(stats.TotalBytes));
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
            catch (TransferDiscardedException ex)
            {
                clock.Stop();
                TransferText.Text = ex.Message + ".";
                FinishRow(_activeRow, ex.Message);
                // The exception's Keep value decides what SettlePending is told.
                SettlePending(Lane.PendingId, ex.Keep, stats);
                ActivityLog.Note(direction, ex.Message, LogKind.Transfer);
            }
            catch (Exception ex)
            {
                Diagnostics.Log("transfer", "failed", ex);
                TransferText.Text = "Transfer failed.";
                // The single message is wrapped in a collection, so the same retry check as the
                // success path applies.
                if (WillRetryBySelf(retry, attempt, [ex.Message]))
                    ActivityLog.Note(direction, "Will retry: " + ex.Message, LogKind.Transfer);
                else
                    ActivityLog.Error(ex.Message);
                FinishRow(_activeRow, ex is NotEnoughSpaceException ? "Not enough free space" : "Failed");
                OfferRetry(_activeRow, retry, attempt, [ex.Message]);
                // Running out of space never counts as a network failure, even if its message
                // matches.
                SettlePending(Lane.PendingId, ex is not NotEnoughSpaceException && LooksLikeNetwork(ex.Message), stats);
            }

            if (cancelled)
            {
                clock.Stop();
                TransferText.Text = "Cancelled.";
                SettlePending(Lane.PendingId, false, stats);
                // _undoCancel is copied into a local before the await. The cleanup runs on the
                // thread pool, and a failure there is only logged, so the cancel still finishes.
                var undo = _undoCancel;
                if (undo != null)
                {
                    TransferText.Text = "Cancelled — removing what was already copied…";
                    try
                    {
                        await Task.Run(undo);
                    }
                    catch (Exception ex)
                    {
                        Diagnostics.Log("transfer", "cancel cleanup failed", ex);
                    }
                    TransferText.Text = "Cancelled.";
                }

                var cancelledBy = Lane.CancelledBy;
                ActivityLog.Note(direction, cancelledBy != null ? "Cancelled by " + cancelledBy : "Cancelled", LogKind.Transfer);
                // When nothing moved, the row is removed instead of being recorded in history.
                if (stats.FilesDone == 0 && stats.BytesDone == 0)
                {
                    _transfers.Remove(_activeRow);
                    UpdateTransferEmpty();
                }
                else
                {
                    // The same entry fields as a finished run are filled in, so a part-done cancel
                    // is recorded with what did move.
                    _activeRow.Entry.Files = stats.FilesDone;
                    _activeRow.Entry.Folders = _batch?.Folders.Count ?? 0;
                    _activeRow.Entry.Bytes = stats.BytesDone;
                    _activeRow.Entry.Seconds = clock.Elapsed.TotalSeconds;
                    _activeRow.Entry.FileNames = _batch?.Files.ToList();
                    _activeRow.Entry.FolderNames = _batch?.Folders.ToList();
                    _activeRow.Entry.SourceDrive = _batch?.SourceDrive;
                    _activeRow.Entry.DestDrive = _batch?.DestDrive;
                    FinishRow(_activeRow, cancelledBy != null ? "Cancelled by " + cancelledBy : "Cancelled");
                    RecordHistory(_activeRow.Entry);
                }
            }
        }
        finally
        {
            // This runs on every ending, including exceptions thrown from the handlers, so no
            // lane, batch, row or undo state leaks into the next transfer.
            Lane.CancelledBy = null;
            Lane.ConnectionId = null;
            Lane.PendingId = null;
            _batch = null;
            _activeRow = null;
            _undoCancel = null;
            if (direction == TransferDirection.Download)
                _downStats = null;
            else
                _upStats = null;
            // The source is disposed before CommitLifetime runs and before the field is set to
            // null; UpdateButtons then sees the cleared state.
            _cts?.Dispose();
            CommitLifetime();
            _cts = null;
            UpdateButtons();
        }
    }
}
