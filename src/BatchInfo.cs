namespace FastShare;

/// <summary>What one transfer of this PC's carries: who to whom, the folders and files, and the
/// drives at each end.</summary>
public sealed class BatchInfo
{
    /// <summary>"you" or the peer's name.</summary>
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    /// <summary>Relative, '/'-separated.</summary>
    public List<string> Folders { get; init; } = [];
    public List<string> Files { get; init; } = [];
    public string? SourceDrive { get; set; }
    public string? DestDrive { get; set; }
    /// <summary>The local folder a download went to.</summary>
    public string? Destination { get; init; }

    /// <summary>Whichever side is not "you".</summary>
    public string Counterparty => From == "you" ? To : From;

    /// <summary>The folders, then the files, each under a header with its count.</summary>
    public List<string> Lines()
    {
        var lines = new List<string>();
        if (Folders.Count > 0)
        {
            lines.Add($"Folders ({Folders.Count:N0})");
            lines.AddRange(Folders.Select(f => "    " + f));
        }
        lines.Add($"Files ({Files.Count:N0})");
        lines.AddRange(Files.Select(f => "    " + f));
        return lines;
    }
}
