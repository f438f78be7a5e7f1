namespace FastShare;

/// <summary>
/// A transfer that did not finish, kept so it can be offered again when its peer is back.
/// </summary>
public sealed class PendingTransfer
{
    public string Id { get; set; } = "";
    public string PeerId { get; set; } = "";
    public bool Download { get; set; }
    public string Description { get; set; } = "";
    /// <summary>The local folder a download goes to, or the remote folder an upload goes into.</summary>
    public string Target { get; set; } = "";
    /// <summary>What a download fetches: remote paths.</summary>
    public List<string>? RemotePaths { get; set; }
    /// <summary>What an upload sends: local files and folders.</summary>
    public List<string>? LocalRoots { get; set; }
    public long TotalBytes { get; set; }
    public long DoneBytes { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
