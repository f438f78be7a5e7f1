namespace FastShare;

/// <summary>One of the ten biggest files moved.</summary>
public sealed class TransferRecord
{
    public string FileName { get; set; } = "";
    public long Bytes { get; set; }
    public bool Sent { get; set; }
    public string Peer { get; set; } = "";
    public DateTime WhenUtc { get; set; }
}
