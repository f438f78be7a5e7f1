namespace FastShare;

/// <summary>A file this program has just made or changed on this PC, and how.</summary>
public sealed record RecentFile(string Path, WatcherChangeTypes Event);

/// <summary>
/// The register of files recently made or changed in this PC's own folders — what extracting an
/// archive produced, for instance. Kept in memory only; nothing is saved.
/// </summary>
public static class FolderWatcher
{
    // Only the newest are kept; older ones fall off the front.
    private const int Kept = 1000;

    private static readonly Queue<(RecentFile File, DateTime WhenUtc)> Recent = new();
    private static readonly Lock Gate = new();

    public static void Record(string path, WatcherChangeTypes ev, DateTime whenUtc)
    {
        lock (Gate)
        {
            Recent.Enqueue((new RecentFile(path, ev), whenUtc));
            while (Recent.Count > Kept) Recent.Dequeue();
        }
    }
}
