using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace FastShare;

/// <summary>
/// The phone's end of a file tunnel: a pool of outgoing WebSockets to the host. Over each one
/// the host sends requests that are served from this device's shares, or, for whitelisted
/// HTTP requests, forwarded to this device's own local server.
/// </summary>
public sealed class TunnelService : IAsyncDisposable
{
    private readonly CancellationTokenSource _stopping = new();
    private Task? _running;
    private int _connected;

    /// <summary>How the receiving side describes one exchange, for the Activity log.</summary>
    public string PeerLabel { get; set; } = "them";

    /// <summary>Who the host is in this device's sessions (its peer id), so the bytes served here and
    /// the announcements it forwards are one flow.</summary>
    public string PeerKey { get; set; } = "";

    /// <summary>Where forwarded HTTP requests go, and the token they carry; null while there is none.</summary>
    public Func<(ConnectionInfo Host, string Token)?>? WriteTarget { get; set; }

    public bool IsRunning => _running is { IsCompleted: false };

    public event Action? Changed;

    public int ConnectedSockets => Volatile.Read(ref _connected);

    public void Start(ConnectionInfo host, string token, Func<ShareSet> shares)
    {
        // While the workers run, a second Start is ignored, along with its host, token and shares.
        if (IsRunning) return;
        // Eight workers, each holding one socket and reconnecting on its own.
        _running = Task.WhenAll(Enumerable.Range(0, 8).Select(
            _ => WorkerAsync(host, token, shares, _stopping.Token)));
    }

    public async ValueTask DisposeAsync()
    {
        try { await _stopping.CancelAsync(); } catch { }
        // The workers hold the token, so they must finish before the source is disposed.
        if (_running is not null) try { await _running; } catch { }
        _stopping.Dispose();
    }

    private async Task WorkerAsync(ConnectionInfo host, string token, Func<ShareSet> shares, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();
                socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
                socket.Options.KeepAliveInterval = TunnelFrames.KeepAliveInterval;
                socket.Options.KeepAliveTimeout = TunnelFrames.KeepAliveTimeout;
                // The host answers a self-signed certificate. Trust exactly the pinned
                // fingerprint; without one, no certificate is trusted.
                socket.Options.RemoteCertificateValidationCallback =
                    (_, cert, _, _) => cert is not null
                        && !string.IsNullOrEmpty(host.Fingerprint)
                        && Convert.ToHexStringLower(SHA256.HashData(cert.GetRawCertData()))
                                .Equals(host.Fingerprint, StringComparison.OrdinalIgnoreCase);

                await socket.ConnectAsync(new Uri($"wss://{host.Host}:{host.Port}/api/tunnel"), ct);
                // The counter only counts sockets that actually connected, which is what lets the
                // finally block pair with it.
                Interlocked.Increment(ref _connected);
                Changed?.Invoke();
                Diagnostics.Log("tunnel", $"socket up to {host.Host}:{host.Port} ({ConnectedSockets} of 8)");
                try
                {
                    // PeerKey and PeerLabel are read once per socket, so a change to them applies
                    // from the next connection.
                    await ServeAsync(socket, shares, PeerKey, PeerLabel, WriteTarget, ct);
                }
                finally
                {
                    Interlocked.Decrement(ref _connected);
                    Changed?.Invoke();
                    Diagnostics.Log("tunnel", $"socket closed ({ConnectedSockets} left)");
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Diagnostics.Log("tunnel", $"connect to {host.Host}:{host.Port} failed", ex); }

            // The pause also follows a socket that closed normally, so every reconnect waits 3
            // seconds.
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private static async Task ServeAsync(WebSocket socket, Func<ShareSet> shares, string peerKey,
                                         string label, Func<(ConnectionInfo Host, string Token)?>? writes,
                                         CancellationToken ct)
    {
        while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // Copy the request line out before the frame is recycled.
            string method, payload;
            using (var frame = await TunnelFrames.ReceiveAsync(socket, ct))
            {
                if (frame is null) break;              // the host let go
                try { (method, payload) = TunnelFrames.ParseRequest(frame.Span); }
                catch { break; }                       // a malformed frame kills the socket, not the app
            }

            try
            {
                // Forwarded HTTP requests go to this device's own local server.
                if (method == "http")
                {
                    // The target is read per request, so the current target is always the one
                    // used.
                    await ProxyAsync(socket, payload, writes?.Invoke(), ct);
                    continue;
                }

                // Everything below is served from this device's own shares.
                await HandleAsync(socket, method, payload, shares(), peerKey, label, ct);
            }
            catch (OperationCanceledException) { break; }
            catch { break; }   // anything unparsable kills the socket, not the app
        }
    }

