using System.Net.Http.Headers;
using System.Net.WebSockets;

namespace FastShare;

/// <summary>
/// This host's end of one device's tunnel: the sockets it opened to us, and its shares read
/// through them. Each exchange leases one idle socket and gives it back after the answer's End
/// (or after a refusal, which has none).
/// </summary>
public sealed class PeerTunnel : IFileSource
{
    private readonly Lock _gate = new();
    private readonly Queue<Slot> _idle = new();
    private readonly HashSet<Slot> _all = new();
    private readonly Action _added;
    private TaskCompletionSource? _freed;
    private bool _closed;

    public PeerTunnel(string peerId, string username, Action added)
    {
        PeerId = peerId;
        Username = username;
        _added = added;
    }

    public string PeerId { get; }
    public string Username { get; }

    public int SocketCount { get { lock (_gate) return _all.Count; } }

    /// <summary>One socket and the receive that waits on it while it is idle.</summary>
    private sealed class Slot(WebSocket socket, CancellationToken aborted)
    {
        public WebSocket Socket { get; } = socket;
        public CancellationToken Aborted { get; } = aborted;
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task<TunnelFrames.Frame?>? Pending;
        public bool Idle;
        public bool Dead => Done.Task.IsCompleted;
    }

    /// <summary>Puts an accepted socket into the pool; returns when that socket is finished.</summary>
    public async Task AddAsync(WebSocket socket, CancellationToken aborted)
    {
        var slot = new Slot(socket, aborted);
        lock (_gate)
        {
            if (_closed) return;
            _all.Add(slot);
        }
        using (aborted.Register(() => Kill(slot)))
        {
            Idle(slot);
            _added();
            await slot.Done.Task;
        }
    }

    /// <summary>Closes every socket; nothing more goes through this tunnel.</summary>
    public void Close()
    {
        List<Slot> all;
        lock (_gate)
        {
            _closed = true;
            all = _all.ToList();
            Wake();
        }
        foreach (var slot in all) Kill(slot);
    }

    // ------------------------------------------------------------------
    // The pool
    // ------------------------------------------------------------------

    /// <summary>
    /// An idle socket keeps a receive waiting, so a socket the device closes is noticed at once;
    /// the next exchange on it takes that receive as its answer's head.
    /// </summary>
    private void Idle(Slot slot)
    {
        Task<TunnelFrames.Frame?> pending;
        try { pending = TunnelFrames.ReceiveAsync(slot.Socket, slot.Aborted); }
        catch { Kill(slot); return; }
        lock (_gate)
        {
            if (slot.Dead) return;
            slot.Pending = pending;
            slot.Idle = true;
            _idle.Enqueue(slot);
            Wake();
        }
        pending.ContinueWith(t =>
        {
            // Anything arriving on an idle socket is its end: a close, an error, or a stray frame.
            lock (_gate)
            {
                if (!slot.Idle || slot.Pending != t) return;
                slot.Idle = false;
            }
            if (t.IsCompletedSuccessfully) t.Result?.Dispose();
            Kill(slot);
        }, TaskScheduler.Default);
    }

    private async Task<Slot> LeaseAsync(CancellationToken ct)
    {
        while (true)
        {
            Task freed;
            lock (_gate)
            {
                while (!_closed && _idle.TryDequeue(out var slot))
                {
                    if (!slot.Idle || slot.Dead) continue;
                    slot.Idle = false;
                    return slot;
                }
                if (_closed || _all.Count == 0) throw new IOException("The tunnel to the other PC is closed.");
                _freed ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                freed = _freed.Task;
            }
            await freed.WaitAsync(ct);
        }
    }

    /// <summary>Called under the lock: whoever waits for a socket looks again.</summary>
    private void Wake()
    {
        _freed?.TrySetResult();
        _freed = null;
    }

    private void Release(Slot slot)
    {
        if (!slot.Dead) Idle(slot);
    }

    private void Kill(Slot slot)
    {
        if (!slot.Done.TrySetResult()) return;
        slot.Socket.Abort();
        lock (_gate)
        {
            slot.Idle = false;
            _all.Remove(slot);
            Wake();
        }
    }

    // ------------------------------------------------------------------
    // Exchanges
    // ------------------------------------------------------------------

    /// <summary>Sends one request (and its body, if any) and reads the answer's head.</summary>
    private async Task<(Slot Slot, int Status, string? ContentType)> AskAsync(
        string method, string payload, HttpContent? body, CancellationToken ct)
    {
        var slot = await LeaseAsync(ct);
        try
        {
            await TunnelFrames.SendAsync(slot.Socket, TunnelFrames.BuildRequest(method, payload), ct);
            if (body is not null)
            {
                await using (var writer = new TunnelService.SocketWriter(slot.Socket))
                {
                    await body.CopyToAsync(writer, ct);
                    await writer.FlushAsync(ct);
                }
                await TunnelFrames.SendAsync(slot.Socket, TunnelFrames.BuildEnd(), ct);
            }
            using var head = await slot.Pending!.WaitAsync(ct)
                ?? throw new IOException("The other PC closed the tunnel.");
            var (status, type) = TunnelFrames.ParseHeader(head.Span);
            return (slot, status, type);
        }
        catch
        {
            Kill(slot);
            throw;
        }
    }

