namespace FastShare.Tests;

/// <summary>Each open connection's life — its watch, its pings, its closing — and the saved PCs it is dialled from.</summary>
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
        Assert.Empty(host.Server.Sessions.Active);
    }

    [Fact]
    public void SameHostIsTheSamePeerIdWhenBothKnowIt()
    {
        var saved = new SavedConnection { Host = "192.0.2.1", Port = 5201, PeerId = "peer-a" };
        Assert.True(saved.SameHostAs(new SavedConnection { Host = "192.0.2.99", Port = 6000, PeerId = "PEER-A" }));
        Assert.False(saved.SameHostAs(new SavedConnection { Host = "192.0.2.1", Port = 5201, PeerId = "peer-b" }));
    }

    [Fact]
    public void SameHostIsTheSameAddressWithoutBothPeerIds()
    {
        var saved = new SavedConnection { Host = "pc-one", Port = 5201, PeerId = "peer-a" };
        Assert.True(saved.SameHostAs(new SavedConnection { Host = "PC-ONE", Port = 5201 }));
        Assert.False(saved.SameHostAs(new SavedConnection { Host = "pc-one", Port = 5202 }));
    }

    [Fact]
    public void FavoriteDialsItsSavedCodeElseItsAddress()
    {
        Assert.Equal("pc-one:5201/K7M2", new FavoriteRow { Host = "pc-one", Port = 5201, Code = "pc-one:5201/K7M2" }.Target);
        Assert.Equal("pc-one:5201", new FavoriteRow { Host = "pc-one", Port = 5201 }.Target);
        Assert.Null(new FavoriteRow { PeerId = "peer-a" }.Target);
    }
}
