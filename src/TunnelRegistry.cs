using System.Collections.Concurrent;

namespace FastShare;

/// <summary>
/// The tunnels signed-in devices hold open to this host, one per peer, each a pool of sockets.
/// </summary>
public sealed class TunnelRegistry
{
    private readonly ConcurrentDictionary<string, PeerTunnel> _tunnels = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A tunnel gained or lost a socket, or went.</summary>
    public event Action? Changed;

    /// <summary>The tunnels with at least one open socket, as they are now.</summary>
    public IReadOnlyList<PeerTunnel> Usable => _tunnels.Values.Where(t => t.SocketCount > 0).ToList();

    public PeerTunnel GetOrCreate(string peerId, string username)
        => _tunnels.GetOrAdd(peerId, id => new PeerTunnel(id, username, Notify));

    public void Notify() => Changed?.Invoke();

    /// <summary>Closes that peer's sockets and forgets its tunnel.</summary>
    public void Drop(string peerId)
    {
        if (!_tunnels.TryRemove(peerId, out var tunnel)) return;
        tunnel.Close();
        Notify();
    }

    public void DropAll()
    {
        foreach (var peerId in _tunnels.Keys.ToList()) Drop(peerId);
    }
}
