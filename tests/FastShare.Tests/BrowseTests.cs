namespace FastShare.Tests;

/// <summary>Browsing a peer's folders and changing them, over loopback, and the same on this PC's own shares.</summary>
public class BrowseTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task ListsTheSharesAndAFolder()
    {
        await using var host = await Loopback.StartAsync();
        host.Put("docs/a.txt", "12345");
        host.Put("notes.txt");
        // Dot-named files and .fspart part files are not listed, as the expected names below show.
        host.Put(".secret");
        host.Put("big.bin.fspart");
        using var api = await host.SignInAsync();

        // The empty path lists the shares themselves by name.
        Assert.Equal([host.ShareName], (await api.ListAsync("", None)).Select(e => e.Name));
        var items = (await api.ListAsync(host.ShareName, None)).OrderBy(e => e.Name).ToList();
        Assert.Equal(["docs", "notes.txt"], items.Select(e => e.Name));
        Assert.True(items[0].IsDirectory);
        // "12345" is 5 bytes.
        Assert.Equal(5, items[1].Size);
        // A missing folder comes back as an error status, which surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.ListAsync(host.ShareName + "/missing", None));
    }

    [Fact]
    public async Task ManifestHoldsEveryFileAndEmptyFolder()
    {
        await using var host = await Loopback.StartAsync();
        host.Put("docs/a.txt", "12345");
        host.Put("docs/sub/b.txt", "123");
        // An empty folder goes to EmptyFolders, not Files.
        Directory.CreateDirectory(Path.Combine(host.Share, "docs", "empty"));
        using var api = await host.SignInAsync();

        var manifest = await api.ManifestAsync(host.ShareName + "/docs", None);
        string docs = host.ShareName + "/docs";
        Assert.Equal([docs + "/a.txt", docs + "/sub/b.txt"], manifest.Files.Select(f => f.Path).Order());
        // 8 = 5 bytes of a.txt + 3 of sub/b.txt.
        Assert.Equal(8, manifest.TotalBytes);
        Assert.Equal([docs + "/empty"], manifest.EmptyFolders!);
    }

    [Fact]
    public async Task TellsTheDriveAndItsFreeSpace()
    {
        await using var host = await Loopback.StartAsync();
        using var api = await host.SignInAsync();
        var (drive, free) = await api.DriveInfoForAsync(host.ShareName, None);
        Assert.NotNull(drive);
        Assert.True(free > 0);
    }

    [Fact]
    public async Task CreatesRenamesCopiesAndMoves()
    {
        await using var host = await Loopback.StartAsync();
        host.Put("a.txt");
        using var api = await host.SignInAsync();
        string share = host.ShareName;

        // null means done; a refusal comes back as a message.
        Assert.Null(await api.CreateAsync(share + "/dir", true));
        Assert.Null(await api.CreateAsync(share + "/new.txt", false));
        Assert.Equal("Something with that name already exists.", await api.CreateAsync(share + "/new.txt", false));
        Assert.Null(await api.RenameAsync(share + "/new.txt", "renamed.txt"));
        // false copies and true moves: a.txt stays at the root, renamed.txt does not.
        Assert.Null(await api.TransplantAsync([share + "/a.txt"], share + "/dir", false));
        Assert.Null(await api.TransplantAsync([share + "/renamed.txt"], share + "/dir", true));

        Assert.True(File.Exists(Path.Combine(host.Share, "a.txt")));
        Assert.True(File.Exists(Path.Combine(host.Share, "dir", "a.txt")));
        Assert.True(File.Exists(Path.Combine(host.Share, "dir", "renamed.txt")));
        Assert.False(File.Exists(Path.Combine(host.Share, "renamed.txt")));
    }

    [Fact]
    public async Task DeleteNamesWhatAFolderRuleKept()
    {
        await using var host = await Loopback.StartAsync();
        string kept = Path.GetDirectoryName(host.Put("kept/x.txt"))!;
        host.Put("gone/y.txt");
        // Only the kept folder forbids deleting; the delete of gone still goes ahead.
        host.Server.UpdateShares(host.Config.Folders, [new FolderRule { Path = kept, Delete = false }]);
        using var api = await host.SignInAsync();

        string? failed = await api.DeleteAsync([host.ShareName + "/gone", host.ShareName + "/kept"], None);
        // A failure is named as "item: reason", and only the refused item is named.
        Assert.Equal("kept: deleting is turned off for that folder", failed);
        Assert.False(Directory.Exists(Path.Combine(host.Share, "gone")));
        Assert.True(File.Exists(Path.Combine(kept, "x.txt")));
    }

    [Fact]
    public async Task FolderRuleRefusesTheOperationItForbids()
    {
        await using var host = await Loopback.StartAsync();
        string locked = Path.GetDirectoryName(host.Put("locked/x.txt"))!;
        host.Server.UpdateShares(host.Config.Folders, [new FolderRule { Path = locked, Modify = false }]);
        using var api = await host.SignInAsync();

        Assert.StartsWith("You do not have permission to rename", await api.RenameAsync(host.ShareName + "/locked/x.txt", "y.txt"));
        Assert.True(File.Exists(Path.Combine(locked, "x.txt")));
    }

    [Fact]
    public async Task PeerWithoutModifyOrDeleteIsForbiddenAndNothingChanges()
    {
        await using var host = await Loopback.StartAsync();
        string file = host.Put("a.txt");
        // ReadOnly grants neither modify nor delete.
        using var api = await host.SignInAsync(Permissions.ReadOnly);

        Assert.StartsWith("You do not have permission", await api.CreateAsync(host.ShareName + "/dir", true));
        Assert.StartsWith("You do not have permission", await api.DeleteAsync([host.ShareName + "/a.txt"], None));
        Assert.False(Directory.Exists(Path.Combine(host.Share, "dir")));
        Assert.True(File.Exists(file));
    }

    [Fact]
    public async Task HashOfAFileMatchesTheLocalCopy()
    {
        await using var host = await Loopback.StartAsync();
        string original = host.Put("a.txt", "same bytes");
        string copy = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.txt");
        File.Copy(original, copy);
        using var api = await host.SignInAsync();
        string remote = host.ShareName + "/a.txt";

        var hashes = await api.HashAsync([remote], None);
        // Hashes come as lowercase hex SHA-256, keyed by the remote path asked for.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(copy))), hashes[remote]);
        // CompareAsync returns the remote paths whose bytes differ from their local copy.
        Assert.Empty(await Verify.CompareAsync(api, [(remote, copy)], (_, _) => { }, None));
        File.WriteAllText(copy, "other bytes");
        Assert.Equal([remote], await Verify.CompareAsync(api, [(remote, copy)], (_, _) => { }, None));

        // A file a folder rule keeps from download is not hashed, and so left unchecked.
        string kept = Path.GetDirectoryName(host.Put("kept/b.txt"))!;
        host.Server.UpdateShares(host.Config.Folders, [new FolderRule { Path = kept, Download = false }]);
        // The copy now holds "other bytes", yet nothing is reported, since the kept file is never
        // hashed.
        Assert.Empty(await Verify.CompareAsync(api, [(host.ShareName + "/kept/b.txt", copy)], (_, _) => { }, None));
    }

    [Fact]
    public void OwnSharesAreChangedWithTheSameChecks()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(root, "a.txt"), "hello");
        var shares = new ShareSet([root]);
        // A share is named by its folder's last path segment.
        string share = Path.GetFileName(root);

        Assert.Null(LocalFs.Create(shares, share + "/dir", true));
        Assert.Equal("Something with that name already exists.", LocalFs.Create(shares, share + "/dir", true));
        Assert.Null(LocalFs.Transplant(shares, [share + "/a.txt"], share + "/dir", false));
        Assert.Null(LocalFs.Rename(shares, share + "/dir/a.txt", "b.txt"));
        Assert.Null(LocalFs.Transplant(shares, [share + "/dir/b.txt"], share, true));
        // A share itself cannot be moved.
        Assert.Equal("That move was refused as invalid.", LocalFs.Transplant(shares, [share], share + "/dir", true));
        Assert.Equal("dir: cannot go inside itself", LocalFs.Transplant(shares, [share + "/dir"], share + "/dir", false));

        // a.txt is still at the root because the first transplant was a copy.
        Assert.Equal(["a.txt", "b.txt", "dir"], Directory.EnumerateFileSystemEntries(root).Select(Path.GetFileName).Order());
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(root, "dir")));
    }
}
