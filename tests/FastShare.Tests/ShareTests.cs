namespace FastShare.Tests;

/// <summary>The Share tab's jobs as the server carries them: the code, the folders, who is let in, what is shared back.</summary>
public class ShareTests
{
    private const string Remote = "192.0.2.10";   // a documentation address: only a string here, never dialled

    [Fact]
    public async Task NewCodeTurnsTheOldOneAwayAndLetsTheNewOneIn()
    {
        await using var host = await Loopback.StartAsync("K7M2");
        host.Config.CodeSecret = "P3QR";
        // Recode takes the new secret from the config, and the published code ends with it.
        host.Server.Recode(host.Config);
        Assert.EndsWith("-P3QR", host.Server.Code);

        using var api = new ApiClient(host.Remote);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            api.ConnectAsync("peer-b", "B", "B", deadline.Token, codeSecret: "K7M2"));
        Assert.Contains("code is out of date", refused.Message);
        // The regular sign-in still goes through after the change.
        using var signedIn = await host.SignInAsync();
    }

    [Fact]
    public async Task FoldersSharedAndUnsharedWhileSharingShowAtOnce()
    {
        await using var host = await Loopback.StartAsync();
        using var api = await host.SignInAsync();
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        string added = Directory.CreateTempSubdirectory("added-").FullName;

        host.Config.Folders.Add(added);
        // The change reaches a peer that is already signed in: its next ping lists the added
        // folder by its folder name. Both sides are sorted because the order of shares is not
        // fixed.
        host.Server.UpdateShares(host.Config.Folders, host.Config.FolderRules);
        Assert.Equal(new[] { host.ShareName, Path.GetFileName(added) }.Order(), (await api.PingAsync(deadline.Token)).Shares.Order());

        host.Config.Folders.Remove(host.Share);
        host.Server.UpdateShares(host.Config.Folders, host.Config.FolderRules);
        // Removing the first share leaves only the added folder listed.
        Assert.Equal([Path.GetFileName(added)], (await api.PingAsync(deadline.Token)).Shares);
        // A non-recursive delete works here because nothing was ever written into the folder.
        Directory.Delete(added);
    }

    [Fact]
    public void RememberedPeerProvingItsKeyIsLetInWithoutAsking()
    {
        var known = new KnownPeer { PeerId = "peer", PublicKey = "key", AutoApprove = true };
        // The remembered grant is read-only plus Send, so Send in the grant shows the remembered
        // permissions were used.
        known.Remember(Permissions.ReadOnly with { Send = true });
        var store = new SessionStore
        {
            KnownKey = _ => known.PublicKey, AutoApproves = _ => known.AutoApprove, RememberedPermissions = _ => known.ToPermissions(),
        };
        SessionStore.PendingApproval? let = null;
        store.AutoApproved += p => let = p;

        // The key matches the one on record and AutoApproves is true.
        var status = store.Request(new SessionRequest("peer", "guest"), Remote, out _, verifiedKey: "key");
        Assert.Equal("approved", status.State);
        Assert.True(status.Grant!.Permissions.Send);
        // AutoApproved is raised in place of asking.
        Assert.NotNull(let);
        // Without proving the key it is asked about like anyone else.
        Assert.Equal("pending", store.Request(new SessionRequest("peer", "guest"), Remote, out _).State);
    }

    [Fact]
    public void KickedRequestIsTurnedAwayForTheRestOfTheRun()
    {
        var store = new SessionStore();
        store.Request(new SessionRequest("peer", "guest"), Remote, out string id);
        // The pending request itself reads "declined"; every later request from the same peer
        // reads "kicked".
        store.Deny(id, rememberForThisRun: true);
        var answer = store.Poll(id);
        Assert.Equal(("denied", "declined"), (answer.State, answer.Reason));

        var again = store.Request(new SessionRequest("peer", "guest"), Remote, out _);
        Assert.Equal(("denied", "kicked"), (again.State, again.Reason));

        // One asker at a time: a second machine asking while the first waits is told the host is busy.
        store.Request(new SessionRequest("first", "guest"), Remote, out _);
        // A different peer from a different address, while "first" is still waiting.
        var second = store.Request(new SessionRequest("second", "guest"), "192.0.2.11", out _);
        Assert.Equal(("denied", "busy"), (second.State, second.Reason));
    }

    [Fact]
    public void ShareBackShowsOnlyTheFoldersGranted()
    {
        string one = Directory.CreateTempSubdirectory("one-").FullName, two = Directory.CreateTempSubdirectory("two-").FullName;
        var store = new SessionStore();
        // The same peer is issued a reverse session twice, the first time with every permission.
        var earlier = store.CreateReverse("host", "A", Permissions.All);
        store.CreateReverse("host", "A", Permissions.ReadOnly with { Shares = [Path.GetFileName(one)] });
        Assert.True(earlier.Ended.IsCancellationRequested);   // re-issuing ends the earlier session

        // Restrict keeps only the granted share names, so "two" drops out.
        var seen = new ShareSet([one, two]).Restrict(store.ReversePermissions("host")!.Shares!);
        Assert.Equal([Path.GetFileName(one)], seen.Names);
    }
}
