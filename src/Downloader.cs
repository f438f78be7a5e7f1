using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using Microsoft.Win32.SafeHandles;

namespace FastShare;

/// <summary>
/// Pulls a transfer plan from a peer. The small files go as size-balanced bundles, each
/// streamed over its own request with every file written straight to disk.
/// Files of 4 MB and up are fetched as resumable ranges: a restart, or a cancel, skips
/// every chunk already on disk.
/// </summary>
public sealed class Downloader
{
    /// <summary>
    /// Files below 4 MB travel in bundles; files of 4 MB and up go through the resumable range
    /// path.
    /// </summary>
    private const long ResumeThreshold = 4L << 20;
    /// <summary>
    /// This chunk size is saved in each resume note, and a note with a different size is rejected,
    /// so changing this value makes every existing part file start over.
    /// </summary>
    private const long ResumeChunk = 8L << 20;
    private const int MaxBundlesInFlight = 8;
    private const int MaxChunksInFlight = 8;

    private readonly IFileSource api;
    private readonly ConcurrentBag<string> _written = [];
    private long _resumedBytes;
    /// <summary>
    /// Shared by every big file at once, so all range streams together stay at 8. Without it, 8
    /// moderate files with 8 chunks each could open 64 streams.
    /// </summary>
    private readonly SemaphoreSlim _streamBudget = new(8);
    public Downloader(IFileSource api) { this.api = api; }

    public TransferStats Stats { get; } = new();

    /// <summary>Receive rate right now — feeds the activity log with each file's own speed.</summary>
    public Func<double>? CurrentRate { get; set; }

    /// <summary>Files actually written this run.</summary>
    public IReadOnlyCollection<string> Written => _written;

    /// <summary>Bytes a resumed big file already had.</summary>
    public long ResumedBytes => Interlocked.Read(ref _resumedBytes);

    /// <summary>No bytes for this long and the transfer gives up rather than sitting on
    /// the peer forever.</summary>
    public TimeSpan StallLimit { get; init; } = Watchdog.DefaultIdle;

    /// <summary><paramref name="emptyFolders"/> — folders the plan holds that contain no
    /// files: they are created too.</summary>
    public async Task RunAsync(IReadOnlyList<PlanItem> items, CancellationToken ct, IReadOnlyCollection<string>? emptyFolders = null)
    {
        Stats.TotalFiles = items.Count;
        Stats.TotalBytes = items.Sum(i => i.Size);

        // Create just the folders the plan needs.
        foreach (string dir in items.Select(i => Path.GetDirectoryName(i.Local))
                     .Concat(emptyFolders ?? [])
                     .Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase))
            Directory.CreateDirectory(dir!);

        var large = items.Where(i => i.Size >= ResumeThreshold).ToList();
        var small = items.Where(i => i.Size < ResumeThreshold).ToList();

        // The many small files go across as bundles, several in flight at once.
        if (small.Count > 0)
            await Parallel.ForEachAsync(Batching.IntoBundles(small, i => i.Size), new ParallelOptions
            {
                MaxDegreeOfParallelism = MaxBundlesInFlight,
                CancellationToken = ct
            }, async (group, token) => await DownloadGroupAsync(group, token));

        // Mid-size files go parallel too — but never all at once.
        const long hugeSize = 64L << 20;
        // Files of 64 MB and up are kept out of the parallel pass and fetched one after another
        // below.
        var huge = large.Where(i => i.Size >= hugeSize).ToList();

        var moderate = large.Where(i => i.Size < hugeSize).ToList();
        if (moderate.Count > 0)
            await Parallel.ForEachAsync(moderate, new ParallelOptions
            {
                MaxDegreeOfParallelism = MaxBundlesInFlight,
                CancellationToken = ct
            }, async (item, token) => await DownloadLargeGuardedAsync(item, token));

