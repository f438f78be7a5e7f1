using System.Net.WebSockets;

namespace FastShare.Tests;

/// <summary>Share-back: a PC that cannot be reached serves its folders over the sockets it opened to the host.</summary>
public class TunnelTests
{
    [Fact]
    public async Task HostBrowsesDownloadsAndWritesThroughTheTunnel()
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var ct = deadline.Token;
        await using var a = await Loopback.StartAsync();
        await using var b = await Loopback.StartAsync();
        string tree = DownloadTests.MakeTree(b.Share);

        // B signs in to A; A asks for a share-back and B learns it from its ping.
        using var bAtA = await a.SignInAsync();
        string bId = a.Server.Sessions.Active.Single().PeerId;
        Assert.True(a.Server.Sessions.AskForShareBack(bId));
        Assert.True((await bAtA.PingAsync(ct)).ShareBackRequested);

        // B agrees: the reverse session, the loopback server forwarded writes reach, and the tunnel.
        var reverse = b.Server.Sessions.CreateReverse(a.Config.PeerId, "A", Permissions.All);
        var writes = ShareServer.ForTunnel(b.Server.Sessions, () => new ShareSet([b.Share]));
        await writes.StartAsync(b.Config, loopbackOnly: true);
        var usable = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        a.Server.Tunnels.Changed += () => { if (a.Server.Tunnels.Usable.Count > 0) usable.TrySetResult(); };
        // Without A's pinned fingerprint, no certificate is trusted and no socket comes up.
        await using (var unpinned = new TunnelService())
        {
            unpinned.Start(a.Remote, bAtA.Grant!.Token, () => new ShareSet([b.Share]));
            await Task.Delay(1000, ct);
            Assert.Equal(0, unpinned.ConnectedSockets);
        }
        await using var service = new TunnelService { WriteTarget = () => (writes.Info!, reverse.Token) };
        service.Start(a.Remote with { Fingerprint = a.Server.Info!.Fingerprint }, bAtA.Grant!.Token, () => new ShareSet([b.Share]));
        await usable.Task.WaitAsync(ct);
        var tunnel = a.Server.Tunnels.Usable.Single();
        Assert.Equal(bId, tunnel.PeerId);

        // A lists B's share and downloads from it: small files in bundles, the big one in ranges.
        Assert.Contains(await tunnel.ListAsync("", ct), e => e.Name == b.ShareName);
        string remote = b.ShareName + "/tree", dest = Directory.CreateTempSubdirectory("dest-").FullName;
        string Local(string path) => Path.Combine(dest, path[(remote.Length + 1)..]);
        var manifest = await tunnel.ManifestAsync(remote, ct);
        var downloader = new Downloader(tunnel);
        await downloader.RunAsync(manifest.Files.Select(f => new PlanItem(f.Path, Local(f.Path), f.Size, f.ModifiedUnixMs)).ToList(),
                                  ct, manifest.EmptyFolders?.Select(Local).ToList());
        DownloadTests.AssertSameTree(tree, dest);

        // A range left unread (Downloader's probe) and a refusal leave every socket fit for the next exchange.
        await using (var probe = await tunnel.OpenRangeAsync(remote + "/big.bin", 0, 1, 5 << 20, ct)) { }
        await Assert.ThrowsAsync<FileNotFoundException>(() => tunnel.OpenRangeAsync(remote + "/none", 0, 1, 1, ct));
        for (int i = 0; i < 9; i++) Assert.NotEmpty(await tunnel.ListAsync(remote, ct));

        // A writes to B through the tunnel, with B's reverse session.
        using var writer = new ApiClient(a.Remote, tunnel.CreateTransport());
        Assert.Null(await writer.CreateAsync(b.ShareName + "/made by A", true, ct));
        Assert.True(Directory.Exists(Path.Combine(b.Share, "made by A")));

        // Dropping the tunnel ends it.
        a.Server.Tunnels.Drop(bId);
        Assert.DoesNotContain(a.Server.Tunnels.Usable, t => t.PeerId == bId);
        await Assert.ThrowsAsync<IOException>(() => tunnel.ListAsync("", ct));
        await writes.StopAsync();
    }

    /// <summary>Two ends of one WebSocket over a loopback TCP connection.</summary>
    private static async Task<(WebSocket Server, WebSocket Client)> SocketPairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var server = await listener.AcceptTcpClientAsync();
            return (WebSocket.CreateFromStream(server.GetStream(), true, null, TimeSpan.Zero),
                    WebSocket.CreateFromStream(client.GetStream(), false, null, TimeSpan.Zero));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task BundleRequestLargerThanADataFrameArrivesWhole()
    {
        var (a, b) = await SocketPairAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var paths = Enumerable.Range(0, 20_000).Select(i => $"Share/folder/file number {i}.txt").ToList();
        string payload = JsonSerializer.Serialize(paths);
        Assert.True(payload.Length > 262144);

        await TunnelFrames.SendAsync(a, TunnelFrames.BuildRequest("bundle", payload), timeout.Token);
        using (var frame = await TunnelFrames.ReceiveAsync(b, timeout.Token))
            Assert.Equal(("bundle", payload), TunnelFrames.ParseRequest(frame!.Span));

        // A stray data frame is no request: the serving side drops the socket on it.
        await TunnelFrames.SendAsync(a, new byte[] { TunnelFrames.Data, 1, 2 }, timeout.Token);
        using (var frame = await TunnelFrames.ReceiveAsync(b, timeout.Token))
            Assert.ThrowsAny<Exception>(() => TunnelFrames.ParseRequest(frame!.Span));

        // The host letting go reads as no frame, not as an error.
        await a.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
        Assert.Null(await TunnelFrames.ReceiveAsync(b, timeout.Token));
    }
}
