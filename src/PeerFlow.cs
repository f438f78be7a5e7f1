namespace FastShare;

/// <summary>
/// What one peer is moving right now, keyed per peer and direction.
/// </summary>
internal sealed class PeerFlow
{
    public required string Key { get; init; }
    public required string PeerName { get; init; }
    public required TransferDirection Direction { get; init; }

    /// <summary>Cap on the name list, so a large transfer cannot grow it without bound.</summary>
    public const int MaxNames = 100_000;

    /// <summary>Files part-way through, by path, with a byte count each.</summary>
    public Dictionary<string, long> Partial { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// AllArrived compares Bytes against Total and Files against TotalFiles.
    /// </summary>
    public long Bytes { get; set; }
    public int Files { get; set; }

    /// <summary>Bytes expected in all — the progress denominator.</summary>
    public long Total { get; set; }
    /// <summary>
    /// Zero means no file count is expected, and AllArrived then goes by bytes alone. A Total of
    /// zero never counts as arrived.
    /// </summary>
    public int TotalFiles { get; set; }

    /// <summary>The peer drive's last reported state.</summary>
    public string? PeerDrive { get; set; }

    /// <summary>Folders the transfer has touched.</summary>
    public HashSet<string> Folders { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both timestamps start at construction time, in UTC.
    /// </summary>
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
    public DateTime LastUtc { get; set; } = DateTime.UtcNow;
    public bool Announced { get; set; }
    public bool Completed { get; set; }
    public List<string> Names { get; } = new();
    public string? Stopped { get; set; }
    public string? Problem { get; set; }

    /// <summary>Medium checks still running — the transfer is not summarised while any remain.</summary>
    public int ChecksInFlight { get; set; }
    public bool Checking { get; set; }

    /// <summary>Whether every expected byte and file has arrived.</summary>
    public bool AllArrived => Total > 0 && Bytes >= Total && (TotalFiles == 0 || Files >= TotalFiles);
}
