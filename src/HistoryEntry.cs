namespace FastShare;

/// <summary>One finished transfer, kept in the History tab.</summary>
public sealed class HistoryEntry
{
    public DateTime WhenUtc { get; set; }
    /// <summary>Data left this PC.</summary>
    public bool Sent { get; set; }
    public string Peer { get; set; } = "";
    /// <summary>The peer ran it against this PC.</summary>
    public bool PeerDriven { get; set; }
    public long Files { get; set; }
    public long Folders { get; set; }
    public long Bytes { get; set; }
    public double Seconds { get; set; }
    public string? SourceDrive { get; set; }
    public string? DestDrive { get; set; }
    public List<string>? FileNames { get; set; }
    public List<string>? FolderNames { get; set; }
    /// <summary>"name: reason" for each file that did not move.</summary>
    public List<string>? Failed { get; set; }
    public string? Problem { get; set; }
}
