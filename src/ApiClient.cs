using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FastShare;

public sealed class ApiClient : IFileSource, IDisposable
{
    private readonly HttpClient _http;
    private readonly string _base;
    /// <summary>
    /// 0 means no ping has completed yet.
    /// </summary>
    private double _lastRttMs;

    public ConnectionInfo Info { get; }

    public ApiClient(ConnectionInfo info)
    {
        Info = info;
        _base = $"https://{info.Host}:{info.Port}";
        var handler = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 32,
            PooledConnectionLifetime = TimeSpan.FromMinutes(30),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5),
            // No overall request timeout: a transfer (like the final write of a large file)
            // legitimately takes longer than any fixed deadline. The connect timeout still
            // bounds a connection the network never answers.
            ConnectTimeout = TimeSpan.FromSeconds(6),
            ConnectCallback = ConnectWithKeepAliveAsync,
            AutomaticDecompression = System.Net.DecompressionMethods.None,
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                // The certificate is self-signed; trust is pinned by the SHA-256 fingerprint.
                TargetHost = "fastshare",
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                {
                    // The policy-errors argument is discarded, so chain and host-name errors of
                    // the self-signed certificate never count; only the hash decides.
                    if (cert is null) return false;
                    var raw = cert.GetRawCertData();
                    var observed = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(raw));
                    // expect is read before ObservedFingerprint is filled in below, so on the very
                    // first handshake without a pinned fingerprint it is null and the certificate
                    // is accepted; every later handshake compares against that first value.
                    var expect  = string.IsNullOrEmpty(info.Fingerprint) ? ObservedFingerprint : info.Fingerprint;
                    // Without a known fingerprint the first answer is treated as the expected one.
                    // After that — including a reconnect — every certificate on the wire must
                    // match it, or the connection is refused.
                    ObservedFingerprint ??= observed;
                    if (string.IsNullOrEmpty(expect)) return true;
                    // The hash is produced in lower case, and the comparison ignores case, so a
                    // pinned fingerprint stored in upper case still matches.
                    if (observed.Equals(expect, StringComparison.OrdinalIgnoreCase)) return true;
                    FingerprintMismatch = true;
                    return false;
                }
            }
        };
        // No client timeout; callers bound individual requests with their own tokens. The version
        // policy keeps every request on HTTP/1.1 exactly.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan, DefaultRequestVersion = System.Net.HttpVersion.Version11, DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact };
    }

    /// <summary>Talks to the other PC through an already established transport instead of a
    /// direct connection; the transport is disposed with this client.</summary>
    public ApiClient(ConnectionInfo info, HttpMessageHandler transport)
    {
        Info = info;
        // This path has no certificate callback, so ObservedFingerprint stays null and
        // FingerprintMismatch stays false; the transport alone decides where requests go.
        _base = "https://tunnel";
        _http = new HttpClient(transport, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan, DefaultRequestVersion = System.Net.HttpVersion.Version11, DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact };
    }

    /// <summary>Builds the TCP connection to the other PC ourselves so the socket carries
    /// keep-alive probes: a connection that has stopped answering is noticed by the OS
    /// instead of hanging. Nagle is off.</summary>
    private static async ValueTask<Stream> ConnectWithKeepAliveAsync(SocketsHttpConnectionContext context, CancellationToken ct)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // With 15 s idle, 5 s between probes and 4 probes, a silent link is dropped after
            // roughly 15 + 5 × 4 = 35 s.
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 15);       // TCP_KEEPIDLE
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5);    // TCP_KEEPINTVL
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 4);  // TCP_KEEPCNT

            await socket.ConnectAsync(context.DnsEndPoint, ct);
            // The stream owns the socket, so disposing the stream closes it; the catch below
            // disposes the socket only when connect or option setting fails.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>Capability tokens the host advertised. Filled by the first PingAsync.
    /// null = not learned yet. An empty set means the host advertised nothing, or could
    /// not be asked.</summary>
    public IReadOnlyCollection<string>? HostCaps { get; private set; }

    public async Task<IReadOnlyCollection<string>> EnsureCapsAsync(CancellationToken ct)
    {
        if (HostCaps is null)
        {
            // Cancellation is rethrown and leaves HostCaps null, so a later call asks again; any
            // other failure pins an empty set, turning every capability-gated call off until a
            // later PingAsync refills it.
            try { await PingAsync(ct); }
            catch (OperationCanceledException) { throw; }
            catch { HostCaps = Array.Empty<string>(); }
        }
        return HostCaps ?? Array.Empty<string>();
    }

    /// <summary>The fingerprint actually served, observed during the TLS handshake.</summary>
    public string? ObservedFingerprint { get; private set; }
    /// <summary>True once any certificate refused the pinned fingerprint — so a caller can
    /// tell "wrong machine" apart from other connection failures.</summary>
    public bool FingerprintMismatch { get; private set; }
    /// <summary>The fingerprint this connection is pinned to.</summary>
    public string ExpectedFingerprint => Info.Fingerprint;

    /// <summary>
    /// null until ConnectAsync succeeds.
    /// </summary>
    public SessionGrant? Grant { get; private set; }

    public async Task<SessionGrant> ConnectAsync(string peerId, string username, string machineName, CancellationToken ct, System.Security.Cryptography.ECDsa? identity = null, string? codeSecret = null)
    {
        var request = new SessionRequest(peerId, username, machineName, Code: codeSecret);
        if (identity is not null)
        {
            // The host's own challenge, signed with the peerId and the host's certificate
            // fingerprint, which this first request has shown when none was pinned.
            using var challenge = JsonDocument.Parse(await _http.GetStringAsync($"{_base}/api/session/challenge", ct));
            string nonce = challenge.RootElement.GetProperty("nonce").GetString() ?? "";
            string fingerprint = string.IsNullOrEmpty(Info.Fingerprint) ? ObservedFingerprint ?? "" : Info.Fingerprint;
            request = request with { PublicKey = PeerIdentity.PublicKeyOf(identity), Nonce = nonce,
                                     Signature = PeerIdentity.Sign(identity, peerId, nonce, fingerprint) };
        }
        using var response = await _http.PostAsJsonAsync($"{_base}/api/session/request", request, ct);
        response.EnsureSuccessStatusCode();
        var returned = await response.Content.ReadFromJsonAsync<SessionResponse>(cancellationToken: ct);
        // While the host's user decides, the request is polled every second; the host drops an
        // ask that is not polled for 15 s.
        while (returned is { State: "pending", RequestId: { Length: > 0 } id })
        {
            await Task.Delay(1000, ct);
            returned = await _http.GetFromJsonAsync<SessionResponse>($"{_base}/api/session/status?id=" + Uri.EscapeDataString(id), ct);
        }
        // The throw happens before assignment, so a refused request leaves any earlier Grant in
        // place. A non-2xx status throws HttpRequestException above instead.
        Grant = returned?.ToGrant() ?? throw new InvalidOperationException(returned?.Reason switch
        {
            "declined" => "The other PC's user said no to the request. Ask them to accept it, then try again.",
            "kicked" => "The other PC turned this PC away until FastShare restarts there. Ask its user to let you in.",
            "busy" => "Someone else is asking to connect to the other PC right now. Try again in a minute.",
            "code-changed" => "That code is out of date or misses its last part. Ask for the current code.",
            "blocked" => "The other PC has blocked this PC. Its user can unblock it on the Connections tab.",
            _ => "The other PC did not accept the request.",
        });
        // Every guarded route wants the grant's token.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Grant.Token);
        return Grant;
    }

    public async Task<PingResult> PingAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var url = _base + "/api/ping";
        // The previous round trip, if any, so the host learns how the viewer's link is doing.
        if (_lastRttMs > 0) url += "?rtt=" + _lastRttMs.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        using var response = await _http.GetAsync(url, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        sw.Stop();
        // Measured up to the end of reading the body, before parsing.
        _lastRttMs = sw.Elapsed.TotalMilliseconds;
        using var doc = JsonDocument.Parse(text);
        var shares = doc.RootElement.TryGetProperty("shares", out var s)
            ? s.EnumerateArray().Select(e => e.GetString() ?? "").ToArray()
            : Array.Empty<string>();
        var machine = doc.RootElement.TryGetProperty("name", out var m) ? m.GetString() : null;
        var os = doc.RootElement.TryGetProperty("device", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null;
        var perms = doc.RootElement.TryGetProperty("access", out var pe) && pe.ValueKind == JsonValueKind.Object
            ? JsonSerializer.Deserialize<Permissions>(pe) : null;
        var peerId = doc.RootElement.TryGetProperty("peerId", out var pid) && pid.ValueKind == JsonValueKind.String ? pid.GetString() : null;
        var wantsShareBack = doc.RootElement.TryGetProperty("shareBack", out var w) && w.ValueKind == JsonValueKind.True;
        var wantsSpeed = doc.RootElement.TryGetProperty("speedTest", out var wsp) && wsp.ValueKind == JsonValueKind.True;
        var cancelXfer = doc.RootElement.TryGetProperty("cancel", out var cx) && cx.ValueKind == JsonValueKind.True;
        // Capability tokens compare ordinally and case-sensitively: "Resume" does not satisfy a
        // check for "resume".
        var caps = doc.RootElement.TryGetProperty("capabilities", out var c) && c.ValueKind == JsonValueKind.Array
            ? c.EnumerateArray().Select(e => e.GetString() ?? "").ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        // Every successful ping replaces the set, so capabilities follow the host if it changes.
        HostCaps = caps;
        return new PingResult(shares, machine, sw.Elapsed.TotalMilliseconds, perms, wantsShareBack, peerId, caps, wantsSpeed, os, cancelXfer);
    }

    /// <summary>Raises a question about free space on the host and returns its id.
    /// Best-effort: null means "no opinion" (a host that predates the ask, or one that
    /// is not answering).</summary>
    public async Task<string?> AskSpaceAsync(string what)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // A host without the "space-ask" capability yields null, the same as one that fails or
            // times out.
            if (!(await EnsureCapsAsync(cts.Token)).Contains("space-ask")) return null;
            using var response = await _http.PostAsync(_base + "/api/resume/ask?kind=space&what=" + Uri.EscapeDataString(what), null, cts.Token);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return doc.RootElement.GetProperty("id").GetString();
        }
        catch { return null; }
    }

    /// <summary>Where an ask stands, without waiting for it. The caller times it out, not this;
    /// anything that cannot be read comes back as <c>unknown</c>.</summary>
    public async Task<string> QuestionStateAsync(string id)
    {
        try
        {
            using var poll = await _http.GetAsync(_base + "/api/resume/answer?id=" + id);
            using var answer = JsonDocument.Parse(await poll.Content.ReadAsStringAsync());
            return answer.RootElement.GetProperty("state").GetString() ?? "unknown";
        }
        catch { return "unknown"; }
    }

    /// <summary>Tells the far side to stop waiting on an ask — the user cancelled.
    /// Best-effort.</summary>
    public async Task WithdrawQuestionAsync(string id)
    {
        try { using var _ = await _http.PostAsync(_base + "/api/resume/withdraw?id=" + id, null); } catch { }
    }

    public async Task<ResumeAnswer> AskResumeAsync(string what)
    {
        try
        {
            using var dead = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // A host that predates the ask would never raise the prompt and leave us waiting
            // for nothing.
            if (!(await EnsureCapsAsync(dead.Token)).Contains("resume")) return ResumeAnswer.NotSupported;

            using var resp = await _http.PostAsync(_base + "/api/resume/ask?what=" + Uri.EscapeDataString(what), null, dead.Token);
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var id = doc.RootElement.GetProperty("id").GetString();
            // Poll, not hold: the host needs the user at its own screen, however long that takes.
            // Two minutes is "they walked away to decide", not "they are still looking at it".
            var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(2);
            // The delay comes first, so the first poll is one second after asking, and up to about
            // 120 polls fit in the two minutes. Any state other than yes, no or unknown keeps
            // polling.
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(1000);
                using var poll = await _http.GetAsync(_base + "/api/resume/answer?id=" + id);
                using var answer = JsonDocument.Parse(await poll.Content.ReadAsStringAsync());
                var state = answer.RootElement.GetProperty("state").GetString();
                if (state == "yes") return ResumeAnswer.Agreed;
                if (state == "no") return ResumeAnswer.Declined;
                // "unknown" ends the wait at once rather than polling until the deadline.
                if (state == "unknown") return ResumeAnswer.NoAnswer;
            }
            return ResumeAnswer.NoAnswer;
        }
        catch { return ResumeAnswer.NoAnswer; }
    }

    /// <summary>Tells the host this transfer's place in the queue (0 = no longer queued).
    /// Best-effort: never throws.</summary>
    public async Task AnnounceQueuedAsync(bool downloading, int position)
    {
        try
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            if (!(await EnsureCapsAsync(deadline.Token)).Contains("queue")) return;
            var action = downloading ? "download" : "upload";
            // Any position of zero or less sends "unqueued".
            var url = position > 0
                ? $"{_base}/api/activity?action={action}&phase=queued&position={position}"
                : $"{_base}/api/activity?action={action}&phase=unqueued";
            using var _ = await _http.PostAsync(url, null, deadline.Token);
        }
        catch { }
    }

    /// <summary>Tells the host what this transfer is waiting on before it starts. For
    /// "nospace" the needed and free byte counts go along. Best-effort.</summary>
    public async Task AnnouncePrepareAsync(bool downloading, string stage, long need = 0, long free = 0)
    {
        try
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            if (!(await EnsureCapsAsync(deadline.Token)).Contains("prepare")) return;
            var action = downloading ? "download" : "upload";
            var url = $"{_base}/api/activity?action={action}&phase=prepare&stage={Uri.EscapeDataString(stage)}";
            // need and free are sent only for the exact, case-sensitive stage "nospace".
            if (stage == "nospace") url += $"&need={need}&free={free}";
            using var _ = await _http.PostAsync(url, null, deadline.Token);
        }
        catch { }
    }

    /// <summary>Best-effort: a transfer must never fail because the other PC moved on.</summary>
    public async Task AnnounceAsync(bool downloading, long totalBytes, int totalFiles, bool starting, CancellationToken ct, string? localDrive = null, string? result = null)
    {
        try
        {
            var action = downloading ? "download" : "upload";
            var phase = starting ? "start" : "end";
            var url = $"{_base}/api/activity?action={action}&phase={phase}&bytes={totalBytes}&files={totalFiles}"
                      + (starting && !string.IsNullOrWhiteSpace(localDrive) ? "&drive=" + Uri.EscapeDataString(localDrive) : "");
            // result marks why this transfer stopped: absent/"ok" = completed, "cancelled",
            // "failed".
            if (!starting && result != null) url += "&result=" + result;
            using var _ = await _http.PostAsync(url, null, ct);
        }
        catch { }
    }

    /// <summary>The host's drive name for a host path — the viewer asks instead of guessing.
    /// null = unknown.</summary>
    public async Task<string?> DriveForAsync(string path, CancellationToken ct)
        => (await DriveInfoForAsync(path, ct)).Drive;

    /// <summary>Drive name and its free space in one round-trip. Both null when unknown.</summary>
    public async Task<(string? Drive, long? Free)> DriveInfoForAsync(string path, CancellationToken ct)
    {
        try
        {
            var r = await _http.GetFromJsonAsync<DriveResult>($"{_base}/api/drive?path=" + Uri.EscapeDataString(path), ct);
            // A JSON null body gives (null, null), the same as a failure.
            return (r?.Drive, r?.Free);
        }
        catch { return (null, null); }
    }

    private sealed record DriveResult(
        [property: JsonPropertyName("drive")] string? Drive,
        [property: JsonPropertyName("free")] long? Free = null);

    public async Task<List<Entry>> ListAsync(string path, CancellationToken ct)
        => await _http.GetFromJsonAsync<List<Entry>>($"{_base}/api/list?path=" + Uri.EscapeDataString(path), ct) ?? new();

    public async Task<Manifest> ManifestAsync(string path, CancellationToken ct)
        => await _http.GetFromJsonAsync<Manifest>($"{_base}/api/manifest?path=" + Uri.EscapeDataString(path), ct)
           ?? new Manifest(new(), 0, null, null);

    public async Task<Stream> OpenRangeAsync(string path, long offset, long length, long fileSize, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _base + "/api/file?path=" + Uri.EscapeDataString(path));
        // The range end is inclusive: offset 1000, length 500 asks for bytes=1000-1499. Length
        // must be at least 1, or the end falls before the start.
        request.Headers.Range = new RangeHeaderValue(offset, offset + length - 1);
        // On success the response is not disposed here; the caller owns the returned stream and
        // must dispose it to release the connection.
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        try
        {
            response.EnsureSuccessStatusCode();
            var contentRange = response.Content.Headers.ContentRange;
            // If the peer did not return the requested range, fail the transfer rather than
            // write the wrong bytes into the output file. OK is tolerated only when the range
            // starts at 0 and the returned length matches the requested one.
            var isSoleContent = response.StatusCode == System.Net.HttpStatusCode.OK
                && offset == 0 && response.Content.Headers.ContentLength == length;
            if (!isSoleContent
                && !(response.StatusCode == System.Net.HttpStatusCode.PartialContent
                     && contentRange is { From: not null, To: not null }
                     && contentRange.From == offset && contentRange.To == offset + length - 1))
                throw new IOException("The other PC answered with the wrong part of the file.");
            // The file's total size comes from Content-Range; the body length is only a
            // fallback when the header carries none.
            var served = contentRange?.Length ?? response.Content.Headers.ContentLength;
            // On the 200 path served is the body length, so with a known fileSize it passes only
            // when the range was the whole file. A negative fileSize skips the check.
            if (fileSize >= 0 && served.HasValue && served.Value != fileSize)
                throw new IOException("The file changed on the other PC while it was being copied.");
            return await response.Content.ReadAsStreamAsync(ct);
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    /// <summary>Streams several files from the other PC as one bundle.</summary>
    public async Task<Stream> OpenBundleAsync(List<string> paths, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _base + "/api/bundle")
        {
            Content = JsonContent.Create(new BundleRequest(paths))
        };
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        try
        {
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync(ct);
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    /// <summary>SHA-256 per path, computed by the host.</summary>
    public async Task<Dictionary<string, string>> HashAsync(List<string> paths, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(_base + "/api/hash", new HashRequest(paths), ct);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // Paths are matched ignoring case; two paths differing only in case leave a single entry,
        // the later one winning.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in doc.RootElement.GetProperty("hashes").EnumerateObject())
            result[p.Name] = p.Value.GetString() ?? "";
        return result;
    }

    public async Task<Stream> SpeedDownAsync(int seconds, CancellationToken ct)
    {
        var response = await _http.GetAsync($"{_base}/api/speed/down?seconds={seconds}", HttpCompletionOption.ResponseHeadersRead, ct);
        try { response.EnsureSuccessStatusCode(); return await response.Content.ReadAsStreamAsync(ct); }
        catch { response.Dispose(); throw; }
    }

    public async Task<long> SpeedUpAsync(HttpContent content, CancellationToken ct)
    {
        using var response = await _http.PostAsync(_base + "/api/speed/up", content, ct);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        return doc.RootElement.GetProperty("bytes").GetInt64();
    }

    public async Task SendSpeedResultAsync(string text)
    {
        try
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var _ = await _http.PostAsync(_base + "/api/speed/result", new StringContent(text), deadline.Token);
        }
        catch { }
    }

    public async Task BeginUploadAsync(string remotePath, long size, bool part, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(_base + "/api/upload/begin", new BeginUploadRequest(remotePath, size, part), ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task UploadChunkAsync(string remotePath, long offset, bool part, HttpContent content, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put,
            $"{_base}/api/upload/chunk?path={Uri.EscapeDataString(remotePath)}&offset={offset}" + (part ? "&part=1" : ""))
        { Content = content };
        using var response = await _http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task CommitUploadAsync(string remotePath, long size, long modifiedUnixMs, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(_base + "/api/upload/commit", new CommitUploadRequest(remotePath, size, modifiedUnixMs), ct);
        // Carry the host's reason forward, so a commit refused for lack of space does not
        // surface as the same generic failure as any other.
        if (!response.IsSuccessStatusCode)
            throw new IOException(await ProblemDetailAsync(response, ct)
                ?? $"The other PC could not finish saving it ({(int)response.StatusCode}).");
    }

    /// <summary>Sends log lines to the host. True = posted, false = the other PC is not
    /// accepting them, null = transport trouble; callers tell those apart rather than guessing.</summary>
    public async Task<bool?> SendDiagnosticsAsync(IReadOnlyList<string> lines)
    {
        try
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await _http.PostAsJsonAsync(_base + "/api/diag", lines, deadline.Token);
            // Forbidden is reported apart from other refusals so callers can tell "not accepting"
            // from transport trouble.
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden) return false;
            return response.IsSuccessStatusCode ? true : null;
        }
        catch { return null; }
    }

    public async Task AbortUploadAsync(string remotePath)
    {
        try
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var _ = await _http.PostAsJsonAsync(_base + "/api/upload/abort", new AbortUploadRequest(remotePath), deadline.Token);
        }
        catch { }
    }

    /// <summary>Uploads a bundle and returns one message per entry the other PC could not
    /// save — empty means every entry was saved. With v2 the request asks the host to
    /// report per-entry failures as MultiStatus.</summary>
    public async Task<IReadOnlyList<string>> UploadBundleAsync(string remoteDirectory, HttpContent content, bool v2, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _base + "/api/upload/bundle?dir=" + Uri.EscapeDataString(remoteDirectory) + (v2 ? "&v=2" : ""))
        { Content = content };
        using var response = await _http.SendAsync(request, ct);
        // 207 is a 2xx code, so it passes this check and is handled below; any other 2xx is
        // reported as every entry saved.
        response.EnsureSuccessStatusCode();
        // 200 = clean, no body. 207 = some entries were refused; the body names them. A 207
        // that cannot be read surfaces as generic text.
        if (response.StatusCode != System.Net.HttpStatusCode.MultiStatus) return Array.Empty<string>();
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // A 207 whose body has no "failures" property returns an empty list, the same answer as
            // full success.
            return doc.RootElement.TryGetProperty("failures", out var failures)
                ? failures.EnumerateArray().Select(e => e.GetString() ?? "").ToList()
                : new List<string>();
        }
        catch { return new[] { "Some files could not be saved on the other PC." }; }
    }

    /// <summary>The host's RFC 7807 `detail` line, when there is one to show the user.</summary>
    private static async Task<string?> ProblemDetailAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return doc.RootElement.TryGetProperty("detail", out var d) ? d.GetString() : null;
        }
        catch { return null; } // a body with no readable detail carries no reason to show
    }

    public async Task<string?> DeleteAsync(List<string> paths, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(_base + "/api/delete", new DeleteRequest(paths), ct);
        return await OutcomeAsync(response, "delete", ct);
    }

    /// <summary>Turns the host's answer into a short reason, or null on success. A 207 lists
    /// the failed items under "failures".</summary>
    private static async Task<string?> OutcomeAsync(HttpResponseMessage response, string verb, CancellationToken ct)
    {
        // Checked before IsSuccessStatusCode because 207 is a 2xx code and would otherwise read as
        // success.
        if (response.StatusCode == System.Net.HttpStatusCode.MultiStatus)
        {
            try
            {
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                if (doc.RootElement.TryGetProperty("failures", out var arr))
                {
                    var all = arr.EnumerateArray().Select(e => e.GetString() ?? "").ToList();
                    if (all.Count == 1) return all[0];
                    // For example, five failures give "5 item(s) failed — a; b; c", listing only
                    // the first three.
                    if (all.Count > 1) return $"{all.Count} item(s) failed — {string.Join("; ", all.Take(3))}";
                }
            }
            catch { }
            // Reached for an unreadable body, a missing "failures" property or an empty list; the
            // verb is suffixed directly, so "delete" gives "deleted", and "copy" gives "copied".
            return "Some items could not be " + (verb == "copy" ? "copied" : verb + "d") + ".";
        }
        return response.IsSuccessStatusCode ? null : Describe(response.StatusCode, verb);
    }

    /// <summary>True only if a Ping succeeds within <paramref name="timeout"/>.
    /// Opens and disposes its own connection rather than reusing this client's pool,
    /// so callers can actively re-check a peer that has just gone quiet.</summary>
    public static async Task<bool> IsOnlineAsync(ConnectionInfo info, TimeSpan timeout)
    {
        try
        {
            // A fresh client applies the same pinning rules; an empty Info.Fingerprint accepts any
            // certificate. A fingerprint mismatch returns false here, the same as being offline.
            using var probe = new ApiClient(info);
            // The timeout covers connect and ping together; expiry lands in the catch as false.
            using var cts = new CancellationTokenSource(timeout);
            await probe.PingAsync(cts.Token);
            return true;
        }
        catch { return false; }
    }

    public async Task<string?> CreateAsync(string path, bool isDirectory, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync(_base + "/api/create", new CreateRequest(path, isDirectory), ct);
        return await OutcomeAsync(response, "create", ct);
    }

    public async Task<string?> RenameAsync(string path, string name, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync(_base + "/api/rename", new RenameRequest(path, name), ct);
        return await OutcomeAsync(response, "rename", ct);
    }

    public async Task<string?> TransplantAsync(List<string> paths, string destination, bool move, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync(_base + "/api/transplant", new TransplantRequest(paths, destination, move), ct);
        return await OutcomeAsync(response, move ? "move" : "copy", ct);
    }

    private static string Describe(System.Net.HttpStatusCode code, string verb) => code switch
    {
        System.Net.HttpStatusCode.Forbidden   => $"You do not have permission to {verb} there (the folder, or your access, does not allow it).",
        System.Net.HttpStatusCode.Conflict    => "Something with that name already exists.",
        System.Net.HttpStatusCode.BadRequest  => $"That {verb} was refused as invalid.",
        _ => $"The other PC refused the {verb} ({(int)code})."
    };

    public enum ResumeAnswer { Agreed, Declined, NoAnswer, NotSupported }

    public enum WatchResult { Lost, Ended, Changed, HostStopped, HostClosed }

    /// <summary>One connection held open by both PCs (the session watcher). Returns when the
    /// grant changes, when the host ends the session, or when the connection drops.
    ///
    /// A 410 carries X-FastShare-End: "shutdown" means the host is closing for good
    /// (<see cref="WatchResult.HostStopped"/>), "closed" means only this session ended
    /// (<see cref="WatchResult.HostClosed"/>). A bare 410 is <see cref="WatchResult.Ended"/>,
    /// 205 is <see cref="WatchResult.Changed"/>, anything else <see cref="WatchResult.Lost"/>.</summary>
    public async Task<WatchResult> WatchAsync(CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _base + "/api/watch");
            // Headers-read returns as soon as the status arrives; with no overall client timeout
            // the request can stay open as long as the host holds it.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.StatusCode == System.Net.HttpStatusCode.Gone)
                return response.Headers.TryGetValues("X-FastShare-End", out var why)
                    ? (why.FirstOrDefault() ?? "").ToLowerInvariant() switch
                      {
                          "shutdown" => WatchResult.HostStopped,
                          "closed"   => WatchResult.HostClosed,
                          _          => WatchResult.Ended
                      }
                    : WatchResult.Ended;
            return response.StatusCode == System.Net.HttpStatusCode.ResetContent ? WatchResult.Changed : WatchResult.Lost;
        }
        catch
        {
            // Any exception, including the caller cancelling ct, is reported as Lost.
            return WatchResult.Lost;
        }
    }

    public async Task LeaveAsync(string why = "closed")
    {
        try
        {
            // A short deadline, so leaving never holds up closing.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var _ = await _http.PostAsync(_base + "/api/session/leave?why=" + why, null, deadline.Token);
        }
        catch { }
    }

    /// <summary>
    /// The HttpClient disposes its handler or transport with it, so the connection pool closes
    /// here.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
