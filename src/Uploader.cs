using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace FastShare;

/// <summary>Sends the chosen files to the paired device. Bundles the small ones and streams
/// the larger ones in chunks spread over eight workers.
///
/// Every send runs under a stall watchdog: if no byte moves for StallLimit we cancel the
/// request and roll its bytes off the ledger, so a bundle that is retried cannot count the
/// same file twice.</summary>
public sealed class Uploader
{
    private ApiClient _api;
    /// <summary>
    /// This is a concurrent bag because parallel bundle and file workers all add to it.
    /// </summary>
    private readonly ConcurrentBag<string> _written = new();

    // Caps how many chunk streams are in flight at once.
    private readonly SemaphoreSlim _streamBudget = new(8);
    private bool _part;      // upload-part: chunks go to a temporary part that is committed at the end
    private bool _v2;        // bundle-v2: per-entry timestamps and zero-byte folders

    public Uploader(ApiClient api)
    {
        _api = api;
        Stats = new TransferStats();
        StallLimit = Watchdog.DefaultIdle;
    }

    /// <summary>Live byte ledger, shared with the pull side for the status line and log.</summary>
    public TransferStats Stats { get; }

    /// <summary>Current transfer rate, logged alongside each file sent.</summary>
    public Func<double>? CurrentRate { get; set; }

    /// <summary>Longest silence before an upload attempt is abandoned and retried.</summary>
    public TimeSpan StallLimit { get; init; }

    /// <summary>Remote paths of everything written so far, for the caller to clean up when it
    /// abandons the whole transfer.</summary>
    public IReadOnlyCollection<string> Written => _written;

    public async Task RunAsync(string remoteDirectory, IReadOnlyList<UploadItem> items, CancellationToken ct)
    {
        List<UploadItem> files = items.Where(i => !i.IsEmptyFolder).ToList();
        List<UploadItem> folders = items.Where(i => i.IsEmptyFolder).ToList();
        // Empty folders are left out of the file and byte totals.
        Stats.TotalFiles = files.Count;
        Stats.TotalBytes = files.Sum(i => i.Size);

        // The capabilities must be known before grouping, because _v2 decides whether the folders
        // join the bundles.
        IReadOnlyCollection<string> caps = await _api.EnsureCapsAsync(ct);
        _part = caps.Contains("upload-part");
        _v2 = caps.Contains("bundle-v2");

        // The threshold is 4 MiB (4,194,304 bytes); anything smaller goes into a bundle.
        List<UploadItem> large = files.Where(i => i.Size >= 4L * 1024 * 1024).ToList();
        List<List<UploadItem>> bundles = Batching.IntoBundles(
            files.Where(i => i.Size < 4L * 1024 * 1024).ToList(), i => i.Size);
        // Without bundle-v2, empty folders are never sent.
        if (_v2 && folders.Count > 0)
        {
            bundles.Add(folders);   // one more group; empty folders cost nothing to send
        }

        // Anything under 4 MiB is a bundle entry, not a stream of its own. The bundles go first,
        // eight at a time, before any of the large files.
        if (bundles.Count > 0)
        {
            await Parallel.ForEachAsync(bundles, new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct },
                async (List<UploadItem> group, CancellationToken token) =>
                    await UploadGroupAsync(remoteDirectory, group, token));
        }

