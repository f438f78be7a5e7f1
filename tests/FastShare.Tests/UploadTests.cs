namespace FastShare.Tests;

/// <summary>Sending files and folders into a peer's shared folder.</summary>
public class UploadTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task TreeArrivesWhole()
    {
        await using var host = await Loopback.StartAsync();
        string tree = DownloadTests.MakeTree(Directory.CreateTempSubdirectory("send-").FullName);
        using var api = await host.SignInAsync();
        var uploader = new Uploader(api);

        // Sent into "in", which does not exist in the share beforehand.
        await uploader.RunAsync(host.ShareName + "/in", ItemsOf(tree), Ct);

        DownloadTests.AssertSameTree(tree, Path.Combine(host.Share, "in"));
        Assert.Empty(uploader.Stats.Errors);
        // Every listed file and byte is counted as done.
        Assert.Equal((uploader.Stats.TotalFiles, uploader.Stats.TotalBytes), (uploader.Stats.FilesDone, uploader.Stats.BytesDone));
    }

    [Fact]
    public async Task EntryTheFolderRuleRefusesIsReportedFailed()
    {
        await using var host = await Loopback.StartAsync();
        // Send = false on the "locked" subfolder refuses writes there.
        host.Server.UpdateShares(host.Config.Folders, [new FolderRule { Path = Path.Combine(host.Share, "locked"), Send = false }]);
        string tree = Directory.CreateTempSubdirectory("send-").FullName;
        DownloadTests.WriteFile(Path.Combine(tree, "ok.txt"), 100, 1);
        DownloadTests.WriteFile(Path.Combine(tree, "locked", "no.txt"), 100, 2);
        using var api = await host.SignInAsync();
        var uploader = new Uploader(api);

        await uploader.RunAsync(host.ShareName, ItemsOf(tree), Ct);

        // The one error starts with the entry's relative path.
        Assert.StartsWith("locked/no.txt: ", Assert.Single(uploader.Stats.Errors));
        // Only ok.txt is counted.
        Assert.Equal((1, 100L), (uploader.Stats.FilesDone, uploader.Stats.BytesDone));
        // Written holds the share path of each file that arrived.
        Assert.Equal(host.ShareName + "/ok.txt", Assert.Single(uploader.Written));
        Assert.False(File.Exists(Path.Combine(host.Share, "locked", "no.txt")));
    }

    [Fact]
    public async Task AbortedLargeUploadLeavesNoPartFile()
    {
        await using var host = await Loopback.StartAsync();
        // 5 << 20 is 5,242,880 bytes.
        string file = DownloadTests.WriteFile(Path.Combine(Directory.CreateTempSubdirectory("send-").FullName, "big.bin"), 5 << 20, 1);
        using var api = await host.SignInAsync();
        var uploader = new Uploader(api);

        // The file is a byte shorter than listed, as if it shrank while being sent: every try fails.
        await uploader.RunAsync(host.ShareName + "/in", [new UploadItem(file, "big.bin", (5 << 20) + 1)], Ct);

        Assert.Single(uploader.Stats.Errors);
        // A file that fails counts no bytes as done.
        Assert.Equal(0, uploader.Stats.BytesDone);
        // Nothing is left anywhere in the share, partial files included.
        Assert.Empty(Directory.GetFiles(host.Share, "*", SearchOption.AllDirectories));
    }

    /// <summary>Every file under root and every empty folder, as the upload list holds them.</summary>
    private static List<UploadItem> ItemsOf(string root)
    {
        // Relative path with forward slashes: "sub\a.txt" becomes "sub/a.txt".
        string Relative(string path) => Path.GetRelativePath(root, path).Replace('\\', '/');
        return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => new UploadItem(f, Relative(f), new FileInfo(f).Length,
                new DateTimeOffset(File.GetLastWriteTimeUtc(f)).ToUnixTimeMilliseconds()))
            .Concat(Directory.GetDirectories(root, "*", SearchOption.AllDirectories)
                .Where(d => !Directory.EnumerateFileSystemEntries(d).Any())
                .Select(d => new UploadItem(d, Relative(d), -1)))
            .ToList();
    }
}
