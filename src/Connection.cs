namespace FastShare;

/// <summary>
/// How a connection was made: a PC we dialled and signed in to, a peer's folders over the tunnel
/// they opened to us, this PC's own shares, or this PC reached directly.
/// </summary>
public enum ConnectionKind { Outbound, Peer, Local, Direct }

/// <summary>
/// One open connection — a root in the Browse sidebar. The browse position, the grant and the
/// liveness of each connection are kept here, so switching between them loses nothing.
/// </summary>
public sealed class Connection
{
    /// <summary>"out:host:port", "peer:" plus the peer id, or "local".</summary>
    public required string Id { get; init; }
    public required ConnectionKind Kind { get; init; }
    public string Name { get; set; } = "";
    /// <summary>Where listings and downloads come from.</summary>
    public required IFileSource Source { get; init; }
    /// <summary>The signed-in client of a connection we dialled; null for peer links and our own shares.</summary>
    public ApiClient? Api { get; init; }
    public ConnectionInfo? Info { get; init; }
    /// <summary>What we may do there; null until known.</summary>
    public Permissions? Granted { get; set; }
    /// <summary>The shares the last ping listed.</summary>
    public string[] VisibleShares { get; set; } = [];
    /// <summary>Where this connection was left, restored when it is shown again.</summary>
    public string CurrentPath { get; set; } = "";
    /// <summary>Its top-level shares as the sidebar shows them; null before the first listing.</summary>
    public List<string>? TopLevel { get; set; }
    public int MissedPings { get; set; }
    public double LastPingMs { get; set; }
    /// <summary>Cancels the watch on the host; cancelled when the connection closes.</summary>
    public CancellationTokenSource? Watch { get; set; }
    /// <summary>A peer link's client for changes sent back through their tunnel; null while they allow none.</summary>
    public ApiClient? WriteApi { get; set; }

    /// <summary>Whichever client changes go through.</summary>
    public ApiClient? Writer => Api ?? WriteApi;
    /// <summary>Our own shares are written on disk; elsewhere a client is needed.</summary>
    public bool CanWrite => Kind == ConnectionKind.Local || Writer is not null;
    /// <summary>The tunnel of a peer link.</summary>
    public PeerTunnel? Peer => Source as PeerTunnel;
}