        // Large files under 64 MiB go eight at a time; the huge ones go one after another,
        // each spreading its own chunks over the workers.
        long hugeSize = 64L * 1024 * 1024;
        List<UploadItem> huge = large.Where(i => i.Size >= hugeSize).ToList();
        List<UploadItem> moderate = large.Where(i => i.Size < hugeSize).ToList();
        if (moderate.Count > 0)
        {
            await Parallel.ForEachAsync(moderate, new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct },
                async (UploadItem item, CancellationToken token) =>
                    await UploadLargeGuardedAsync(remoteDirectory, item, token));
        }

        foreach (UploadItem item in huge)
        {
            // Cancellation is checked between the huge files, which run one after another.
            ct.ThrowIfCancellationRequested();
            await UploadLargeGuardedAsync(remoteDirectory, item, ct);
        }
    }

    /// <summary>
    /// Example: "out/" and "a/b.txt" give "out/a/b.txt". The trim keeps the slash from doubling.
    /// </summary>
    private static string RemotePath(string remoteDirectory, string relative) =>
        remoteDirectory.TrimEnd('/') + "/" + relative;

    // ---- bundles ------------------------------------------------------------

    private async Task UploadGroupAsync(string remoteDirectory, List<UploadItem> group, CancellationToken ct)
    {
        // Check each source before the first attempt without advancing the byte ledger; files
        // that vanished or changed size are reported and left out of the bundle.
        List<UploadItem> readable = new(group.Count);
        foreach (UploadItem item in group)
        {
            if (item.IsEmptyFolder)
            {
                readable.Add(item);
                continue;
            }
            try
            {
                FileInfo info = new(item.Local);
                if (!info.Exists) throw new FileNotFoundException("it no longer exists here");
                // The bundle's content length is computed from item.Size, so a file whose size
                // changed would break the stream.
                if (info.Length != item.Size) throw new IOException("it changed while waiting to be sent");
                readable.Add(item);
            }
            catch (Exception ex)
            {
                Stats.Fail(Path.GetFileName(item.Local), ex);
                ActivityLog.Error($"{Path.GetFileName(item.Local)}: {ex.Message}");
            }
        }
        // When nothing is readable, no request is made and the ledger stays untouched.
        if (readable.Count == 0) return;

        // All bytes of the bundle go on one attempt, so a failed try can roll them back together.
        TransferStats.Attempt attempt = Stats.NewAttempt();
        try
        {
            // Per-entry refusals come back as data, not as a failed request.
            IReadOnlyList<string> refused = Array.Empty<string>();
            await TransferStats.WithRetry(attempt, async a =>
            {
                using Watchdog dog = new(ct, StallLimit);
                // Only the value from the last try survives, because each retry overwrites it.
                refused = await dog.RunAsync(token => _api.UploadBundleAsync(
                    remoteDirectory, new BundleContent(readable, a, dog, _v2), _v2, token));
            }, 3, ct);

            // Each refused entry is either "path: reason" or the path alone.
            HashSet<string> refusedPaths = new(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in refused)
            {
                // An entry with no colon is used whole, both as the path and as the reason. Paths
                // are matched to Relative without regard to case.
                string path = entry.Split(':', 2)[0];
                refusedPaths.Add(path);
                Stats.Fail(path, new IOException(entry.Contains(':') ? entry.Split(':', 2)[1].Trim() : entry));
                ActivityLog.Error($"Not saved on the other PC — {entry}");
            }

            // Refused files come off the ledger; everything else counts as written.
            foreach (UploadItem item in readable)
            {
                if (item.IsEmptyFolder) continue;
                if (refusedPaths.Contains(item.Relative))
                {
                    // The serializer already added this file's bytes and count, so a refused file
                    // has to be taken off again here.
                    attempt.RemoveFile(item.Size);
                    continue;
                }
                // A path is recorded only after the peer has accepted the bundle and did not
                // refuse this entry.
                _written.Add(RemotePath(remoteDirectory, item.Relative));
                ActivityLog.File(TransferDirection.Upload, item.Relative, item.Size, CurrentRate?.Invoke() ?? 0);
            }
        }
        catch (OperationCanceledException)
        {
            throw;                                  // the user stopped this: abort the whole transfer
        }
        catch (Exception ex)
        {
            // The count leaves out empty folders, since only files moved the ledger.
            attempt.Rollback();
            int count = readable.Count(i => !i.IsEmptyFolder);
            Stats.Fail($"{count} small files", ex);
            ActivityLog.Error($"{count} small files failed: {ex.Message}");
        }
    }

    private async Task UploadLargeGuardedAsync(string remoteDirectory, UploadItem item, CancellationToken ct)
    {
        try
        {
            await UploadLargeAsync(remoteDirectory, item, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Stats.Fail(Path.GetFileName(item.Local), ex);
            ActivityLog.Error($"{Path.GetFileName(item.Local)}: {ex.Message}");
        }
    }

    /// <summary>One file as begin → chunks → commit (the commit only on upload-part peers).
    /// Each chunk is retried on its own under its own ledger attempt; if the file fails for
    /// good, all of its chunk attempts are rolled back so it leaves nothing in the ledger.
    /// Every request runs under the watchdog.</summary>
    private async Task UploadLargeAsync(string remoteDirectory, UploadItem item, CancellationToken ct)
    {
        string remotePath = RemotePath(remoteDirectory, item.Relative);

        using (Watchdog dog = new(ct, StallLimit))
        {
            // Each request gets its own watchdog, so time spent in one request never counts
            // against the next.
            await dog.RunAsync(token => _api.BeginUploadAsync(remotePath, item.Size, _part, token));
        }

        List<(long Offset, long Length)> chunks = [];
        // Example: a 20 MiB file gives chunks at 0, 8 and 16 MiB, and the last one is 4 MiB long.
        // Every file here is at least 4 MiB, so there is always at least one chunk.
        for (long offset = 0; offset < item.Size; offset += 8L * 1024 * 1024)
        {
            chunks.Add((offset, Math.Min(8L * 1024 * 1024, item.Size - offset)));
        }

        // Every chunk gets its own ledger attempt, so a failed try of one chunk only rolls back
        // that chunk's bytes and never those of another chunk still in flight.
        ConcurrentBag<TransferStats.Attempt> attempts = [];
        try
        {
            await Parallel.ForEachAsync(chunks, new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct },
                async ((long Offset, long Length) chunk, CancellationToken token) =>
                {
                    TransferStats.Attempt attempt = Stats.NewAttempt();
                    // The attempt is recorded before its first try, so the catch below can roll it
                    // back even if every try fails.
                    attempts.Add(attempt);
                    await TransferStats.WithRetry(attempt,
                        a => SendChunkAsync(remotePath, item, chunk, a, token), 3, token);
                });

            if (_part)
            {
                using Watchdog dog = new(ct, StallLimit);
                await dog.RunAsync(token => _api.CommitUploadAsync(
                    remotePath, item.Size, item.ModifiedUnixMs, token));
            }
        }
        catch
        {
            // The bare catch also covers cancellation. Chunks that already succeeded are rolled
            // back too, so a file that fails leaves no bytes in the ledger.
            foreach (TransferStats.Attempt attempt in attempts)
            {
                attempt.Rollback();
            }

            // Only upload-part peers hold a temporary part that needs removing.
            if (_part) await _api.AbortUploadAsync(remotePath);
            throw;
        }

        // The file is counted on a fresh attempt only after every chunk, and on upload-part peers
        // the commit, has succeeded. A rollback of the chunk attempts never touches it.
        Stats.NewAttempt().AddFile();

        _written.Add(remotePath);
        ActivityLog.File(TransferDirection.Upload, item.Relative, item.Size, CurrentRate?.Invoke() ?? 0);
    }

    private async Task SendChunkAsync(string remotePath, UploadItem item,
        (long Offset, long Length) chunk, TransferStats.Attempt attempt, CancellationToken ct)
    {
        // The budget is taken inside each retry, so a retried chunk queues for a slot again. Eight
        // files with eight chunks each can mean 64 chunk tasks, but only eight send at once.
        await _streamBudget.WaitAsync(ct);
        try
        {
            using Watchdog dog = new(ct, StallLimit);
            await dog.RunAsync(token => _api.UploadChunkAsync(remotePath, chunk.Offset, _part,
                new FileRangeContent(item.Local, chunk.Offset, chunk.Length, attempt, dog), token));
        }
        finally
        {
            _streamBudget.Release();
        }
    }

    /// <summary>One chunk's worth of a file, with no part of the transfer materialised: the file
    /// handle and the buffer live only for the duration of a single send, never across chunks.</summary>
    private sealed class FileRangeContent : HttpContent
    {
        private readonly string _path;
        private readonly long _offset, _length;
        private readonly TransferStats.Attempt _attempt;
        private readonly Watchdog _dog;

        public FileRangeContent(string path, long offset, long length, TransferStats.Attempt attempt, Watchdog dog)
        {
            _path = path; _offset = offset; _length = length; _attempt = attempt; _dog = dog;
            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _length;
            return true;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            using SafeFileHandle source = BundleIo.OpenForRead(_path);
            byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(1024 * 1024);
            try
            {
                long sent = 0;
                while (sent < _length)
                {
                    // A file that shrank must fail rather than ship fewer bytes than the
                    // content length promised.
                    int want = (int)Math.Min(buffer.Length, _length - sent);
                    int read = await RandomAccess.ReadAsync(source, buffer.AsMemory(0, want), _offset + sent, ct);
                    // A read of zero means the file ended before _length bytes were read.
                    if (read <= 0) throw new IOException("The file got smaller while it was being sent.");
                    await stream.WriteAsync(buffer.AsMemory(0, read), ct);
                    sent += read;
                    _attempt.AddBytes(read);
                    // The watchdog is petted after every write, so a slow send that keeps moving
                    // is never cancelled.
                    _dog.Pet();
                }
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }

    private sealed class BundleContent : HttpContent
    {
        private readonly List<UploadItem> _items;
        private readonly TransferStats.Attempt _attempt;
        private readonly Watchdog _dog;
        private readonly bool _v2;
        private readonly long _length;

        public BundleContent(List<UploadItem> items, TransferStats.Attempt attempt, Watchdog dog, bool v2)
        {
            _items = items;
            _attempt = attempt;
            _dog = dog;
            _v2 = v2;
            // The fixed 4 plus every entry's header and data must add up exactly to what
            // SerializeToStreamAsync writes, including what WriteEndAsync adds after the last
            // entry, because TryComputeLength promises this length to the request.
            _length = 4;
            foreach (UploadItem i in items)
            {
                // Math.Max keeps a negative Size from shrinking the total, so an empty-folder
                // entry adds only its header bytes.
                _length += BundleIo.HeaderBytes(i.Relative, v2) + Math.Max(0L, i.Size);
            }

            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _length;
            return true;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            byte[] header = System.Buffers.ArrayPool<byte>.Shared.Rent(8216);
            byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(1024 * 1024);
            try
            {
                foreach (UploadItem item in _items)
                {
                    if (item.IsEmptyFolder)
                    {
                        // A size of -1 marks the entry as a folder with no data.
                        await BundleIo.WriteHeaderAsync(stream, item.Relative, -1, header, ct, 0);
                        continue;
                    }
                    using SafeFileHandle source = BundleIo.OpenForRead(item.Local);
                    // Timestamps are sent only to bundle-v2 peers.
                    await BundleIo.WriteHeaderAsync(stream, item.Relative, item.Size, header, ct,
                        _v2 ? item.ModifiedUnixMs : null);
                    await BundleIo.CopyToAsync(source, stream, item.Size, buffer,
                        count => { _attempt.AddBytes(count); _dog.Pet(); }, ct);
                    // A file counts only after all of its bytes have been copied.
                    _attempt.AddFile();
                    _dog.Pet();
                }
                await BundleIo.WriteEndAsync(stream, header, ct);
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(header);
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }
}
