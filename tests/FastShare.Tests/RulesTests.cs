namespace FastShare.Tests;

/// <summary>The rules every sign-in and every file operation rests on.</summary>
public class RulesTests
{
    private const string Remote = "192.0.2.10";   // a documentation address: only a string here, never dialled

    private static SessionRequest Ask(string peerId) => new(peerId, "guest");

    [Fact]
    public void BlockedPeerIsRefused()
    {
        var store = new SessionStore { IsBlocked = id => id == "bad" };
        var status = store.Request(Ask("bad"), Remote, out _);
        Assert.Equal(("denied", "blocked"), (status.State, status.Reason));
    }

    [Fact]
    public void KeyDifferentFromTheRememberedOneIsAMismatch()
    {
        var store = new SessionStore { KnownKey = _ => "key-on-record" };
        SessionStore.PendingApproval? asked = null;
        store.ApprovalNeeded += p => asked = p;
        store.Request(Ask("peer"), Remote, out _, verifiedKey: "another-key");
        Assert.Equal(IdentityCheck.Mismatch, asked!.Identity);
        Assert.Equal(Permissions.ReadOnly, asked.Suggested);
    }

    [Fact]
    public void RequestIsPendingUntilApprovedThenHoldsAGrant()
    {
        var store = new SessionStore();
        Assert.Equal("pending", store.Request(Ask("peer"), Remote, out string id).State);
        Assert.Equal("pending", store.Poll(id).State);

        Assert.True(store.Approve(id, Permissions.ReadOnly));
        var status = store.Poll(id);
        Assert.Equal("approved", status.State);
        Assert.Equal("peer", store.Lookup(status.Grant!.Token)?.PeerId);
    }

    [Fact]
    public void FolderRuleRefusesOnlyTheOperationItForbids()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        string locked = Directory.CreateDirectory(Path.Combine(root, "locked")).FullName;
        var shares = new ShareSet([root], [new FolderRule { Path = locked, Delete = false }]);
        string file = Path.Combine(locked, "a.txt");

        Assert.False(shares.Allows(FolderOp.Delete, file));
        Assert.True(shares.Allows(FolderOp.Download, file));
        Assert.False(shares.AllowsTree(FolderOp.Delete, root));
    }

    [Fact]
    public void PathClimbingOutOfItsShareDoesNotResolve()
    {
        string parent = Directory.CreateTempSubdirectory().FullName;
        string share = Directory.CreateDirectory(Path.Combine(parent, "Share")).FullName;
        Directory.CreateDirectory(Path.Combine(parent, "Other"));
        var shares = new ShareSet([share]);

        Assert.True(shares.TryResolve("Share/sub/file.txt", out _));
        Assert.False(shares.TryResolve("Share/../Other/secret.txt", out _));
        Assert.False(shares.TryResolve("Share//etc/passwd", out _));
    }
}
