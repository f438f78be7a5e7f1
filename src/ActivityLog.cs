namespace FastShare;

/// <summary>
/// What this PC has done this run: notes, errors, and every file and folder that moved, with the
/// counters the statistics show. Called from transfer threads; events are raised outside the lock.
/// </summary>
public static class ActivityLog
{
    private static readonly Lock Gate = new();
    private static readonly HashSet<string> DownFolders = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> UpFolders = new(StringComparer.OrdinalIgnoreCase);

    public static event Action<LogEntry>? Appended;
    /// <summary>Raised for every file that finished: direction, name, size and the peer.</summary>
    public static event Action<TransferDirection, string, long, string?>? FileCompleted;

    public static long DownloadedBytes { get; private set; }
    public static long UploadedBytes { get; private set; }
    public static long DownloadedFiles { get; private set; }
    public static long UploadedFiles { get; private set; }
    public static long DownloadedFolders { get { lock (Gate) return DownFolders.Count; } }
    public static long UploadedFolders { get { lock (Gate) return UpFolders.Count; } }
    public static long Errors { get; private set; }
    public static long LargestFileBytes { get; private set; }
    /// <summary>When the first thing happened this run; null before that.</summary>
    public static DateTime? StartedUtc { get; private set; }

    public static void Note(TransferDirection direction, string text, LogKind kind = LogKind.Transfer) =>
        Append(new LogEntry { Text = text, Kind = kind, Direction = direction });

    public static void Error(string text)
    {
        lock (Gate) { Errors++; StartedUtc ??= DateTime.UtcNow; }
        Append(new LogEntry { Text = text, IsError = true });
    }

    public static void File(TransferDirection direction, string path, long size, double bytesPerSecond, string? peer = null)
    {
        lock (Gate)
        {
            StartedUtc ??= DateTime.UtcNow;
            if (direction == TransferDirection.Download) { DownloadedBytes += size; DownloadedFiles++; }
            else { UploadedBytes += size; UploadedFiles++; }
            LargestFileBytes = Math.Max(LargestFileBytes, size);
        }
        FileCompleted?.Invoke(direction, path, size, peer);
    }

    public static void Folder(TransferDirection direction, string folder)
    {
        if (string.IsNullOrEmpty(folder)) return;
        lock (Gate)
        {
            StartedUtc ??= DateTime.UtcNow;
            (direction == TransferDirection.Download ? DownFolders : UpFolders).Add(folder);
        }
    }

    private static void Append(LogEntry entry) => Appended?.Invoke(entry);
}
