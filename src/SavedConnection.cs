namespace FastShare;

/// <summary>A PC connected to before, kept in the Recent list.</summary>
public sealed class SavedConnection
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    /// <summary>The code it was reached by, dialled again to reconnect.</summary>
    public string? Code { get; set; }
    public string? PeerId { get; set; }
    public string? PinnedFingerprint { get; set; }
    public string? MachineName { get; set; }
    public string? Os { get; set; }
    /// <summary>The name the user gave it.</summary>
    public string? Name { get; set; }
    /// <summary>Only ever connected to us; it has no address we can dial.</summary>
    public bool InboundOnly { get; set; }
    public DateTime LastConnectedUtc { get; set; }

    [JsonIgnore]
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Name) ? Name : !string.IsNullOrWhiteSpace(MachineName) ? MachineName : $"{Host}:{Port}";

    /// <summary>The same PC: the same peer id when both know it, else the same address.</summary>
    public bool SameHostAs(SavedConnection other) =>
        !string.IsNullOrEmpty(PeerId) && !string.IsNullOrEmpty(other.PeerId)
            ? string.Equals(PeerId, other.PeerId, StringComparison.OrdinalIgnoreCase)
            : Port == other.Port && string.Equals(Host, other.Host, StringComparison.OrdinalIgnoreCase);
}
