namespace FastShare;

/// <summary>One finished transfer as the History tab lists it.</summary>
public sealed class HistoryRow
{
    public required HistoryEntry Entry { get; init; }

    /// <summary>Only the newest transfers keep their file lists.</summary>
    public bool HasDetails => Entry.FileNames != null || Entry.FolderNames != null;
    public string Arrow => TransferWording.Arrow(Entry.Sent);
    public string Peer => Entry.Peer;
    public string WhenText => Entry.WhenUtc.ToLocalTime().ToString("g");
    public string Direction => TransferWording.Direction(Entry.Sent, Entry.PeerDriven);
    public string FilesText => $"{Entry.Files:N0} files";
    public string SizeText => Format.Bytes(Entry.Bytes);
    public string DurationText => Format.Duration(Entry.Seconds);
    public string Drives => $"{Entry.SourceDrive ?? "?"} → {Entry.DestDrive ?? "?"}";
    public string Status => Entry.Problem ?? "Done";

    /// <summary>The folders, then the files, each under a header with its count; null once the
    /// lists are gone.</summary>
    public IReadOnlyList<string>? Details
    {
        get
        {
            if (!HasDetails) return null;
            var lines = new List<string>();
            if (Entry.FolderNames is { Count: > 0 } folders)
            {
                lines.Add($"Folders ({folders.Count:N0})");
                lines.AddRange(folders.Select(f => "    " + f));
            }
            var files = Entry.FileNames ?? [];
            lines.Add($"Files ({Entry.Files:N0})");
            lines.AddRange(files.Select(n => "    " + n));
            // The names are capped, so a bigger transfer ends with the count of the rest.
            if (Entry.Files > files.Count) lines.Add($"    …and {Entry.Files - files.Count:N0} more");
            return lines;
        }
    }
}

/// <summary>The per-file part of the history, kept for the newest transfers only.</summary>
public static class HistoryDetails
{
    /// <summary>Drops an entry's file lists; its counters stay.</summary>
    public static void Delete(HistoryEntry entry)
    {
        entry.FileNames = null;
        entry.FolderNames = null;
    }
}

/// <summary>One of the ten biggest files, with its place.</summary>
public sealed class BiggestRow
{
    public int Rank { get; init; }
    public required TransferRecord Record { get; init; }

    public string Text => $"{Rank}. {Record.FileName} · {Format.Bytes(Record.Bytes)} · {TransferWording.Arrow(Record.Sent)} {Record.Peer} · {Record.WhenUtc.ToLocalTime():d}";
}