        // Files of 64 MB and up run one at a time, in order.
        foreach (var item in huge)
        {
            // Checked between huge files so a cancel stops before the next one opens any stream.
            ct.ThrowIfCancellationRequested();
            await DownloadLargeGuardedAsync(item, ct);
        }
    }

    /// <summary>A bundle member the peer didn't send — say WHY: a fresh
    /// one-byte probe tells a file changed on the peer apart from a file that can't be
    /// read at all. The probe is capped at 10 s.</summary>
    private async Task<string> WhyMissingAsync(PlanItem item, CancellationToken ct)
    {
        // An empty file has no byte to probe, so it gets the generic reason without a request.
        if (item.Size <= 0)
            return "Could not be read on the other PC (in use by a program there, moved, or no permission)";
        try
        {
            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probeCts.CancelAfter(TimeSpan.FromSeconds(10));
            // The probe only has to open. If the file opens now, it was readable, so the bundle
            // most likely skipped it because it changed.
            await using var probe = await api.OpenRangeAsync(item.Remote, 0, 1, item.Size, probeCts.Token);
            return "Changed on the other PC while it was being sent - Retry failed files";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // A translated text differs from the raw message, and only a translated one is shown
            // as the reason.
            string text = FailureText.Of(ex);
            // An untranslated error falls back to the generic reason.
            return text == ex.Message ? "Could not be read on the other PC (in use by a program there, moved, or no permission)" : text;
        }
    }

    /// <summary>A failed transfer must stay VISIBLE: throwing it away leaves
    /// TotalFiles unreached, so every summary reads "Done" over missing files.</summary>
    private void FailFile(string what, string reason)
    {
        Stats.Fail(what, new IOException(reason));
        ActivityLog.Error($"{what}: {reason}");
    }

    /// <summary>One bundle, with its own resume: a failed attempt re-requests only the
    /// files still missing, up to three tries.</summary>
    private async Task DownloadGroupAsync(List<PlanItem> group, CancellationToken ct)
    {
        // One entry per remote path — the re-request must never double-account even on
        // a misbehaving peer.
        var remaining = new Dictionary<string, PlanItem>(StringComparer.OrdinalIgnoreCase);
        // A remote path listed twice keeps a single entry, and the later item replaces the earlier
        // one.
        foreach (var item in group) remaining[item.Remote] = item;

        int attempt = 1;
        while (true)
        {
            try
            {
                await DownloadBundleOnceAsync(remaining, ct);
                // Whatever the bundle didn't deliver is explained, with at most 50 probes per bundle.
                int asked = 0;
                // After a full read, remaining holds only what the peer never sent. The first 50
                // get a probe each; the rest get the generic reason without one.
                foreach (var missing in remaining.Values)
                    FailFile(missing.Remote, asked++ < 50
                        ? await WhyMissingAsync(missing, ct)
                        : "Could not be read on the other PC (in use by a program there, moved, or no permission)");
                break;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (attempt < 3 && remaining.Count > 0)
            {
                // A transient failure (peer hiccup, stalled stream) — keep the files already
                // received and re-request only the missing ones, instead of re-downloading
                // the whole bundle from scratch. The failed attempt's bytes don't count.
                Diagnostics.Log("transfer", $"bundle retry {attempt} ({remaining.Count} file(s) left)", ex);
                // Only attempts 1 and 2 get here, so the waits are 250 ms, then 500 ms.
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), ct);
            }
            catch (Exception ex)
            {
                // Reached on the third failure, or when nothing was left to re-request.
                foreach (var missing in remaining.Values) Stats.Fail(missing.Remote, ex);
                ActivityLog.Error($"{remaining.Count} small file(s) failed: {ex.Message}");
                break;
            }
            attempt++;
        }
    }

    private async Task DownloadBundleOnceAsync(Dictionary<string, PlanItem> remaining, CancellationToken ct)
    {
        await using var stream = new StallGuardStream(
            await OpenWatchedAsync(t => api.OpenBundleAsync(remaining.Keys.ToList(), t), ct),
            StallLimit);
        var scratch = ArrayPool<byte>.Shared.Rent(8208);
        var buffer = ArrayPool<byte>.Shared.Rent(1 << 20);
        try
        {
            while (true)
            {
                var header = await BundleIo.ReadHeaderAsync(stream, scratch, ct);
                // A null header marks the end of the bundle. Files the peer never sent stay in
                // remaining.
                if (header is null) break;                        // end of bundle
                var (remote, length, _) = header.Value;

                // Unknown paths are dropped, not copied anywhere.
                if (!remaining.TryGetValue(remote, out var item))
                {
                    // The payload is still read through so that the next header lines up in the
                    // stream.
                    await BundleIo.SkipAsync(stream, length, buffer, ct);
                    continue;
                }

                // Each file gets its own attempt, so a rollback removes only that file's bytes.
                var attempt = Stats.NewAttempt();
                string? reason;
                try
                {
                    reason = await BundleIo.ReceiveFileAsync(item.Local, stream, length,
                        item.ModifiedUnixMs, buffer, attempt.AddBytes, ct);
                }
                catch { attempt.Rollback(); throw; }   // other side dying mid-file: its bytes don't count
                // Removed on rejection too: a retry re-requests only files that never arrived, and
                // the rejected one is reported through FailFile.
                remaining.Remove(remote);                           // received or rejected — not re-requested now
                if (reason is not null) { attempt.Rollback(); FailFile(Path.GetFileName(item.Local), reason); }
                else { _written.Add(item.Local); attempt.AddFile(); ActivityLog.File(TransferDirection.Download, item.Remote, length, CurrentRate?.Invoke() ?? 0); }
            }
        }
        finally { ArrayPool<byte>.Shared.Return(scratch); ArrayPool<byte>.Shared.Return(buffer); }
    }

    /// <summary>A connection attempt on a watchdog: a slow peer never strands the rest of
    /// the transfer. StallGuardStream bounds the stream itself afterwards.</summary>
    private async Task<Stream> OpenWatchedAsync(Func<CancellationToken, Task<Stream>> open, CancellationToken ct)
    {
        using var dog = new Watchdog(ct, StallLimit);
        return await dog.RunAsync(open);
    }

    /// <summary>One big file on an isolated attempt, which either commits whole or rolls back.</summary>
    private async Task DownloadLargeGuardedAsync(PlanItem item, CancellationToken ct)
    {
        try { await DownloadLargeAsync(item, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Stats.Fail(item.Remote, ex);
            ActivityLog.Error($"{item.Remote}: {FailureText.Of(ex)}");
        }
    }

    private async Task DownloadLargeAsync(PlanItem item, CancellationToken ct)
    {
        string part = PartFiles.PathFor(item.Local);
        string notePath = part + ".json";
        EnsureReplaceable(item.Local);   // fail before the copy, not after it
        var chunks = new List<(int Index, long Offset, long Length)>();
        // Example: a 20 MB file splits into chunks 0 (0–8 MB), 1 (8–16 MB) and 2 (16–20 MB, 4 MB
        // long).
        long total = item.Size, offset = 0; int index = 0;
        while (offset < total)
        {
            chunks.Add((index, offset, Math.Min(ResumeChunk, total - offset)));
            offset += ResumeChunk; index++;
        }

        var done = new HashSet<int>(ReadResumable(part, notePath, item));
        // Only chunks listed in the note and present in this plan count. A 20 MB file with chunks
        // 0 and 1 done credits 16 MB.
        long resumable = chunks.Where(c => done.Contains(c.Index)).Sum(c => c.Length);
        if (resumable > 0)            // credited at start so percent/ETA reflect real remaining work
        {
            Interlocked.Add(ref _resumedBytes, resumable);
            Stats.ReduceTotalBytes(resumable);      // only THIS run's bytes count, the previous one's are credited
            Diagnostics.Log("transfer", $"resuming {Path.GetFileName(item.Local)}: {resumable:N0} of {item.Size:N0} bytes already here");
        }

        var attempts = new ConcurrentBag<TransferStats.Attempt>();
        var noteLock = new object();
        long sinceNote = 0;
        try
        {
            // A resume opens the existing part file to keep its chunks; a fresh start creates it,
            // which truncates any leftover.
            var handle = done.Count > 0
                ? File.OpenHandle(part, FileMode.Open, FileAccess.Write, FileShare.None, FileOptions.Asynchronous)
                : File.OpenHandle(part, FileMode.Create, FileAccess.Write, FileShare.None, FileOptions.Asynchronous, total);
            try
            {
                // The part file takes the full size at once. ReadResumable later rejects any part
                // file whose length differs from the plan's size.
                if (done.Count == 0) RandomAccess.SetLength(handle, total);   // one sparse preallocation
                await Parallel.ForEachAsync(chunks.Where(c => !done.Contains(c.Index)).ToList(),
                    new ParallelOptions { MaxDegreeOfParallelism = MaxChunksInFlight, CancellationToken = ct },
                    async (chunk, token) =>
                    {
                        var attempt = Stats.NewAttempt();
                        attempts.Add(attempt);
                        await TransferStats.WithRetry(attempt, a => FetchChunkAsync(item, handle, (chunk.Offset, chunk.Length), a, token), 3, token);
                        // done is a plain HashSet shared by all chunk workers, and WriteNote
                        // enumerates it, so both go under this lock.
                        lock (noteLock)
                        {
                            done.Add(chunk.Index);
                            sinceNote += chunk.Length;
                            // 64 MB is eight 8 MB chunks between checkpoints. That much is the
                            // most a crash can lose.
                            if (sinceNote >= 64L << 20)
                            {
                                sinceNote = 0;
                                WriteNote(notePath, item, done);   // progress checkpoint, so a power cut loses little
                            }
                        }
                    });
            }
            finally { handle.Dispose(); }
        }
        catch
        {
            // A cancel lands here too: it keeps the chunks already in place, as a failure does.
            foreach (var attempt in attempts) attempt.Rollback();   // no committed state for cancelled, retry or timeout bytes
            // A note is kept only when the date is known, because ReadResumable ignores notes
            // without one.
            lock (noteLock)
            {
                // Keep valid progress for the same file — the next run resumes from it;
                // otherwise there is nothing to resume, and leftovers go.
                if (item.ModifiedUnixMs > 0 && done.Count > 0) WriteNote(notePath, item, done);
                else { BundleIo.TryDelete(part); BundleIo.TryDelete(notePath); }
            }
            throw;
        }

        // The chunks are in place — stamp the part file's date before it takes the
        // destination's place.
        PartFiles.StampModified(part, item.ModifiedUnixMs);
        try
        {
            // Replace as ONE step. Deleting the destination first could lose the
            // last good copy forever if the move then failed; File.Move(overwrite: true)
            // replaces without that gap where the OS supports it.
            File.Move(part, item.Local, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing of this run reached the destination: the last good copy still stands,
            // and the data that arrived is valid progress — the next run resumes from it.
            foreach (var attempt in attempts) attempt.Rollback();
            // The chunks on disk are saved in the note, so the next run fetches only what is
            // missing.
            lock (noteLock) WriteNote(notePath, item, done);
            throw new IOException("downloaded, but the existing file could not be replaced: " + ex.Message, ex);
        }
        BundleIo.TryDelete(notePath);                   // complete — the note is not needed
        PartFiles.StampModified(item.Local, item.ModifiedUnixMs);
        _written.Add(item.Local);                       // only a committed file counts as written
        // The bytes were counted per chunk; this attempt adds only the file to the count.
        Stats.NewAttempt().AddFile();
        ActivityLog.File(TransferDirection.Download, item.Remote, item.Size, CurrentRate?.Invoke() ?? 0);
    }

    /// <summary>Chunks a previous run already put in place, per the note beside the part file.</summary>
    private static IEnumerable<int> ReadResumable(string part, string notePath, PlanItem item)
    {
        try
        {
            // Without a modified date, a changed file on the peer can't be told apart, so nothing
            // is resumed.
            if (item.ModifiedUnixMs <= 0 || !File.Exists(part) || !File.Exists(notePath)) return [];
            var note = System.Text.Json.JsonSerializer
                .Deserialize<ResumeNote>(File.ReadAllText(notePath));
            // Any mismatch means the chunks on disk belong to another version or layout, so the
            // file starts over.
            if (note is null || note.Size != item.Size || note.ModifiedUnixMs != item.ModifiedUnixMs
                             || note.ChunkSize != ResumeChunk || new FileInfo(part).Length != item.Size)
                return [];
            return note.Done;
        }
        catch { return []; }              // an unreadable note means nothing resumable
    }

    private static void WriteNote(string notePath, PlanItem item, HashSet<int> done)
    {
        try
        {
            // Indices are written in order so the note reads the same however the chunks finished.
            File.WriteAllText(notePath, System.Text.Json.JsonSerializer.Serialize(
                new ResumeNote(item.Remote, item.Size, item.ModifiedUnixMs, ResumeChunk,
                    done.Order().ToList())));
        }
        catch { }                         // a failed note only costs a re-download later
    }

    private sealed record ResumeNote(
        string Remote, long Size, long ModifiedUnixMs, long ChunkSize, List<int> Done);

    /// <summary>Check before the copy that an existing destination can be replaced:
    /// a read-only or unopenable one fails now rather than discarding a fully-downloaded
    /// part file at the very end. Opening for write is the truest check.</summary>
    private static void EnsureReplaceable(string destination)
    {
        if (!File.Exists(destination)) return;
        try
        {
            if ((File.GetAttributes(destination) & FileAttributes.ReadOnly) != 0)
                throw new IOException("the existing file is read-only");
            // Opening for read and write fails if another process holds the file without sharing
            // write access.
            using var probe = File.Open(destination, FileMode.Open, FileAccess.ReadWrite,
                FileShare.Read | FileShare.Write | FileShare.Delete);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new IOException("the existing file cannot be replaced (is it open in another program?): " + ex.Message, ex);
        }
    }

    private async Task FetchChunkAsync(PlanItem item, SafeFileHandle handle,
        (long Offset, long Length) chunk, TransferStats.Attempt attempt, CancellationToken ct)
    {
        // Taken before the buffer is rented and released in the finally block. A cancel while
        // waiting leaves the count untouched.
        await _streamBudget.WaitAsync(ct);
        var buffer = ArrayPool<byte>.Shared.Rent(1 << 20);   // 1 MB, not 4: fewer frames + bigger disk writes
        try
        {
            await using var stream = new StallGuardStream(
                await OpenWatchedAsync(t => api.OpenRangeAsync(item.Remote, chunk.Offset, chunk.Length, item.Size, t), ct),
                StallLimit);
            long position = chunk.Offset, end = chunk.Offset + chunk.Length;
            while (position < end)
            {
                // Network wait and disk work timed apart
                int want = (int)Math.Min(buffer.Length, end - position);
                // Each read asks for at most 1 MB, or whatever the chunk still lacks, so it never
                // writes past the chunk.
                long started = WaitTimer.Now;
                int read = await stream.ReadAsync(buffer.AsMemory(0, want), ct);
                WaitTimer.RecvNet(started);
                // A closed stream before the chunk's end throws, so WithRetry fetches the whole
                // chunk again.
                if (read <= 0) throw new EndOfStreamException("Connection closed mid-chunk.");
                started = WaitTimer.Now;
                // Every write goes to its absolute offset, so chunks running in parallel can
                // finish in any order.
                await RandomAccess.WriteAsync(handle, buffer.AsMemory(0, read), position, ct);
                WaitTimer.RecvDisk(started);
                position += read;
                attempt.AddBytes(read);      // bytes only count on attempts that commit
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); _streamBudget.Release(); }
    }
}
