namespace FastShare.Tests;

/// <summary>The rules every sign-in and every file operation rests on.</summary>
public class RulesTests
{
    private const string Remote = "192.0.2.10";   // a documentation address: only a string here, never dialled

    private static SessionRequest Ask(string peerId) => new(peerId, "guest");

    [Fact]
    public void KeyDifferentFromTheRememberedOneIsAMismatch()
    {
        var store = new SessionStore { KnownKey = _ => "key-on-record" };
        SessionStore.PendingApproval? asked = null;
        store.ApprovalNeeded += p => asked = p;
        // The verified key is not the one on record.
        store.Request(Ask("peer"), Remote, out _, verifiedKey: "another-key");
        Assert.Equal(IdentityCheck.Mismatch, asked!.Identity);
        // On a mismatch, read-only is what gets suggested.
        Assert.Equal(Permissions.ReadOnly, asked.Suggested);
    }

    [Fact]
    public void PathClimbingOutOfItsShareDoesNotResolve()
    {
        string parent = Directory.CreateTempSubdirectory().FullName;
        string share = Directory.CreateDirectory(Path.Combine(parent, "Share")).FullName;
        Directory.CreateDirectory(Path.Combine(parent, "Other"));
        var shares = new ShareSet([share]);

        Assert.True(shares.TryResolve("Share/sub/file.txt", out _));
        // Climbing with ".." to a sibling folder is refused even though that folder exists.
        Assert.False(shares.TryResolve("Share/../Other/secret.txt", out _));
        // A doubled slash does not resolve either.
        Assert.False(shares.TryResolve("Share//etc/passwd", out _));
    }
}