    private static async Task HandleAsync(WebSocket socket, string method, string payload, ShareSet shares,
                                          string peerKey, string label, CancellationToken ct)
    {
        // Each case answers with exactly one header. A refusal is the header alone, with no End
        // frame. A 200 is followed by its data frames and then End.
        switch (method)
        {
            case "list":
                var children = Listing.Children(shares, payload);
                if (children is null) await RefuseAsync(socket, 404, ct);
                else await SendTextAsync(socket, JsonSerializer.Serialize(children), ct);
                break;

            case "manifest":
                var tree = Listing.Tree(shares, payload, FolderOp.Download);
                if (tree is null) await RefuseAsync(socket, 404, ct);
                else await SendTextAsync(socket, JsonSerializer.Serialize(tree), ct);
                break;

            case "file":
                var request = JsonSerializer.Deserialize<TunnelFrames.RangeRequest>(payload);
                // An unresolved path and a missing file both get 404 before any permission check.
                // Only an existing, disallowed file gets 403.
                if (request is null || !shares.TryResolve(request.Path, out var file)
                    || !File.Exists(file))
                {
                    await RefuseAsync(socket, 404, ct);
                    break;
                }
                if (!shares.Allows(FolderOp.Download, file)) { await RefuseAsync(socket, 403, ct); break; }
                SafeFileHandle handle;
                try { handle = BundleIo.OpenForRead(file); }
                catch { await RefuseAsync(socket, 404, ct); break; }
                using (handle)
                {
                    // A file that moved on between the manifest and this range would be
                    // spliced together from two versions. Refuse instead.
                    var length = RandomAccess.GetLength(handle);
                    // A Size of zero or less skips the check. For example, a manifest that said
                    // 1000 bytes for a file that is now 1200 bytes gets a 409.
                    if (request.Size > 0 && length != request.Size)
                    {
                        await RefuseAsync(socket, 409, ct);
                        break;
                    }
                    await TunnelFrames.SendAsync(socket, TunnelFrames.BuildHeader(200), ct);
                    // A range that runs past the end of the file throws once the 200 header has
                    // already gone out. ServeAsync then drops the socket.
                    await SendRangeAsync(socket, handle, request.Offset, request.Length, ct);
                    TrafficMonitor.Add(peerKey, label, TransferDirection.Upload,
                        request.Path, length, request.Length);
                    await TunnelFrames.SendAsync(socket, TunnelFrames.BuildEnd(), ct);
                }
                break;

            case "bundle":
                // A payload of JSON null becomes an empty bundle, which holds only its end marker.
                var paths = JsonSerializer.Deserialize<List<string>>(payload) ?? new List<string>();
                // The 200 goes out before any file is checked. Skipped files are simply absent
                // from the bundle.
                await TunnelFrames.SendAsync(socket, TunnelFrames.BuildHeader(200), ct);
                await SendBundleAsync(socket, shares, paths, peerKey, label, ct);
                await TunnelFrames.SendAsync(socket, TunnelFrames.BuildEnd(), ct);
                break;

            default:
                await RefuseAsync(socket, 400, ct);
                break;
        }
    }

    private static Task RefuseAsync(WebSocket socket, int status, CancellationToken ct)
        => TunnelFrames.SendAsync(socket, TunnelFrames.BuildHeader(status), ct);

    // ------------------------------------------------------------------
    // Forwarding a write to its owner
    // ------------------------------------------------------------------

    /// <summary>One client per local port and pinned certificate.</summary>
    private static readonly ConcurrentDictionary<string, HttpClient> LocalClients = new();

    /// <summary>The endpoints a tunnelled HTTP request may reach, and nothing else.</summary>
    private static readonly string[] Forwardable =
    {
        "/api/ping", "/api/list", "/api/manifest", "/api/drive", "/api/activity",
        "/api/hash", "/api/upload/", "/api/delete", "/api/create", "/api/rename",
        "/api/transplant", "/api/resume/",
    };

