namespace FastShare;

/// <summary>
/// One row of the Transfers view: a transfer of this PC's, one a peer runs against it, or one
/// waiting its turn. The numbers live on <see cref="Entry"/>, which goes to the history as it is.
/// </summary>
public sealed class SessionRow : INotifyPropertyChanged
{
    private IReadOnlyList<string>? _details;

    public required HistoryEntry Entry { get; init; }
    /// <summary>True until the transfer ends.</summary>
    public bool Live { get; set; } = true;
    /// <summary>The files are being compared on both PCs.</summary>
    public bool Checking { get; set; }
    /// <summary>The file list; while a peer's transfer runs it is asked for each time.</summary>
    public IReadOnlyList<string>? Details
    {
        get => _details ?? DetailsProvider?.Invoke();
        set => _details = value;
    }
    public Func<List<string>>? DetailsProvider { get; set; }
    /// <summary>Place in a queue; 0 when not waiting.</summary>
    public int QueuePosition { get; set; }
    /// <summary>What a waiting transfer is doing before it starts, and who is doing it.</summary>
    public string? Preparing { get; set; }
    public string? PreparingDetail { get; set; }
    public double LiveRate { get; set; }
    /// <summary>Bytes the whole transfer will move; 0 while not known.</summary>
    public long Total { get; set; }
    /// <summary>Null until there is enough to estimate from.</summary>
    public double? SecondsLeft { get; private set; }
    /// <summary>Runs the transfer again for what failed, when that is left to the person.</summary>
    public Func<Task>? Retry { get; set; }

    public string Peer => Entry.Peer;
    public string Arrow => TransferWording.Arrow(Entry.Sent);
    public string WhenText => Entry.WhenUtc.ToLocalTime().ToString("HH:mm:ss");
    public string FilesText => Entry.Folders > 0 ? $"{Entry.Files:N0} files · {Entry.Folders:N0} folders" : $"{Entry.Files:N0} files";
    public string SizeText => Live && Total > 0 ? $"{Format.Bytes(Entry.Bytes)} / {Format.Bytes(Total)}" : Format.Bytes(Entry.Bytes);
    /// <summary>The live rate while it runs, the average once it ended.</summary>
    public string RateText => Live ? Format.Rate(LiveRate) : Entry.Seconds > 0 ? Format.Rate(Entry.Bytes / Entry.Seconds) : "";
    public double Percent => Total > 0 ? Math.Min(100, Entry.Bytes * 100.0 / Total) : Live ? 0 : 100;
    public string Drives => $"{Entry.SourceDrive ?? "?"} → {Entry.DestDrive ?? "?"}";
    public string Status =>
        !Live ? Entry.Problem ?? "Done"
        : Checking ? "Checking files…"
        : QueuePosition > 0 ? (Preparing ?? "Queued") + $" · position {QueuePosition}"
        : Preparing ?? (SecondsLeft is double left ? Format.Duration(left) + " remaining" : "");

    /// <summary>Takes the row's running numbers; the estimate comes from the average so far.</summary>
    public void Sample(double seconds, long bytes)
    {
        SecondsLeft = Total > bytes && bytes > 0 && seconds > 1 ? (Total - bytes) / (bytes / seconds) : null;
    }

    /// <summary>Every column reads again.</summary>
    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

    public event PropertyChangedEventHandler? PropertyChanged;
}
