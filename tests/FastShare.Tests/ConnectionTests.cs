namespace FastShare.Tests;

/// <summary>Each open connection's life — its watch, its pings, its closing.</summary>
public class ConnectionTests
{
    [Fact]
    public async Task WatchSaysWhenTheHostChanges()
    {
        await using var host = await Loopback.StartAsync();
        using var api = await host.SignInAsync();
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        // A change to the shares wakes the watch; asked again until the watch is waiting for it.
        var watch = api.WatchAsync(deadline.Token);
        // One update can land before the watch is listening, so it is repeated every 200 ms until
        // the watch ends or the deadline passes.
        while (!watch.IsCompleted && !deadline.IsCancellationRequested)
        {
            host.Server.UpdateShares(host.Config.Folders);
            await Task.WhenAny(watch, Task.Delay(200));
        }
        Assert.Equal(ApiClient.WatchResult.Changed, await watch);
    }

    [Fact]
    public async Task ChangedPermissionsReachThePeersPing()
    {
        await using var host = await Loopback.StartAsync();
        using var api = await host.SignInAsync();
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        string peerId = host.Server.Sessions.Active.Single().PeerId;

        // Download only, no send or delete, on this one share, as the ping assertions below read
        // back.
        Assert.True(host.Server.Sessions.UpdatePermissions(peerId, new Permissions(true, false, false, [host.ShareName])));
        var ping = await api.PingAsync(deadline.Token);

        Assert.Equal([host.ShareName], ping.Shares);
        Assert.Equal((true, false, false), (ping.Granted!.Download, ping.Granted.Send, ping.Granted.Delete));
        // The same grant read again is no change.
        Assert.Equal(ping.Granted, (await api.PingAsync(deadline.Token)).Granted);
    }

    [Fact]
    public async Task LeavingEndsTheSessionOnTheHost()
    {
        await using var host = await Loopback.StartAsync();
        using var api = await host.SignInAsync();
        Assert.Single(host.Server.Sessions.Active);

        await api.LeaveAsync("closed");
        // The session is gone as soon as LeaveAsync returns, with no wait.
        Assert.Empty(host.Server.Sessions.Active);
    }
}
