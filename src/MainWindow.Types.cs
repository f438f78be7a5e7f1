namespace FastShare;

public partial class MainWindow : Window
{
    private static readonly double[] ViewScales = [0.80, 1.00, 1.25, 1.60, 2.00, 2.50, 3.20];
    private static readonly double[] ColumnWidths = [360, 140, 140, 120, 100];

    private static readonly Brush ShareOnBrush = Frozen(46, 158, 68);
    private static readonly Brush ShareOffBrush = Frozen(196, 52, 47);

    /// <summary>The lane whose transfer the current async flow is running; it flows with the ExecutionContext.</summary>
    private static readonly AsyncLocal<TransferLane?> CurrentLane = new();

    /// <summary>Both lane totals for the sidebar row, formatted in numbers-only mode.</summary>
    internal static object? Sidebar(TransferStats? s, RateMeter meter)
    {
        if (s is null) return null;
        return new
        {
            Files = $"{s.FilesDone}/{s.TotalFiles}",
            Mb = $"{s.BytesDone / 1e6:0}/{s.TotalBytes / 1e6:0}",
            Speed = Math.Round(meter.BytesPerSecond / 1e6, 1),
            Errors = s.Errors.Count
        };
    }

    /// <summary>The active row's second line: files left, bytes moved, the time taken and the time remaining.</summary>
    internal static string ActiveProgress(string verb, TransferStats stats, SessionRow? row)
    {
        string line = $"{verb} · {FilesLeft(stats.TotalFiles - stats.FilesDone)} · {Format.Bytes(stats.BytesDone)} / {Format.Bytes(stats.TotalBytes)}";
        if (row is not null) line += " · " + Format.Duration((DateTime.UtcNow - row.Entry.WhenUtc).TotalSeconds) + " elapsed";
        // The remaining part is left out while the row has no estimate.
        return line + (row?.SecondsLeft is double left ? " · " + Format.Duration(left) + " remaining" : "");
    }

    /// <summary>Refreshes the lane's active row from the latest stats and measured rate; nothing when idle.</summary>
    private static void UpdateLane(TransferLane lane, TransferStats? stats, RateMeter meter)
    {
        var row = lane.ActiveRow;
        if (row is null || stats is null) return;
        UpdateRow(row, stats.BytesDone, stats.FilesDone, row.Entry.Folders,
            (DateTime.UtcNow - row.Entry.WhenUtc).TotalSeconds, meter.BytesPerSecond, stats.TotalBytes);
    }

    /// <summary>A '/'-separated relative path under a local root.</summary>
    internal static string LocalPath(string root, string relative) =>
        Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));

    private sealed class LiveSet
    {
        public readonly HashSet<string> PeerIds = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Endpoints = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> SessionAddresses = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A peer id match wins. Otherwise host:port must match, and a bare host matches only when
        /// no peer id was given. A blank host never matches.
        /// </summary>
        public bool Has(string? peerId, string host, int port) =>
            (!string.IsNullOrWhiteSpace(peerId) && PeerIds.Contains(peerId)) ||
            (!string.IsNullOrWhiteSpace(host) && (Endpoints.Contains($"{host}:{port}") ||
                (string.IsNullOrWhiteSpace(peerId) && SessionAddresses.Contains(host))));
    }

    private sealed record Connected(string Name, string How, string Ping, bool Counts);

    /// <summary>Serializes the prepare-status announcements and ends the chain on
    /// Cleared/NoSpace or once the transfer starts.</summary>
    private sealed class Preparing(ApiClient? api, bool download)
    {
        private Task _last = Task.CompletedTask;
        private bool _over;
        private void Send(string stage, long need = 0, long free = 0)
        {
            if (api is null) return;
            // ContinueWith runs after the previous announcement whether it succeeded or failed, so
            // one failed send does not block later ones. Unwrap makes the chain wait for each
            // announce to finish, not just to start, so stages arrive in the order they were said.
            _last = _last.ContinueWith(_ => api.AnnouncePrepareAsync(download, stage, need, free)).Unwrap();
        }
        public void Say(string stage) { if (!_over) Send(stage); }
        /// <summary>
        /// Only the first of NoSpace, Clear or StartedAsync ends the chain; later calls to any of
        /// them are ignored.
        /// </summary>
        public void NoSpace(long need, long free) { if (_over) return; _over = true; Send("nospace", need, free); }
        /// <summary>
        /// After this, Say, NoSpace and Clear send nothing. Awaiting the returned task lets the
        /// caller hold the transfer until every queued announcement has gone out.
        /// </summary>
        public Task StartedAsync() { _over = true; return _last; }
        public void Clear() { if (_over) return; _over = true; Send(""); }
    }

    public sealed record Crumb(string Name, string Path, bool Last)
    {
        public Visibility ChevronVisibility => Last ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>One failed file with its reason, for the session's failure log.</summary>
    public sealed record FailedFileRow(DateTime WhenUtc, string Peer, string Direction, string File, string Reason, SessionRow Row)
    {
        /// <summary>
        /// Shows only the local time of day, so failures from different days can look the same.
        /// </summary>
        public string WhenText => WhenUtc.ToLocalTime().ToString("HH:mm:ss");
    }

    /// <summary>
    /// One direction's lane — its queue, pump and progress state. The two lanes run side by side.
    /// </summary>
    private sealed class TransferLane
    {
        public required TransferDirection Direction { get; init; }
        public List<QueuedJob> Queue { get; } = [];
        public QueuedJob? Current;
        public bool Pumping;
        /// <summary>Cancels the transfer the pump is running right now.</summary>
        public CancellationTokenSource? Cts;
        /// <summary>The active batch, if any.</summary>
        public BatchInfo? Batch;
        /// <summary>The running folder's row in the sidebar, while it transfers.</summary>
        public SessionRow? ActiveRow;
        /// <summary>The connection this lane drives.</summary>
        public string? ConnectionId;
        /// <summary>Undoes a pending cancel.</summary>
        public Func<Task>? UndoCancel;
        /// <summary>The lane's prepare-status announcer.</summary>
        public Preparing? Prep;
        /// <summary>Which remote cancelled the transfer.</summary>
        public string? CancelledBy;
        public string? PendingId;
        /// <summary>The place each connection's host was last told it has waiting, where above 0.</summary>
        public Dictionary<Connection, int> Told { get; } = [];
    }
}
