namespace FastShare.Tests;

/// <summary>Runs on its own: it writes the settings file that the hosts of the other tests save to.</summary>
[CollectionDefinition(nameof(SettingsFile), DisableParallelization = true)]
public sealed class SettingsFile;

/// <summary>What an unfinished transfer leaves for the next run, and which failures are tried again by themselves.</summary>
[Collection(nameof(SettingsFile))]
public class TransferRecordTests
{
    [Fact]
    public void UnfinishedTransferIsReadBackByTheNextRun()
    {
        var config = AppConfig.Load();
        var record = new PendingTransfer
        {
            Id = "t1", PeerId = "peer-b", Download = false, Description = "\"Photos\"", Target = "Share/In",
            LocalRoots = [Path.Combine(Path.GetTempPath(), "Photos")], TotalBytes = 10_000, DoneBytes = 4_000,
            UpdatedUtc = new DateTime(2025, 5, 1, 12, 0, 0, DateTimeKind.Utc),
        };
        config.PendingTransfers = [record];
        config.Save();

        Assert.Equivalent(record, Assert.Single(AppConfig.Load().PendingTransfers), strict: true);
    }

    [Fact]
    public async Task OnlyTroubleWithTheLinkLooksLikeTheNetwork()
    {
        using var dog = new Watchdog(CancellationToken.None, TimeSpan.FromMilliseconds(50));
        var stall = await Assert.ThrowsAsync<TimeoutException>(() => dog.RunAsync(ct => Task.Delay(-1, ct)));
        Assert.True(TransferWording.LooksLikeNetwork(stall.Message));
        string lost = FailureText.Of(new IOException("reset", new SocketException((int)SocketError.ConnectionReset)));
        Assert.True(TransferWording.LooksLikeNetwork("Photos/a.jpg: " + lost));
        // Only the reason counts, not a file name that happens to say "connection".
        string denied = FailureText.Of(new UnauthorizedAccessException());
        Assert.False(TransferWording.LooksLikeNetwork("connection-notes.txt: " + denied));
    }
}