    private static HttpClient LocalClient(ConnectionInfo local)
    {
        // For example, port 5000 with fingerprint F gives the key "5000|F". A new fingerprint gets
        // a new client, and the old one stays in the map.
        var key = $"{local.Port}|{local.Fingerprint}";
        return LocalClients.GetOrAdd(key, _ =>
        {
            var pinned = local.Fingerprint;
            var handler = new SocketsHttpHandler
            {
                PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
                MaxConnectionsPerServer = 16,
                AutomaticDecompression = DecompressionMethods.None,
                SslOptions = new SslClientAuthenticationOptions
                {
                    TargetHost = "fastshare",
                    RemoteCertificateValidationCallback = (_, c, _, _) => c is not null &&
                        Convert.ToHexStringLower(SHA256.HashData(c.GetRawCertData()))
                            .Equals(pinned, StringComparison.OrdinalIgnoreCase),
                },
            };
            return new HttpClient(handler)
            {
                Timeout = Timeout.InfiniteTimeSpan,
                DefaultRequestVersion = System.Net.HttpVersion.Version11,
                DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact,
            };
        });
    }

    /// <summary>Carry one whitelisted request to this device's own host and copy the answer back.</summary>
    private static async Task ProxyAsync(WebSocket socket, string payload,
                                         (ConnectionInfo Host, string Token)? target, CancellationToken ct)
    {
        var head = JsonSerializer.Deserialize<TunnelFrames.HttpHead>(payload);
        // A refused request still has its body frames on the socket, so they are read off through
        // End before the 400 goes out. A head that does not parse drops the socket, through the
        // catch in ServeAsync.
        if (head is null || !IsForwardable(head.Path))
        {
            if (head?.Body == true) await TunnelBody.DrainAsync(socket, ct);
            await AnswerAsync(socket, 400, null, null, ct);
            return;
        }

        // The upload body crosses the tunnel too, one message at a time.
        var body = head.Body ? new TunnelBody(socket, ct) : null;

        // Without a target there is nothing to forward with.
        if (target is not { } t)
        {
            if (body is not null) await body.FinishAsync();
            await AnswerAsync(socket, 503, null, null, ct);
            return;
        }

        // IsForwardable only lets through paths that start with "/api/", so the request always
        // stays on 127.0.0.1.
        using var request = new HttpRequestMessage(new HttpMethod(head.Method),
            $"https://127.0.0.1:{t.Host.Port}{head.Path}");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", t.Token);
        if (body is not null)
        {
            request.Content = body;
            if (!string.IsNullOrEmpty(head.ContentType) &&
                System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(head.ContentType, out var mt))
                body.Headers.ContentType = mt;
        }

        HttpResponseMessage? response = null;
        try
        {
            // The call returns once the headers arrive, and the answer's body is read later as a
            // stream.
            try { response = await LocalClient(t.Host).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The query string is left out of the log.
                Diagnostics.Log("tunnel", $"write {head.Method} {head.Path.Split('?')[0]} failed locally", ex);
            }
            // This runs whatever the outcome, and before any answer goes out. Frames of a body the
            // local server never read, or only partly read, are read off here. Otherwise the next
            // request on this socket would start in the middle of them.
            if (body is not null) await body.FinishAsync();   // say the frames were used, however the answer turned out

            // With no answer to relay there is still a head on the wire.
            if (response is null)
            {
                await AnswerAsync(socket, 502, null, null, ct);
                return;
            }

            // The answer's body is relayed as a stream rather than buffered.
            await using var content = await response.Content.ReadAsStreamAsync(ct);
            // Only the content type travels back with the status. Other headers are dropped.
            await AnswerAsync(socket, (int)response.StatusCode,
                response.Content.Headers.ContentType?.ToString(), content, ct);
        }
        finally
        {
            response?.Dispose();
        }
    }

    private static bool IsForwardable(string path)
    {
        // Matching ignores the query string, and any ".." rejects the path. An entry ending in "/"
        // is a prefix: "/api/upload/x?y=1" passes. Any other entry must match exactly:
        // "/api/list/x" does not pass.
        var bare = path.Split('?')[0];
        if (bare.Contains("..", StringComparison.Ordinal)) return false;
        return Forwardable.Any(p => p.EndsWith('/') ? bare.StartsWith(p, StringComparison.Ordinal) : bare == p);
    }

