namespace FastShare;

/// <summary>
/// Finding sharing PCs on this network over UDP. A search asks on a sharing port; each PC
/// sharing on that port, but this one, answers with its current code and its name, from its
/// LAN address.
/// </summary>
public static class LanDiscovery
{
    private const string Question = "FastShare?";
    private const string Answer = "FastShare!";
    private const int DefaultPort = 5201;

    /// <summary>Where searches are sent (AppConfig.LanAddress): the network's broadcast by default.</summary>
    public static string Address { get; set; } = "255.255.255.255";

    /// <summary>A PC that answered: its LAN address and sharing port, its code (what to dial) and name.</summary>
    public sealed record Found(string Host, int Port, string Code, string Name);

    /// <summary>Every PC answering to the code with this address part (and secret, when given).</summary>
    public static async Task<List<(string Host, int Port)>> FindAllAsync(string addressPart, string? secret,
        int port, TimeSpan timeout) =>
        (await AskAsync(port, timeout))
            .Where(f =>
            {
                ShortCode.TryParse(f.Code, out string _, out int _, out string? theirs);
                return string.Equals(ShortCode.AddressPart(f.Code), addressPart, StringComparison.OrdinalIgnoreCase)
                    && (secret is null || string.Equals(theirs, secret, StringComparison.OrdinalIgnoreCase));
            })
            .Select(f => (f.Host, f.Port))
            .ToList();

    /// <summary>The PCs sharing on the usual port.</summary>
    public static Task<List<Found>> ScanAsync(TimeSpan timeout) => AskAsync(DefaultPort, timeout);

    /// <summary>
    /// Answers searches on this PC's sharing port (the port of its code) with the code of the
    /// moment, until disposed.
    /// </summary>
    public static IDisposable StartResponder(Func<string?> code, Func<string> name)
    {
        var udp = new UdpClient(AddressFamily.InterNetwork);
        if (!ShortCode.TryParse(code() ?? "", out string _, out int port))
            return udp;
        try
        {
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        }
        catch (SocketException e)
        {
            Diagnostics.Log("lan", $"cannot answer searches on port {port}", e);
            return udp;
        }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                UdpReceiveResult asked;
                try { asked = await udp.ReceiveAsync(); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { continue; }
                // This PC asking from one of its own LAN addresses is not answered, so it does not find itself.
                if (Encoding.UTF8.GetString(asked.Buffer) != Question || code() is not { } current || IsOwn(asked.RemoteEndPoint.Address))
                    continue;
                try { await udp.SendAsync(Encoding.UTF8.GetBytes($"{Answer}\n{current}\n{name()}"), asked.RemoteEndPoint); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { }
            }
        });
        return udp;
    }

    /// <summary>One of this PC's own network addresses other than loopback.</summary>
    private static bool IsOwn(IPAddress address) =>
        !IPAddress.IsLoopback(address) && System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Any(n => n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(address)));

    /// <summary>Asks once on the port and gathers the answers that arrive within the timeout.</summary>
    private static async Task<List<Found>> AskAsync(int port, TimeSpan timeout)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        var found = new List<Found>();
        // No network to ask on: nobody answers.
        try { await udp.SendAsync(Encoding.UTF8.GetBytes(Question), new IPEndPoint(IPAddress.Parse(Address), port)); }
        catch (SocketException) { return found; }
        using var window = new CancellationTokenSource(timeout);
        try
        {
            while (true)
            {
                UdpReceiveResult answer;
                // Windows reports a refused question (nobody on that port) on the next receive.
                try { answer = await udp.ReceiveAsync(window.Token); }
                catch (SocketException) { continue; }
                var parts = Encoding.UTF8.GetString(answer.Buffer).Split('\n', 3);
                if (parts.Length < 3 || parts[0] != Answer || !ShortCode.TryParse(parts[1], out string _, out int theirPort))
                    continue;
                var host = answer.RemoteEndPoint.Address.ToString();
                if (!found.Any(f => f.Host == host && f.Port == theirPort))
                    found.Add(new Found(host, theirPort, parts[1], parts[2]));
            }
        }
        catch (OperationCanceledException) { }
        return found;
    }
}
