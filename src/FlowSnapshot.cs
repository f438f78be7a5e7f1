namespace FastShare;

/// <summary>Running data for one transfer.</summary>
public sealed record FlowSnapshot(string Key, string PeerName, TransferDirection Direction, DateTime StartedUtc, double Seconds, long Bytes, int Files, int Folders, long Total, int TotalFiles, IReadOnlyList<string> Names, IReadOnlyList<string> FolderNames, string? PeerDrive = null, string? Stopped = null, string? Problem = null, bool Checking = false);
