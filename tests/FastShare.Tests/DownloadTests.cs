using System.IO.Pipelines;

namespace FastShare.Tests;

/// <summary>Downloading a folder from a peer (and from this PC's own shares), and the rules the
/// transfer engine rests on.</summary>
public class DownloadTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task FolderArrivesWholeFromAPeer()
    {
        await using var host = await Loopback.StartAsync();
        string tree = MakeTree(host.Share);
        using var api = await host.SignInAsync();

        var (downloader, dest) = await DownloadAsync(api, host.ShareName + "/tree");

        AssertSameTree(tree, dest);
        Assert.Empty(downloader.Stats.Errors);
        Assert.Equal((downloader.Stats.TotalFiles, downloader.Stats.TotalBytes), (downloader.Stats.FilesDone, downloader.Stats.BytesDone));
    }

    [Fact]
    public async Task FolderArrivesWholeFromOwnShares()
    {
        string share = Directory.CreateTempSubdirectory("own-").FullName;
        string tree = MakeTree(share);
        var source = new LocalSource(() => new ShareSet([share]));

        var (downloader, dest) = await DownloadAsync(source, Path.GetFileName(share) + "/tree");

        AssertSameTree(tree, dest);
        Assert.Empty(downloader.Stats.Errors);
    }

    [Fact]
    public async Task BundleCutBeforeItsEndIsRetried()
    {
        await using var host = await Loopback.StartAsync();
        string tree = MakeTree(host.Share);
        using var api = await host.SignInAsync();
        // Decremented per bundle opened, so only the first bundle is cut.
        var flaky = new Flaky(api) { BundlesToCut = 1 };

        var (downloader, dest) = await DownloadAsync(flaky, host.ShareName + "/tree");

        // The count goes below zero only if another bundle was opened after the cut one.
        Assert.True(flaky.BundlesToCut < 0);   // one was cut, and more were asked for after it
        AssertSameTree(tree, dest);
        Assert.Empty(downloader.Stats.Errors);
        Assert.Equal((downloader.Stats.TotalFiles, downloader.Stats.TotalBytes), (downloader.Stats.FilesDone, downloader.Stats.BytesDone));
    }

    [Fact]
    public async Task InterruptedLargeFileResumesFromItsPartFile()
    {
        await using var host = await Loopback.StartAsync();
        // 9 << 20 = 9,437,184 bytes, so the file is fetched in ranges and the 8 MiB chunk leaves 1
        // MiB after it.
        string big = WriteFile(Path.Combine(host.Share, "big", "nine.bin"), (9 << 20), 1);
        using var api = await host.SignInAsync();
        string dest = Directory.CreateTempSubdirectory("dest-").FullName;
        string local = Path.Combine(dest, "nine.bin");
        // The second chunk's link drops every time, once the first chunk is on disk.
        Downloader first = null!;
        // first is assigned just below; the lambda reads it only once a range past offset 0 is
        // asked for.
        var flaky = new Flaky(api) { RangeFails = () => first.Stats.BytesDone >= 8 << 20 };
        first = new Downloader(flaky);
        var manifest = await api.ManifestAsync(host.ShareName + "/big", Ct);
        var plan = manifest.Files.Select(f => new PlanItem(f.Path, local, f.Size, f.ModifiedUnixMs)).ToList();

        await first.RunAsync(plan, Ct);

        // The file fails once; its part file stays and the final name is never created.
        Assert.Single(first.Stats.Errors);
        Assert.False(File.Exists(local));
        Assert.True(File.Exists(PartFiles.PathFor(local)));

        var second = new Downloader(api);
        await second.RunAsync(plan, Ct);

        // 8 << 20 bytes come from the part file and only the last 1 << 20 are fetched.
        Assert.Equal(8L << 20, second.ResumedBytes);
        Assert.Equal(1L << 20, second.Stats.BytesDone);
        AssertSameTree(Path.GetDirectoryName(big)!, dest);

        // A cancel (a pause) keeps the chunk on disk too.
        using var pause = new CancellationTokenSource();
        Downloader paused = null!;
        // Never returns true: it cancels the pause token, so the delay inside Flaky throws a
        // cancel, not an IOException.
        paused = new Downloader(new Flaky(api) { RangeFails = () => { if (paused.Stats.BytesDone >= 8 << 20) pause.Cancel(); return false; } });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => paused.RunAsync(plan, pause.Token));
        var resumed = new Downloader(api);
        await resumed.RunAsync(plan, Ct);
        Assert.Equal(8L << 20, resumed.ResumedBytes);
    }

    [Fact]
    public async Task ReceiverReadsThroughAFileItCannotSave()
    {
        var header = new byte[8216];
        var stream = new MemoryStream();
        await BundleIo.WriteHeaderAsync(stream, "a", 3, header, Ct);
        stream.Write("abc"u8);
        await BundleIo.WriteHeaderAsync(stream, "b", 2, header, Ct);
        stream.Write("de"u8);
        await BundleIo.WriteEndAsync(stream, header, Ct);
        stream.Position = 0;
        string dir = Directory.CreateTempSubdirectory("recv-").FullName;
        var buffer = new byte[2];

        var first = await BundleIo.ReadHeaderAsync(stream, header, Ct);
        // The folder "missing" does not exist, so saving fails with a message, yet the 3 bytes are
        // still read so the next header lines up.
        string? refused = await BundleIo.ReceiveFileAsync(Path.Combine(dir, "missing", "a"), stream, first!.Value.Length, 0, buffer, null, Ct);
        var second = await BundleIo.ReadHeaderAsync(stream, header, Ct);
        string? saved = await BundleIo.ReceiveFileAsync(Path.Combine(dir, "b"), stream, second!.Value.Length, 0, buffer, null, Ct);

        Assert.NotNull(refused);
        Assert.Equal("b", second.Value.Name);
        Assert.Null(saved);
        Assert.Equal("de", File.ReadAllText(Path.Combine(dir, "b")));
        // The end marker reads as null; reading past it throws EndOfStreamException.
        Assert.Null(await BundleIo.ReadHeaderAsync(stream, header, Ct));
        await Assert.ThrowsAsync<EndOfStreamException>(() => BundleIo.ReadHeaderAsync(stream, header, Ct));
    }

    [Fact]
    public async Task StallsSurfaceAsTimeoutsNotCancels()
    {
        var idle = TimeSpan.FromMilliseconds(100);
        using var dog = new Watchdog(Ct, idle);
        // An idle limit surfaces as TimeoutException, so callers can tell a stall from a cancel.
        await Assert.ThrowsAsync<TimeoutException>(() => dog.RunAsync(t => Task.Delay(Timeout.Infinite, t)));

        // Nothing is ever written to this pipe, so every read stalls.
        var silent = new Pipe();
        using var guarded = new StallGuardStream(silent.Reader.AsStream(), idle);
        await Assert.ThrowsAsync<TimeoutException>(() => guarded.ReadAsync(new byte[1], 0, 1, Ct));
    }

    [Fact]
    public void BundlesHoldEveryFileInOrderAndNoneIsEmpty()
    {
        // Three cases: only empty files, one large file before tiny ones, and 2,500 files of 100
        // bytes.
        foreach (var sizes in new[] { new long[] { 0, 0, 0 }, [9_000_000, 1, 2, 3, 4, 5, 6, 7, 8, 9], Enumerable.Repeat(100L, 2500).ToArray() })
        {
            var items = sizes.Select((size, i) => (i, size)).ToList();
            var bundles = Batching.IntoBundles(items, x => x.size);

            Assert.All(bundles, b => Assert.NotEmpty(b));
            Assert.All(bundles, b => Assert.Equal(b.OrderBy(x => x.i), b));
            // Every item is in exactly one bundle.
            Assert.Equal(items, bundles.SelectMany(b => b).OrderBy(x => x.i));
        }
    }

    [Fact]
    public void OnlyTroubleWithTheLinkLooksLikeTheNetwork()
    {
        string lost = FailureText.Of(new IOException("reset", new SocketException((int)SocketError.ConnectionReset)));
        // A socket reset in the reason marks the failure as network trouble.
        Assert.True(TransferWording.LooksLikeNetwork("Photos/a.jpg: " + lost));
        // Only the reason counts, not a file name that happens to say "connection".
        string denied = FailureText.Of(new UnauthorizedAccessException());
        Assert.False(TransferWording.LooksLikeNetwork("connection-notes.txt: " + denied));
    }

    // ---- shared with the upload tests ----------------------------------------

    /// <summary>Downloads a remote folder into a new temp folder, planned from its manifest.</summary>
    private static async Task<(Downloader, string Dest)> DownloadAsync(IFileSource source, string remote)
    {
        string dest = Directory.CreateTempSubdirectory("dest-").FullName;
        // For remote "share/tree", "share/tree/d1/f1.bin" lands at dest/d1/f1.bin; Trim first
        // drops any leading slash.
        string Local(string path) => Path.Combine(dest, path.Trim('/')[remote.Length..].TrimStart('/'));
        var manifest = await source.ManifestAsync(remote, Ct);
        var plan = manifest.Files.Select(f => new PlanItem(f.Path, Local(f.Path), f.Size, f.ModifiedUnixMs)).ToList();
        var downloader = new Downloader(source);
        // Empty folders are passed along so they are created too.
        await downloader.RunAsync(plan, Ct, manifest.EmptyFolders?.Select(Local).ToList());
        return (downloader, dest);
    }

    /// <summary>root/tree: many small files in subfolders, an empty folder and one file above the
    /// range size, each with its own time.</summary>
    internal static string MakeTree(string root)
    {
        string tree = Path.Combine(root, "tree");
        // Seed 5 fixes the sizes between runs; the bytes come from Random.Shared and differ each
        // run.
        var random = new Random(5);
        for (int i = 0; i < 40; i++)
            WriteFile(Path.Combine(tree, $"d{i % 4}", $"f{i}.bin"), random.Next(0, 30_000), i);
        Directory.CreateDirectory(Path.Combine(tree, "d1", "empty"));
        // 5 << 20 = 5,242,880 bytes.
        WriteFile(Path.Combine(tree, "big.bin"), 5 << 20, 99);
        return tree;
    }

    internal static string WriteFile(string path, int size, int minute)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = new byte[size];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        // A fixed UTC base plus the minute, so a copied time can be compared exactly.
        File.SetLastWriteTimeUtc(path, new DateTime(2021, 3, 4, 5, 0, 0, DateTimeKind.Utc).AddMinutes(minute));
        return path;
    }

    /// <summary>Every folder, byte and modified time of expected is in actual, and nothing else.</summary>
    internal static void AssertSameTree(string expected, string actual)
    {
        foreach (string dir in Directory.EnumerateDirectories(expected, "*", SearchOption.AllDirectories))
            Assert.True(Directory.Exists(Path.Combine(actual, Path.GetRelativePath(expected, dir))), dir);
        string[] files = Directory.GetFiles(expected, "*", SearchOption.AllDirectories);
        foreach (string file in files)
        {
            string copy = Path.Combine(actual, Path.GetRelativePath(expected, file));
            Assert.True(File.ReadAllBytes(file).AsSpan().SequenceEqual(File.ReadAllBytes(copy)), copy);
            Assert.Equal(File.GetLastWriteTimeUtc(file), File.GetLastWriteTimeUtc(copy));
        }
        // The count check catches files in actual that expected lacks.
        Assert.Equal(files.Length, Directory.GetFiles(actual, "*", SearchOption.AllDirectories).Length);
    }

    /// <summary>A peer whose link drops: the first BundlesToCut bundles end right after their
    /// first file, and ranges past the start fail once RangeFails says so.</summary>
    private sealed class Flaky(IFileSource inner) : IFileSource
    {
        public int BundlesToCut;
        public Func<bool>? RangeFails;

        public Task<List<Entry>> ListAsync(string path, CancellationToken ct = default) => inner.ListAsync(path, ct);
        public Task<Manifest> ManifestAsync(string path, CancellationToken ct) => inner.ManifestAsync(path, ct);

        public async Task<Stream> OpenRangeAsync(string path, long offset, long length, long fileSize, CancellationToken ct)
        {
            // A range at offset 0 always passes; only later ones can fail.
            if (offset > 0 && RangeFails is not null)
            {
                // Waits up to 500 × 20 ms = 10 s for the signal, then fails the range anyway.
                for (int i = 0; i < 500 && !RangeFails(); i++) await Task.Delay(20, ct);
                throw new IOException("The connection dropped.");
            }
            return await inner.OpenRangeAsync(path, offset, length, fileSize, ct);
        }

        public async Task<Stream> OpenBundleAsync(List<string> paths, CancellationToken ct)
        {
            await using var stream = await inner.OpenBundleAsync(paths, ct);
            var whole = new MemoryStream();
            await stream.CopyToAsync(whole, ct);
            whole.Position = 0;
            // Decrement first: with BundlesToCut = 1 the first call reaches 0 and is cut; later
            // calls go negative and pass whole.
            if (Interlocked.Decrement(ref BundlesToCut) < 0) return whole;
            var first = await BundleIo.ReadHeaderAsync(whole, new byte[8208], ct);
            // Keeps the first header and that file's bytes only, ending before the next header or
            // end marker.
            return new MemoryStream(whole.ToArray(), 0, (int)(whole.Position + first!.Value.Length));
        }
    }
}
