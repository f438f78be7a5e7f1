namespace FastShare;

/// <summary>
/// A machine you've successfully connected to before and approved — so
/// granting it again is automatic. Permissions here are exactly what you
/// last approved; nothing escalates without you.
/// </summary>
public sealed class KnownPeer
{
    public string PeerId { get; set; } = "";
    public string Username { get; set; } = "";
    /// <summary>Defaults on so existing behaviour is unchanged.</summary>
    public bool Download { get; set; } = true;
    public bool Send { get; set; }
    public bool Modify { get; set; }
    public bool Delete { get; set; }
    /// <summary>
    /// Set in UTC by Remember.
    /// </summary>
    public DateTime LastSeenUtc { get; set; }

    /// <summary>
    /// Which shares this peer may use. Null means "everything the host
    /// shares".
    /// </summary>
    public List<string>? Shares { get; set; }

    /// <summary>
    /// Who this is, in words. Null on peers paired before naming existed.
    /// </summary>
    public string? Nickname { get; set; }

    /// <summary>
    /// The SubjectPublicKeyInfo base64 of this peer's ECDSA P-256 device
    /// key. Null on records written before device keys existed.
    /// </summary>
    public string? PublicKey { get; set; }

    /// <summary>
    /// Whether requests from this device are approved without asking.
    /// Off by default.
    /// </summary>
    public bool AutoApprove { get; set; }

    /// <summary>
    /// Shares is passed by reference, so the returned permissions and this record share one list.
    /// </summary>
    public Permissions ToPermissions() =>
        new(Download, Send, Delete, Shares, Modify);

    /// <summary>
    /// Overwrites every right and the share list with exactly the grant, so a narrower grant
    /// narrows the record. PublicKey, Nickname and AutoApprove are left as they were.
    /// </summary>
    public void Remember(Permissions granted)
    {
        Download = granted.Download;
        Send = granted.Send;
        Modify = granted.Modify;
        Delete = granted.Delete;
        Shares = granted.Shares;
        LastSeenUtc = DateTime.UtcNow;
    }
}

/// <summary>
/// Someone who said no once and stays said no. Blocking must survive
/// restarts and network changes or it isn't a block.
/// </summary>
public sealed class BlockedPeer
{
    public string PeerId { get; set; } = "";
    public string Username { get; set; } = "";
    public DateTime BlockedUtc { get; set; }
}
