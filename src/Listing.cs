namespace FastShare;

/// <summary>
/// What a peer sees of the shares: one folder's items, or everything under a folder for a
/// download. Hidden, system, linked and part files never appear.
/// </summary>
public static class Listing
{
    /// <summary>The items of a folder; the share names for an empty path. Null when the path is
    /// not a folder inside the shares.</summary>
    public static List<Entry>? Children(ShareSet shares, string? path)
    {
        if (string.IsNullOrEmpty(path?.Trim('/', '\\'))) return shares.RootEntries();
        if (!shares.TryResolve(path, out string full) || !Directory.Exists(full)) return null;
        var entries = new List<Entry>();
        foreach (var item in new DirectoryInfo(full).EnumerateFileSystemInfos())
        {
            if (!ShareSet.IsVisible(item)) continue;
            bool folder = item is DirectoryInfo;
            entries.Add(new Entry(item.Name, folder, folder ? 0 : ((FileInfo)item).Length, UnixMs(item.LastWriteTimeUtc),
                UnixMs(item.CreationTimeUtc), folder && ShareSet.HasSubfolders(item.FullName)));
        }
        return entries;
    }

    /// <summary>Every file under a folder (or the one file) that <paramref name="op"/> is allowed
    /// on, by share-rooted path, with the folders that hold nothing. Null when the path does not
    /// resolve.</summary>
    public static Manifest? Tree(ShareSet shares, string? path, FolderOp op)
    {
        if (path is null || !shares.TryResolve(path, out string full)) return null;
        string remote = path.Replace('\\', '/').Trim('/');
        var manifest = new Manifest([], 0, [], null);
        long total = 0;
        if (File.Exists(full)) Add(new FileInfo(full), remote);
        else if (Directory.Exists(full)) Walk(new DirectoryInfo(full), remote);
        else return null;
        string drive = DriveDetect.Label(DriveDetect.ForPath(full));
        return manifest with { TotalBytes = total, Drive = drive == "?" ? null : drive };

        void Add(FileInfo file, string at)
        {
            if (!shares.Allows(op, file.FullName)) return;
            manifest.Files.Add(new ManifestFile(at, file.Length, UnixMs(file.LastWriteTimeUtc)));
            total += file.Length;
        }

        void Walk(DirectoryInfo folder, string at)
        {
            bool empty = true;
            foreach (var item in folder.EnumerateFileSystemInfos())
            {
                if (!ShareSet.IsVisible(item)) continue;
                empty = false;
                if (item is DirectoryInfo sub) Walk(sub, at + "/" + item.Name);
                else Add((FileInfo)item, at + "/" + item.Name);
            }
            if (empty) manifest.EmptyFolders!.Add(at);
        }
    }

    private static long UnixMs(DateTime utc) => new DateTimeOffset(utc).ToUnixTimeMilliseconds();
}
