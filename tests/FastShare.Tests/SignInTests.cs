namespace FastShare.Tests;

/// <summary>Sharing folders and signing a peer in with the share code, over loopback.</summary>
public class SignInTests
{
    /// <summary>
    /// Connects as peer-b with the host's current secret and returns the refusal message. When
    /// answer is given, it is subscribed before connecting so that it sees the request.
    /// </summary>
    private static async Task<string> RefusedAsync(Loopback host, Action<SessionStore.PendingApproval>? answer = null)
    {
        using var api = new ApiClient(host.Remote);
        if (answer is not null) host.Server.Sessions.ApprovalNeeded += answer;
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            api.ConnectAsync("peer-b", "B", "B", deadline.Token, codeSecret: host.Config.CodeSecret));
        return refused.Message;
    }

    [Fact]
    public async Task PeerSignsInWithTheCodeOnceApprovedAndSeesTheShares()
    {
        await using var host = await Loopback.StartAsync();
        // The code parses back to loopback and the configured port.
        Assert.True(ShortCode.TryParse(host.Server.Code!, out string address, out int port, out string? secret));
        Assert.Equal(("127.0.0.1", host.Config.Port), (address, port));

        // Hands the approval prompt over from the thread that raises the event.
        var asked = new TaskCompletionSource<SessionStore.PendingApproval>();
        host.Server.Sessions.ApprovalNeeded += ask => asked.TrySetResult(ask);
        using var api = new ApiClient(host.Remote);
        using var identity = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Not awaited yet: the connect stays open until the request is answered.
        var connecting = api.ConnectAsync("peer-b", "B", "B", deadline.Token, identity, secret);

        var ask = await asked.Task.WaitAsync(deadline.Token);
        Assert.Equal(IdentityCheck.FirstContact, ask.Identity);
        // The connect must still be pending after 1.5 s unanswered, neither finished early nor
        // given up.
        await Task.Delay(1500);
        Assert.False(connecting.IsCompleted);
        // Approve returns true for a request id that is still pending.
        Assert.True(host.Server.Sessions.Approve(ask.RequestId, Permissions.ReadOnly));
        await connecting;

        var ping = await api.PingAsync(deadline.Token);
        Assert.Equal([host.ShareName], ping.Shares);
        // Summary strings are compared, not the Permissions values.
        Assert.Equal(Permissions.ReadOnly.Summary, ping.Granted?.Summary);
        Assert.Equal(Environment.MachineName, ping.MachineName);
        // Caps lists what the host supports; "upload-part" must be among them.
        Assert.Contains("upload-part", ping.Caps!);
    }

    [Fact]
    public async Task DeniedRequestIsRefused()
    {
        await using var host = await Loopback.StartAsync();
        var store = host.Server.Sessions;
        Assert.Contains("said no", await RefusedAsync(host, ask => store.Deny(ask.RequestId, false)));
    }

    [Fact]
    public async Task BlockedPeerIsRefused()
    {
        await using var host = await Loopback.StartAsync();
        // IsBlocked is given the asking peer's id.
        host.Server.Sessions.IsBlocked = id => id == "peer-b";
        Assert.Contains("has blocked this PC", await RefusedAsync(host));
    }

    [Fact]
    public async Task RequestWithoutTheTokenIsUnauthorized()
    {
        await using var host = await Loopback.StartAsync();
        using var api = new ApiClient(host.Remote);
        // Without signing in there is no token: the server answers 401, which surfaces as an
        // HttpRequestException carrying that status.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => api.ListAsync(host.ShareName, default));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task WatchEndsWithHostStoppedWhenSharingStops()
    {
        // Not "await using": the host is disposed partway through the test.
        var host = await Loopback.StartAsync();
        using var api = await host.SignInAsync();
        var watching = api.WatchAsync(CancellationToken.None);
        // Gives the watch time to be established before sharing stops.
        await Task.Delay(1000);
        await host.DisposeAsync();
        // WaitAsync fails the test after 10 s if the watch never ends.
        Assert.Equal(ApiClient.WatchResult.HostStopped, await watching.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void ShortCodeCarriesAddressPortAndSecret()
    {
        string code = ShortCode.Build("203.0.113.7", 5201, "k7m2");
        // Two groups of five digits or capitals carry the address and port; the secret follows in
        // upper case.
        Assert.Matches("^[0-9A-Z]{5}-[0-9A-Z]{5}-K7M2$", code);
        // Parsing ignores case, and the secret comes back as it was typed.
        Assert.True(ShortCode.TryParse(code.ToLowerInvariant(), out string host, out int port, out string? secret));
        Assert.Equal(("203.0.113.7", 5201, "k7m2"), (host, port, secret));
        // The address part depends only on address and port, not on the secret.
        Assert.Equal(ShortCode.AddressPart(code), ShortCode.AddressPart(ShortCode.Build("203.0.113.7", 5201, "OTHER")));

        Assert.True(ShortCode.TryParse("pc.example:6000", out host, out port));
        Assert.Equal(("pc.example", 6000), (host, port));
        Assert.True(ShortCode.TryParse("192.168.1.20", out host, out port));
        // A bare address gets port 5201.
        Assert.Equal(("192.168.1.20", 5201), (host, port));
        // The address:port form has no address part.
        Assert.Null(ShortCode.AddressPart("192.168.1.20:5201"));
        Assert.False(ShortCode.TryParse("not a code!", out _, out _));

        Assert.True(ShortCode.IsPrivate("192.168.1.20"));
        Assert.False(ShortCode.IsPrivate("203.0.113.7"));
    }

    [Fact]
    public void CertificateIsMadeAgainWhenUnreadable()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cert.pfx");
        // The password goes in by ref and comes back as the one the certificate was saved with.
        string password = "";
        using var made = CertStore.LoadOrCreate(path, ref password);
        string first = password;

        password = "wrong";
        // With the wrong password the file cannot be read, so a new certificate with a new
        // password replaces it.
        using var remade = CertStore.LoadOrCreate(path, ref password);
        Assert.NotEqual(CertStore.Fingerprint(made), CertStore.Fingerprint(remade));
        Assert.NotEqual(first, password);
    }
}