    /// <summary>
    /// The phone's end of an upload: an <c>HttpContent</c> the handler reads as the tunnel
    /// delivers the body's frames.
    /// </summary>
    private sealed class TunnelBody(WebSocket socket, CancellationToken ct) : HttpContent
    {
        private int _started;
        private bool _ended;
        /// <summary>
        /// This completes however serialization ends. Its continuations run asynchronously, so
        /// FinishAsync does not resume inline on the serializing thread.
        /// </summary>
        private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken token)
        {
            // The tunnel delivers the body's frames only once, so a second attempt to serialize
            // the body cannot be served and fails.
            if (Interlocked.Exchange(ref _started, 1) == 1)
                throw new InvalidOperationException("A tunnelled body cannot be sent twice.");
            try
            {
                while (true)
                {
                    using var message = await TunnelFrames.ReceiveAsync(socket, ct)
                        ?? throw new IOException("The host's connection dropped mid-upload.");
                    if (message.Kind == TunnelFrames.End) { _ended = true; return; }
                    if (message.Kind != TunnelFrames.Data)
                        throw new InvalidDataException("Unexpected frame in an upload.");
                    // The [1..] slice drops the tag byte.
                    await stream.WriteAsync(message.Memory[1..], token);
                }
            }
            finally { _done.TrySetResult(); }
        }

        /// <summary>
        /// The length is unknown until End arrives, so the request goes out with no Content-Length.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }

        /// <summary>
        /// After the exchange: if the body was never read, or not read to its end, the tunnel
        /// is still holding its frames. Read them off to its End frame, or they would arrive
        /// in the middle of the next request this worker serves.
        /// </summary>
        public async Task FinishAsync()
        {
            // While the handler is still serializing, it is reading frames from this socket. Wait
            // for it to stop, so that two readers never take frames from the one socket.
            if (Volatile.Read(ref _started) == 1) await _done.Task;
            // A second call does nothing more, because _ended is set and _done has already
            // completed.
            if (!_ended) await DrainAsync(socket, ct);
            _ended = true;
        }

