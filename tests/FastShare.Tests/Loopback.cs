using System.Runtime.CompilerServices;

namespace FastShare.Tests;

/// <summary>
/// A sharing host on loopback, started the way the program starts one, and peers signed in to it.
/// When the test assembly loads, AppConfig.Dir is pointed at a temp folder (XDG_CONFIG_HOME) and an
/// address echo starts on loopback in place of the public-address service, so every code carries
/// 127.0.0.1.
/// </summary>
public sealed class Loopback : IAsyncDisposable
{
    /// <summary>The temp folder standing in for the user's settings folder.</summary>
    public static readonly string Home = Directory.CreateTempSubdirectory("fastshare-home-").FullName;
    private static readonly string EchoUrl = StartEcho();
    // One certificate file serves every host: the first start makes it, the others read it.
    private static readonly SemaphoreSlim Starting = new(1, 1);
    private static string _certPassword = "";

#pragma warning disable CA2255
    [ModuleInitializer]
    internal static void PointSettingsAtTemp() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
#pragma warning restore CA2255

    public AppConfig Config { get; }
    public ShareServer Server { get; } = new();
    /// <summary>The shared folder; peers see it as <see cref="ShareName"/>.</summary>
    public string Share { get; } = Directory.CreateTempSubdirectory("share-").FullName;
    public string ShareName => Path.GetFileName(Share);
    private readonly TcpListener _relay = new(IPAddress.Loopback, 0);

    /// <summary>How another PC reaches this host: through a relay whose connections arrive from
    /// 127.0.0.2, since a peer on 127.0.0.1 is let in without asking.</summary>
    public ConnectionInfo Remote => new("127.0.0.1", ((IPEndPoint)_relay.LocalEndpoint).Port, "", "", null);

    private Loopback(string? secret, List<FolderRule>? rules)
    {
        Config = new AppConfig
        {
            Port = FreePort(), Folders = [Share], FolderRules = rules ?? [], PeerId = PeerIdentity.NewId(),
            PublicAddressUrl = EchoUrl, CodeSecret = secret,
        };
    }

    /// <summary>Shares a new temp folder under the code secret, with the given folder rules.</summary>
    public static async Task<Loopback> StartAsync(string? secret = "K7M2", List<FolderRule>? rules = null)
    {
        var host = new Loopback(secret, rules);
        await Starting.WaitAsync();
        try
        {
            host.Config.CertPassword = _certPassword;
            await host.Server.StartAsync(host.Config);
            _certPassword = host.Config.CertPassword;
        }
        finally { Starting.Release(); }
        host._relay.Start();
        _ = host.RelayAsync();
        return host;
    }

    /// <summary>A new peer signs in with the code secret through <see cref="Remote"/>, and the host
    /// approves it through ApprovalNeeded with <paramref name="grant"/> (everything by default).</summary>
    public async Task<ApiClient> SignInAsync(Permissions? grant = null)
    {
        void Approve(SessionStore.PendingApproval ask) => Server.Sessions.Approve(ask.RequestId, grant ?? Permissions.All);
        Server.Sessions.ApprovalNeeded += Approve;
        var api = new ApiClient(Remote);
        try
        {
            using var identity = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await api.ConnectAsync(PeerIdentity.NewId(), "Tester", "B", deadline.Token, identity, Config.CodeSecret);
            return api;
        }
        catch { api.Dispose(); throw; }
        finally { Server.Sessions.ApprovalNeeded -= Approve; }
    }

    /// <summary>Writes a file under the share and returns its full path.</summary>
    public string Put(string relative, string text = "hello")
    {
        string full = Path.Combine(Share, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    public async ValueTask DisposeAsync()
    {
        _relay.Stop();
        await Server.StopAsync();
        try { Directory.Delete(Share, true); } catch { }
    }

    private async Task RelayAsync()
    {
        while (true)
        {
            Socket inbound;
            try { inbound = await _relay.AcceptSocketAsync(); } catch { return; }
            _ = Task.Run(async () =>
            {
                using var outbound = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                using var a = new NetworkStream(inbound, ownsSocket: true);
                try
                {
                    outbound.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
                    await outbound.ConnectAsync(IPAddress.Loopback, Config.Port);
                    using var b = new NetworkStream(outbound);
                    await Task.WhenAny(a.CopyToAsync(b), b.CopyToAsync(a));
                }
                catch { }
            });
        }
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Any, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Answers each request with the caller's address, as the public-address service does.</summary>
    private static string StartEcho()
    {
        var listener = new HttpListener();
        string url = $"http://127.0.0.1:{FreePort()}/";
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                byte[] body = Encoding.UTF8.GetBytes(context.Request.RemoteEndPoint.Address.ToString());
                context.Response.ContentType = "text/plain";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return url;
    }
}