    /// <summary>A list, manifest, file or bundle exchange: the answer's body, or the refusal as an exception.</summary>
    private async Task<Stream> OpenAsync(string method, string payload, CancellationToken ct)
    {
        var (slot, status, _) = await AskAsync(method, payload, null, ct);
        if (status == 200) return new Answer(this, slot);
        // A refusal is the whole answer: no End follows.
        Release(slot);
        throw status switch
        {
            404 => new FileNotFoundException("Not found on the other PC."),
            403 => new UnauthorizedAccessException("Not allowed on the other PC."),
            409 => new IOException("The file changed on the other PC while it was being copied."),
            _ => new IOException($"The other PC refused the request ({status})."),
        };
    }

    public async Task<List<Entry>> ListAsync(string path, CancellationToken ct = default)
    {
        await using var body = await OpenAsync("list", path, ct);
        return await JsonSerializer.DeserializeAsync<List<Entry>>(body, cancellationToken: ct) ?? new();
    }

    public async Task<Manifest> ManifestAsync(string path, CancellationToken ct)
    {
        await using var body = await OpenAsync("manifest", path, ct);
        return await JsonSerializer.DeserializeAsync<Manifest>(body, cancellationToken: ct)
               ?? new Manifest(new(), 0, null, null);
    }

    public Task<Stream> OpenRangeAsync(string path, long offset, long length, long fileSize, CancellationToken ct)
        => OpenAsync("file", JsonSerializer.Serialize(new TunnelFrames.RangeRequest(path, offset, length, fileSize)), ct);

    public Task<Stream> OpenBundleAsync(List<string> paths, CancellationToken ct)
        => OpenAsync("bundle", JsonSerializer.Serialize(paths), ct);

    /// <summary>A transport for <c>new ApiClient(info, transport)</c> that carries its requests
    /// through this tunnel to the device's own server.</summary>
    public HttpMessageHandler CreateTransport() => new Transport(this);

    private sealed class Transport(PeerTunnel tunnel) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var head = new TunnelFrames.HttpHead(request.Method.Method, request.RequestUri!.PathAndQuery,
                request.Content is not null, request.Content?.Headers.ContentType?.ToString());
            // A forwarded answer always has a body and an End, whatever its status.
            var (slot, status, type) = await tunnel.AskAsync("http", JsonSerializer.Serialize(head), request.Content, ct);
            var response = new HttpResponseMessage((HttpStatusCode)status)
            {
                RequestMessage = request,
                Content = new StreamContent(new Answer(tunnel, slot)),
            };
            if (type is not null && MediaTypeHeaderValue.TryParse(type, out var media))
                response.Content.Headers.ContentType = media;
            return response;
        }
    }

    /// <summary>
    /// An answer's body, read from its data frames up to its End. Disposed before the End, the
    /// rest is read off in the background so the socket can serve again.
    /// </summary>
    private sealed class Answer(PeerTunnel tunnel, Slot slot) : Stream
    {
        private TunnelFrames.Frame? _frame;
        private int _offset;
        private bool _ended;
        private bool _disposed;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (_ended || buffer.Length == 0) return 0;
            ObjectDisposedException.ThrowIf(_disposed, this);
            while (_frame is null)
            {
                TunnelFrames.Frame? next;
                try { next = await TunnelFrames.ReceiveAsync(slot.Socket, ct); }
                catch { tunnel.Kill(slot); throw; }
                if (next is null)
                {
                    tunnel.Kill(slot);
                    throw new IOException("The other PC closed the tunnel mid-answer.");
                }
                if (next.Kind == TunnelFrames.End)
                {
                    next.Dispose();
                    _ended = true;
                    tunnel.Release(slot);
                    return 0;
                }
                if (next.Kind != TunnelFrames.Data)
                {
                    next.Dispose();
                    tunnel.Kill(slot);
                    throw new InvalidDataException("Unexpected frame in a tunnel answer.");
                }
                _frame = next;
                _offset = 1;
            }
            int take = Math.Min(buffer.Length, _frame.Memory.Length - _offset);
            _frame.Memory.Slice(_offset, take).CopyTo(buffer);
            _offset += take;
            if (_offset == _frame.Memory.Length)
            {
                _frame.Dispose();
                _frame = null;
            }
            return take;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override int Read(byte[] buffer, int offset, int count)
            => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                _frame?.Dispose();
                _frame = null;
                if (!_ended) _ = DrainAsync();
            }
            base.Dispose(disposing);
        }

        private async Task DrainAsync()
        {
            try
            {
                while (true)
                {
                    using var next = await TunnelFrames.ReceiveAsync(slot.Socket, slot.Aborted)
                        ?? throw new IOException("The other PC closed the tunnel.");
                    if (next.Kind == TunnelFrames.End) break;
                }
                tunnel.Release(slot);
            }
            catch { tunnel.Kill(slot); }
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