        public static async Task DrainAsync(WebSocket socket, CancellationToken ct)
        {
            while (true)
            {
                using var message = await TunnelFrames.ReceiveAsync(socket, ct)
                    ?? throw new IOException("The host's connection dropped mid-upload.");
                if (message.Kind == TunnelFrames.End) return;
            }
        }
    }

    /// <summary>Send one HTTP answer: the head, the body, and the End.</summary>
    private static async Task AnswerAsync(WebSocket socket, int status, string? contentType,
                                          Stream? content, CancellationToken ct)
    {
        // Unlike a refusal, an HTTP answer always ends with End, whatever its status.
        await TunnelFrames.SendAsync(socket, TunnelFrames.BuildHttpHeader(status, contentType), ct);
        if (content is not null)
        {
            await using var body = new SocketWriter(socket);
            // The await using flushes the writer's partial frame when this block ends, so the tail
            // arrives before End.
            await content.CopyToAsync(body, ct);
        }
        await TunnelFrames.SendAsync(socket, TunnelFrames.BuildEnd(), ct);
    }

    /// <summary>A JSON answer going through the same framing as a file.</summary>
    private static async Task SendTextAsync(WebSocket socket, string text, CancellationToken ct)
    {
        await TunnelFrames.SendAsync(socket, TunnelFrames.BuildHeader(200), ct);
        await using var body = new SocketWriter(socket);
        var bytes = Encoding.UTF8.GetBytes(text);
        await body.WriteAsync(bytes, ct);   // only as many frames as the text needs
        await body.FlushAsync(ct);           // the tail that did not fill a frame goes before End
        await TunnelFrames.SendAsync(socket, TunnelFrames.BuildEnd(), ct);
    }

    private static async Task SendRangeAsync(WebSocket socket, SafeFileHandle handle, long offset, long length,
                                             CancellationToken ct)
    {
        // Each frame carries its own tag byte, so the body is buffered at an offset and sent
        // whole rather than concatenated after a header written separately.
        var rented = ArrayPool<byte>.Shared.Rent(262145);
        rented[0] = TunnelFrames.Data;
        try
        {
            long sent = 0;
            while (sent < length)
            {
                // For example, a length of 600000 is sent as frames carrying 262144, 262144 and
                // 75712 bytes.
                int want = (int)Math.Min(262144, length - sent);
                int got = await RandomAccess.ReadAsync(handle, rented.AsMemory(1, want), offset + sent, ct);
                // A read of zero means the end of the file came before the requested length.
                if (got <= 0) throw new IOException("The file got smaller while it was being sent.");
                // The + 1 covers the tag byte at index 0.
                await TunnelFrames.SendAsync(socket, rented.AsMemory(0, got + 1), ct);
                sent += got;
            }
        }
        finally { ArrayPool<byte>.Shared.Return(rented); }
    }

    /// <summary>
    /// Frame a bundle across the tunnel: each readable, downloadable file in turn, then the
    /// bundle's end marker.
    /// </summary>
    private static async Task SendBundleAsync(WebSocket socket, ShareSet shares, List<string> paths,
                                              string peerKey, string label, CancellationToken ct)
    {
        var header = ArrayPool<byte>.Shared.Rent(8208);
        var buffer = ArrayPool<byte>.Shared.Rent(262144);
        try
        {
            await using var body = new SocketWriter(socket);
            foreach (var remote in paths)
            {
                // Paths that fail to resolve, are not allowed, or cannot be opened are all skipped
                // silently.
                if (!shares.TryResolve(remote, out string local) || !shares.Allows(FolderOp.Download, local)) continue;
                SafeFileHandle handle;
                try { handle = BundleIo.OpenForRead(local); }
                catch { continue; }   // gone between the tree walk and now
                using (handle)
                {
                    long length = RandomAccess.GetLength(handle);
                    await BundleIo.WriteHeaderAsync(body, remote, length, header, ct);
                    await BundleIo.CopyToAsync(handle, body, length, buffer, ct: ct);
                    TrafficMonitor.Add(peerKey, label, TransferDirection.Upload, remote, length, length);
                }
            }
            // This is the bundle's own end marker inside the data, not the tunnel's End frame.
            await BundleIo.WriteEndAsync(body, header, ct);
            await body.FlushAsync(ct);   // the tail that did not fill a frame
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(header);
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// A Stream that repackages written bytes into tunnel data frames. Writes through it land
    /// directly in the rented frame's payload region, so a file is copied from disk into the
    /// frame once and framed in place, with no second copy into a staging buffer.
    /// </summary>
    internal sealed class SocketWriter : Stream
    {
        private readonly WebSocket _socket;
        // 262145 bytes: one tag byte plus a payload at the largest size a data frame carries.
        private readonly byte[] _buffer = ArrayPool<byte>.Shared.Rent(262145);
        /// <summary>
        /// The rented array may be longer than this limit. Frames never exceed it.
        /// </summary>
        private readonly int _limit = 262145;
        // The first byte of every frame is its tag.
        private int _used = 1;

        public SocketWriter(WebSocket socket)
        {
            _socket = socket;
            _buffer[0] = TunnelFrames.Data;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> source, CancellationToken ct = default)
        {
            int offset = 0;
            while (offset < source.Length)
            {
                int space = _limit - _used;
                int take = Math.Min(space, source.Length - offset);
                source.Slice(offset, take).CopyTo(_buffer.AsMemory(_used));
                _used += take;
                offset += take;

                // For example, writing 300000 bytes into an empty writer sends one full frame of
                // 262144 bytes and keeps 37856 bytes until the next flush.
                if (_used == _limit) await FlushAsync(ct);
            }
        }

        public override async Task FlushAsync(CancellationToken ct)
        {
            // An empty body therefore produces no data frame.
            if (_used <= 1) return;   // nothing but the tag byte
            int length = _used;
            // The tag byte at index 0 is never overwritten, so it stays in place for the next
            // frame.
            _used = 1;               // the next frame starts with its own tag byte
            await TunnelFrames.SendAsync(_socket, _buffer.AsMemory(0, length), ct);
        }

        public override async ValueTask DisposeAsync()
        {
            // No token is passed, so even a cancelled transfer still tries to send its tail. The
            // writer is unusable once its buffer is returned.
            await FlushAsync(CancellationToken.None);
            ArrayPool<byte>.Shared.Return(_buffer);
            await base.DisposeAsync();
        }

        // Required to be complete; the async WriteAsync above does the real work.
        public override void Write(byte[] buffer, int offset, int count)
            => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => FlushAsync(CancellationToken.None).GetAwaiter().GetResult();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
