namespace FastShare.Tests;

/// <summary>The port check, and finding a PC on this network by its code (asked on loopback).</summary>
public class NetworkTests
{
    [Fact]
    public async Task ThePortCheckTellsAListeningPortFromAClosedOne()
    {
        // Port 0 lets the system pick a free port, so the test never collides with one already in
        // use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var open = await Reachability.CheckAsync("127.0.0.1", port);
        // The check also keeps its latest result in Reachability.Last, and the tuple tests both at
        // once.
        Assert.Equal(("Good", open), (open.Brush, Reachability.Last));
        listener.Stop();
        // Once the listener stops, nothing answers on that port and the same check must come back
        // "Bad".
        Assert.Equal("Bad", (await Reachability.CheckAsync("127.0.0.1", port)).Brush);
    }

    [Fact]
    public async Task AResponderIsFoundForItsOwnCodeAndNotForAnother()
    {
        // Discovery is pinned to loopback, so the question never leaves this PC.
        LanDiscovery.Address = "127.0.0.1";
        int port = Loopback.FreePort();
        string code = ShortCode.Build("127.0.0.1", port, "K7M2");
        using var responder = LanDiscovery.StartResponder(() => code, () => "Desk");
        string part = ShortCode.AddressPart(code)!;

        Assert.Equal([("127.0.0.1", port)], await LanDiscovery.FindAllAsync(part, "K7M2", port, TimeSpan.FromMilliseconds(500)));
        // Same address part but a different secret: no answer within the wait.
        Assert.Empty(await LanDiscovery.FindAllAsync(part, "Q9Z3", port, TimeSpan.FromMilliseconds(500)));
    }

    [Fact]
    public async Task AResponderLeavesAQuestionFromThisPCsOwnLanAddressUnanswered()
    {
        var own = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        // A PC with no non-loopback IPv4 address cannot ask from its LAN address, so the test
        // passes without asserting.
        if (own is null) return;
        int port = Loopback.FreePort();
        using var responder = LanDiscovery.StartResponder(() => ShortCode.Build("127.0.0.1", port), () => "Desk");
        using var asker = new UdpClient(new IPEndPoint(own, 0));
        await asker.SendAsync("FastShare?"u8.ToArray(), new IPEndPoint(IPAddress.Loopback, port));
        using var wait = new CancellationTokenSource(500);
        // No reply within 500 ms shows up as the receive being cancelled.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => asker.ReceiveAsync(wait.Token).AsTask());
    }
}
