namespace FastShare;

/// <summary>
/// Where a FastShare host is and how it is recognised: its address, the token it was given
/// (empty for a host we dial), and the SHA-256 of its certificate (empty until pinned).
/// </summary>
public sealed record ConnectionInfo(string Host, int Port, string Token, string Fingerprint, string? MachineName)
{
    public string DisplayName => string.IsNullOrWhiteSpace(MachineName) ? Host : MachineName;
}
