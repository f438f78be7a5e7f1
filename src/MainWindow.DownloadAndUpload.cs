/*
 * Runs the receiving side of a download and starts the sending side of an upload for the main
 * window. DownloadPlanAsync builds a plan from the chosen remote items and settles collisions with
 * files already present. It then records target folders and batch details, checks free space
 * against the bytes not yet held in part files, runs the downloader, optionally compares the
 * written files, and calls AnnounceAsync before and after. StartUploadAsync registers a pending
 * entry when none is passed, fills the batch details and hands an Uploader to RunTransferAsync.
 * Both methods overwrite the shared _batch field.
 */
namespace FastShare;

public partial class MainWindow : Window
{
    private async Task DownloadPlanAsync(
        string source,
        IReadOnlyList<string> selected,
        string destination,
        string peerName,
        Func<long, long, string, Task<bool>>? onNoSpace,
        ApiClient? api,
        ApiClient? checker,
        Preparing prep,
        HashSet<string> wasThere,
        List<string> weCreated,
        Downloader downloader,
        CancellationToken ct)
    {
        TransferText.Text = "Building file list…";
        var (listed, emptyFolders) = await BuildDownloadPlanAsync(source, selected, destination, downloader.Stats, ct);
        var plan = await ResolveCollisionsAsync(listed, wasThere, () => prep.Say("overwrite"));
        // A null plan means collision handling was declined; an empty plan with nothing listed, no
        // empty folders and no chosen item gone also ends the run as a cancellation.
        if (plan == null || plan.Count == 0 && emptyFolders.Count == 0 && listed.Count == 0 && downloader.Stats.Errors.Count == 0)
            throw new OperationCanceledException();
        // Every chosen item is gone: the run ends with their failures.
        if (listed.Count == 0 && emptyFolders.Count == 0) return;

        // Each planned file's parent folder plus every empty folder, deduplicated; a path with no
        // parent becomes an empty string.
        var folders = plan.Select(p => Path.GetDirectoryName(p.Local) ?? "")
            .Concat(emptyFolders)
            .Distinct()
            .ToList();
        foreach (var folder in folders)
            ActivityLog.Folder(TransferDirection.Download, folder);
        // Only folders missing right now are recorded, so this must run before RunAsync creates
        // them; the empty string is skipped.
        weCreated.AddRange(folders.Where(f => f.Length > 0 && !Directory.Exists(f)));

        var destDrive = DriveDetect.Label(DriveDetect.ForPaths(plan.Select(p => p.Local)));
        // A "?" label means the drive is unknown, so it is stored as null.
        if (destDrive == "?") destDrive = null;

        // Folders become slash-separated paths under the destination, such as "Photos/2" for
        // D:\In\Photos\2 with destination D:\In; the destination itself (".") and anything outside
        // it ("..") are dropped.
        var relativeFolders = folders
            .Select(f => Path.GetRelativePath(destination, f).Replace(Path.DirectorySeparatorChar, '/'))
            .Where(r => r != "." && !r.StartsWith("..", StringComparison.Ordinal))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        _batch = new BatchInfo
        {
            From = peerName,
            To = "you",
            Folders = relativeFolders,
            Files = plan.Select(p => p.Remote).ToList(),
            SourceDrive = _planSourceDrive,
            DestDrive = destDrive,
            Destination = destination,
        };
        var row = _activeRow;
        if (row != null)
        {
            row.Entry.SourceDrive = _planSourceDrive;
            row.Entry.DestDrive = destDrive;
            row.Refresh();
        }

        var totalBytes = plan.Sum(p => p.Size);
        // Bytes already held in part files count toward the total, capped at each file's size: a
        // 100 MB file with a 150 MB part file counts 100 MB. A part file that can't be read counts
        // as zero.
        var alreadyHere = await Task.Run(() => plan.Sum(p =>
        {
            try
            {
                var part = new FileInfo(PartFiles.PathFor(p.Local));
                return part.Exists ? Math.Min(part.Length, p.Size) : 0L;
            }
            catch
            {
                return 0L;
            }
        }), ct);
        var needed = totalBytes - alreadyHere;

        // The check repeats after onNoSpace returns true, so free space is read again before going
        // on.
        while (true)
        {
            DriveInfo drive;
            try
            {
                drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(destination))!);
                // Reading AvailableFreeSpace makes an unusable drive throw here, which skips the
                // space check entirely.
                _ = drive.AvailableFreeSpace;
            }
            catch
            {
                break;
            }
            var free = DiskSpace.Free(destination);
            var driveName = drive.Name.TrimEnd('\\');
            // A 64 MiB margin is kept: needing 1 GiB with 1.05 GiB free still fails, since 1.0625
            // GiB is required.
            if (needed + 64L * 1024 * 1024 <= free) break;
            if (onNoSpace == null)
            {
                prep.NoSpace(needed, free);
                throw new NotEnoughSpaceException($"Not enough free space on this PC: this transfer needs {Format.Bytes(needed)} and {driveName} has {Format.Bytes(free)} free.");
            }
            if (!await onNoSpace(needed, free, driveName))
                throw new TransferDiscardedException("Discarded - not enough free space", false);
        }

        await prep.StartedAsync();
        if (api != null)
            await api.AnnounceAsync(true, totalBytes, plan.Count, true, ct, destDrive);
        TellWaiting(Lane, Lane.Current?.With, again: true);

        // Stays "failed" for any exception other than cancellation.
        var outcome = "failed";
        try
        {
            try
            {
                await downloader.RunAsync(plan, ct, emptyFolders);
                // Only files the downloader actually wrote are compared with the remote side.
                if (_config.CheckFiles && checker != null)
                {
                    var written = downloader.Written.ToHashSet(StringComparer.OrdinalIgnoreCase);
                    await CheckTransferAsync(checker, downloader.Stats,
                        plan.Where(p => written.Contains(p.Local)).Select(p => (p.Remote, p.Local)).ToList(),
                        ct);
                }
                // Three errors give "partial-3"; none gives "done".
                outcome = downloader.Stats.Errors.Count > 0 ? $"partial-{downloader.Stats.Errors.Count}" : "done";
            }
            catch (OperationCanceledException)
            {
                outcome = "cancelled";
                throw;
            }
        }
        finally
        {
            // CancellationToken.None lets the closing announcement go out even after the run was
            // cancelled.
            if (api != null)
                await api.AnnounceAsync(true, totalBytes, plan.Count, false, CancellationToken.None, null, outcome);
            if (downloader.ResumedBytes > 0)
                ActivityLog.Note(TransferDirection.Download,
                    "Resumed — " + Format.Bytes(downloader.ResumedBytes) + " was already here from an earlier attempt",
                    LogKind.Transfer);
        }
    }

    private Task<List<string>> CompareFilesAsync(ApiClient api, List<(string Remote, string Local)> files, SessionRow? row, CancellationToken ct)
        => Verify.CompareAsync(api, files, (done, total) => ShowCheckProgress(row, done, total), ct);

    /// <summary>
    /// Progress may be reported off the UI thread, so the update is posted through the dispatcher;
    /// Checking is set only once per live row.
    /// </summary>
    private void ShowCheckProgress(SessionRow? row, int done, int total)
    {
        Dispatcher.BeginInvoke(() =>
        {
            TransferText.Text = $"Checking files — {done:N0} of {total:N0}…";
            if (row != null && row.Live && !row.Checking)
            {
                row.Checking = true;
                row.Refresh();
            }
        });
    }

    private async Task StartUploadAsync(
        Connection connection,
        string? pendingId,
        List<UploadItem> sending,
        string target,
        Preparing prep,
        string peerName,
        string? srcDrive,
        ApiClient api,
        HashSet<string> wasThere,
        List<UploadItem> items,
        Func<long, long, string, Task<bool>>? onNoSpace,
        int attempt,
        Func<Uploader, CancellationToken, Task> send)
    {
        Lane.ConnectionId = connection.Id;
        if (pendingId == null)
        {
            // Finds the top-level item behind each selection: Local C:\A\B\x.txt with Relative
            // B/x.txt gives base C:\A\ and root C:\A\B. When Local doesn't end with the relative
            // path, the file's own folder is used as the base.
            var roots = sending.Select(i =>
            {
                var relative = i.Relative.Replace('/', Path.DirectorySeparatorChar);
                var baseDir = i.Local.EndsWith(relative, StringComparison.OrdinalIgnoreCase)
                    ? i.Local.Substring(0, i.Local.Length - relative.Length)
                    : Path.GetDirectoryName(i.Local) + Path.DirectorySeparatorChar;
                return Path.Combine(baseDir, i.Relative.Split('/')[0]);
            }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The label is the quoted name for a single root, otherwise a count of items.
            pendingId = TrackPending(connection, false, target,
                roots.Count == 1 ? "\"" + Path.GetFileName(roots[0]) + "\"" : $"{roots.Count:N0} items",
                null, roots);
        }
        Lane.PendingId = pendingId;
        Lane.Prep = prep;
        prep.Say("listing");
        // The connection may have closed while the upload waited in the queue, so nothing is sent.
        if (!_connections.Contains(connection))
        {
            ActivityLog.Error("The connection to " + connection.Name + " closed before a queued upload could start.");
            return;
        }

        _batch = new BatchInfo
        {
            From = "you",
            To = peerName,
            Folders = sending.Where(i => i.Relative.Contains('/'))
                .Select(i => i.Relative.Substring(0, i.Relative.IndexOf('/')))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            Files = sending.Where(i => !i.IsEmptyFolder).Select(i => i.Relative).ToList(),
            SourceDrive = srcDrive,
        };
        var uploader = new Uploader(api) { CurrentRate = () => _upMeter.BytesPerSecond };
        // Undo after a cancel uses wasThere, the set of names that already existed.
        _undoCancel = () => UndoUploadAsync(api, uploader, wasThere);
        // The retry callback calls SendAsync again with the same items, target, connection and
        // pending id.
        await RunTransferAsync(TransferDirection.Upload, uploader.Stats,
            ct => send(uploader, ct), "Sent",
            next => SendAsync(items, target, connection.Id, next, pendingId, onNoSpace),
            attempt);
        // The current listing is reloaded once the transfer has finished.
        await NavigateAsync(_currentPath, false);
    }
}
