namespace FastShare.Tests;

/// <summary>What one PC does on the other's behalf while they are connected: the speed test, the
/// transfers it announces, the questions it asks, being cancelled, and its diagnostic records.</summary>
public class ActivityTests
{
    [Fact]
    public async Task SpeedTestIsAskedForAndMeasuredBothWays()
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var ct = deadline.Token;
        await using var a = await Loopback.StartAsync();
        using var b = await a.SignInAsync();
        var reported = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        a.Server.SpeedTestReported += text => reported.TrySetResult(text);

        // A asks; B learns it from its ping and measures with SpeedTest's own requests (RunAsync's
        // full sweep runs over a minute by design).
        Assert.Equal(1, a.Server.Sessions.AskForSpeedTest());
        Assert.True((await b.PingAsync(ct)).SpeedTestRequested);
        var clock = Stopwatch.StartNew();
        long down = 0;
        await using (var stream = await b.SpeedDownAsync(1, ct))
        {
            var buffer = new byte[1 << 20];
            for (int read; (read = await stream.ReadAsync(buffer, ct)) > 0;) down += read;
        }
        Assert.True(down / clock.Elapsed.TotalSeconds > 0);
        Assert.Equal(4 << 20, await b.SpeedUpAsync(new ByteArrayContent(new byte[4 << 20]), ct));

        await b.SendSpeedResultAsync("download 1 GB/s");
        Assert.EndsWith("measured: download 1 GB/s", await reported.Task.WaitAsync(ct));
    }

    [Fact]
    public async Task AnnouncedDownloadAndItsBytesAreOneFlow()
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var ct = deadline.Token;
        await using var a = await Loopback.StartAsync();
        await using var b = await Loopback.StartAsync();
        b.Put("report.txt", new string('x', 300_000));

        // Bytes served to this machine's own address are not counted, so A downloads from B over
        // B's share-back tunnel (set up as in TunnelTests), whose bytes are.
        using var bAtA = await a.SignInAsync();
        var reverse = b.Server.Sessions.CreateReverse(a.Config.PeerId, "A", Permissions.All);
        var writes = ShareServer.ForTunnel(b.Server.Sessions, () => new ShareSet([b.Share]));
        await writes.StartAsync(b.Config, loopbackOnly: true);
        var usable = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        a.Server.Tunnels.Changed += () => { if (a.Server.Tunnels.Usable.Count > 0) usable.TrySetResult(); };
        await using var service = new TunnelService { PeerKey = a.Config.PeerId, WriteTarget = () => (writes.Info!, reverse.Token) };
        service.Start(a.Remote with { Fingerprint = a.Server.Info!.Fingerprint }, bAtA.Grant!.Token, () => new ShareSet([b.Share]));
        await usable.Task.WaitAsync(ct);
        var tunnel = a.Server.Tunnels.Usable.Single();
        using var announcer = new ApiClient(a.Remote, tunnel.CreateTransport());
        bool FromA(string key) => TrafficMonitor.PeerOf(key) == a.Config.PeerId;

        // Queued, B shows A's download from it with its place; started, the queued row goes.
        await announcer.AnnounceQueuedAsync(true, 2);
        var waiting = TrafficMonitor.Queued().Single(q => FromA(q.Key));
        Assert.Equal((TransferDirection.Upload, 2), (waiting.Direction, waiting.Position));
        await announcer.AnnounceAsync(true, 300_000, 1, true, ct);
        Assert.DoesNotContain(TrafficMonitor.Queued(), q => FromA(q.Key));

        string dest = Path.Combine(Directory.CreateTempSubdirectory("dest-").FullName, "report.txt");
        await new Downloader(tunnel).RunAsync([new PlanItem(b.ShareName + "/report.txt", dest, 300_000)], ct);
        var flow = TrafficMonitor.Active().Single(f => FromA(f.Key));
        Assert.Equal((TransferDirection.Upload, 300_000L, 300_000L, 1), (flow.Direction, flow.Total, flow.Bytes, flow.Files));
        // A full-file check shows on the flow only while it runs.
        await announcer.HashAsync([b.ShareName + "/report.txt"], ct);
        Assert.False(TrafficMonitor.Active().Single(f => FromA(f.Key)).Checking);

        await announcer.AnnounceAsync(true, 300_000, 1, false, ct, result: "cancelled");
        Assert.Equal("Cancelled by A", TrafficMonitor.Active().Single(f => FromA(f.Key)).Stopped);
        await writes.StopAsync();
    }

    [Fact]
    public async Task QuestionsAnsweredOnTheHostReachThePeer()
    {
        await using var a = await Loopback.StartAsync();
        using var b = await a.SignInAsync();
        bool yes = true;
        var space = new TaskCompletionSource<SessionStore.ResumeAsk>(TaskCreationOptions.RunContinuationsAsynchronously);
        a.Server.Sessions.ResumeAsked += ask =>
        {
            if (ask.Kind == "resume") a.Server.Sessions.AnswerResume(ask.Id, yes);
            else space.TrySetResult(ask);
        };

        Assert.Equal(ApiClient.ResumeAnswer.Agreed, await b.AskResumeAsync("film.mkv"));
        yes = false;
        Assert.Equal(ApiClient.ResumeAnswer.Declined, await b.AskResumeAsync("film.mkv"));

        // A space question waits until B takes it back; a late answer then changes nothing.
        string id = (await b.AskSpaceAsync("files that need 2 GB"))!;
        var ask = await space.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((id, "files that need 2 GB"), (ask.Id, ask.What));
        Assert.Equal("pending", await b.QuestionStateAsync(id));
        await b.WithdrawQuestionAsync(id);
        a.Server.Sessions.AnswerResume(id, true);
        Assert.Equal("withdrawn", await b.QuestionStateAsync(id));
    }

    [Fact]
    public async Task CancelledPeerIsToldAndThenRefused()
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var ct = deadline.Token;
        await using var a = await Loopback.StartAsync();
        a.Put("f.txt");
        using var b = await a.SignInAsync();
        a.Server.Sessions.AskCancel(a.Server.Sessions.Active.Single().PeerId);

        // B's ping carries the cancel once.
        Assert.True((await b.PingAsync(ct)).CancelRequested);
        Assert.False((await b.PingAsync(ct)).CancelRequested);

        // A peer still asking for files once its 8 s of grace are over is refused.
        await Task.Delay(TimeSpan.FromSeconds(8.2), ct);
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        http.DefaultRequestHeaders.Authorization = new("Bearer", b.Grant!.Token);
        using var refused = await http.GetAsync($"https://127.0.0.1:{a.Remote.Port}/api/file?path={a.ShareName}/f.txt", ct);
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        Assert.Equal("1", refused.Headers.GetValues("X-FastShare-Cancelled").Single());
    }

    [Fact]
    public async Task DiagnosticLinesAreWrittenOnlyWhileTheHostAllowsThem()
    {
        await using var a = await Loopback.StartAsync();
        using var b = await a.SignInAsync();
        string folder = Path.Combine(AppConfig.Dir, "diag"), bId = a.Server.Sessions.Active.Single().PeerId;
        string[] Logs() => Directory.Exists(folder) ? Directory.GetFiles(folder, "*-" + bId[..8] + ".log") : [];

        Assert.False(await b.SendDiagnosticsAsync(["refused"]));
        Assert.Empty(Logs());
        a.Server.DiagnosticsEnabled = true;
        Assert.True(await b.SendDiagnosticsAsync(["one", "two"]));
        Assert.Equal(["one", "two"], File.ReadAllLines(Logs().Single()));
    }
}
