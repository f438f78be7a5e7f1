namespace FastShare;

/// <summary>
/// Changes to files on this PC: the tree work behind /api/delete and /api/transplant, and the
/// twins of /api/transplant, /api/rename and /api/create for browsing this PC's own shares,
/// which make the same checks and answer null or the message to show.
/// </summary>
public static class LocalFs
{
    /// <summary>Deletes a file or a whole folder, carrying on past items that cannot go and
    /// adding "name: reason" for each. A link is removed, never followed. Never throws.</summary>
    public static void DeleteTree(string full, List<string> failures)
    {
        try
        {
            var folder = new DirectoryInfo(full);
            if (folder.Exists && (folder.Attributes & FileAttributes.ReparsePoint) == 0)
            {
                int before = failures.Count;
                foreach (var child in folder.EnumerateFileSystemInfos().ToList())
                    DeleteTree(child.FullName, failures);
                // A folder that still holds a failed item stays; that item is the reason.
                if (failures.Count == before) folder.Delete();
            }
            else if (folder.Exists && !OperatingSystem.IsWindows()) File.Delete(full);
            else if (folder.Exists) folder.Delete();
            else File.Delete(full);
        }
        catch (Exception ex) { failures.Add(Path.GetFileName(full) + ": " + ex.Message); }
    }

    /// <summary>Copies a folder's visible items into <paramref name="destination"/>, replacing
    /// files of the same name. Throws on the first item that cannot be copied.</summary>
    public static void CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var item in new DirectoryInfo(source).EnumerateFileSystemInfos())
        {
            if (!ShareSet.IsVisible(item)) continue;
            string target = Path.Combine(destination, item.Name);
            if (item is DirectoryInfo) CopyTree(item.FullName, target);
            else File.Copy(item.FullName, target, overwrite: true);
        }
    }

    /// <summary>Copies or moves items into a folder of this PC's shares, as /api/transplant does.</summary>
    public static string? Transplant(ShareSet shares, List<string> remotePaths, string remoteTarget, bool move)
    {
        string verb = move ? "move" : "copy";
        if (!shares.TryResolve(remoteTarget, out string destination) || !Directory.Exists(destination))
            return $"That {verb} was refused as invalid.";
        if (!shares.Allows(FolderOp.Modify, destination)) return Refused(verb);
        var sources = new List<string>(remotePaths.Count);
        foreach (var remote in remotePaths)
        {
            if (!shares.TryResolve(remote, out string source) || move && shares.IsShareRoot(source))
                return $"That {verb} was refused as invalid.";
            if (!(move ? shares.AllowsTree(FolderOp.Modify, source) && shares.AllowsTree(FolderOp.Delete, source)
                       : shares.AllowsTree(FolderOp.Download, source))) return Refused(verb);
            sources.Add(source);
        }

        var failures = TransplantEach(sources, destination, move);
        return failures.Count switch
        {
            0 => null,
            1 => failures[0],
            _ => $"{failures.Count} item(s) failed — {string.Join("; ", failures.Take(3))}",
        };
    }

    /// <summary>Copies or moves each source into the destination folder, one by one; returns "name: reason" for each that failed.</summary>
    public static List<string> TransplantEach(List<string> sources, string destination, bool move)
    {
        var failures = new List<string>();
        foreach (var source in sources)
        {
            // The trailing separator is trimmed first so a directory path still yields its own
            // name.
            string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(source));
            string target = Path.Combine(destination, name);
            try
            {
                // A source already in the destination folder is reported, not copied onto
                // itself.
                if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
                { failures.Add(name + ": already there"); continue; }
                if (Directory.Exists(source))
                {
                    // For example, moving "D:\x" into "D:\x\y" gives target "D:\x\y\x", which
                    // lies under the source and is refused.
                    if (target.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    { failures.Add(name + ": cannot go inside itself"); continue; }
                    // A directory move onto an existing target throws and is recorded as a
                    // failure for that item.
                    if (move) Directory.Move(source, target);      // atomic on the common same-volume case
                    else CopyTree(source, target);
                }
                else if (File.Exists(source))
                {
                    // Files replace an existing target of the same name.
                    if (move) File.Move(source, target, overwrite: true);
                    else File.Copy(source, target, overwrite: true);
                }
            }
            catch (Exception ex) { failures.Add(name + ": " + ex.Message); }
        }
        return failures;
    }

    /// <summary>Renames an item of this PC's shares in its own folder, as /api/rename does.</summary>
    public static string? Rename(ShareSet shares, string remotePath, string name)
    {
        name = name.Trim();
        if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.Contains(Path.DirectorySeparatorChar) || name.Contains(Path.AltDirectorySeparatorChar)
            || !shares.TryResolve(remotePath, out string full) || shares.IsShareRoot(full)
            || Path.GetDirectoryName(full) is not { } folder)
            return "That rename was refused as invalid.";
        if (!shares.AllowsTree(FolderOp.Modify, full)) return Refused("rename");
        string target = Path.Combine(folder, name);
        if (File.Exists(target) || Directory.Exists(target)) return "Something with that name already exists.";
        try
        {
            if (Directory.Exists(full)) Directory.Move(full, target);
            else File.Move(full, target);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Makes an empty folder or file in this PC's shares, as /api/create does.</summary>
    public static string? Create(ShareSet shares, string remotePath, bool folder)
    {
        if (!shares.TryResolve(remotePath, out string full)) return "That create was refused as invalid.";
        if (!shares.Allows(FolderOp.Modify, full)) return Refused("create");
        if (Directory.Exists(full) || File.Exists(full)) return "Something with that name already exists.";
        try
        {
            if (folder) Directory.CreateDirectory(full);
            else using (File.Create(full)) { }
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    private static string Refused(string verb) => $"A folder rule does not allow you to {verb} there.";
}
