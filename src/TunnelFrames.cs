using System.Buffers;
using System.Buffers.Binary;
using System.Net.WebSockets;

namespace FastShare;

/// <summary>
/// The framing over a tunnel's WebSocket: one binary message is one frame, and its first byte
/// says what it is. Request [1][method length][method][payload], Head [2][status][content type],
/// Data [3][bytes], End [4].
/// </summary>
public static class TunnelFrames
{
    public const byte Request = 1, Head = 2, Data = 3, End = 4;

    /// <summary>A request frame carries a bundle's whole path list, so it may be far larger than a data frame.</summary>
    private const int MaxFrame = 16 * 1024 * 1024;

    public static TimeSpan KeepAliveInterval { get; } = TimeSpan.FromSeconds(15);
    public static TimeSpan KeepAliveTimeout { get; } = TimeSpan.FromSeconds(30);

    /// <summary>A file range asked of the other end. A Size above 0 is refused with 409 when the file's length differs.</summary>
    public sealed record RangeRequest(string Path, long Offset, long Length, long Size);

    /// <summary>A forwarded HTTP request: Path carries the query; Body means data frames follow.</summary>
    public sealed record HttpHead(string Method, string Path, bool Body, string? ContentType);

    /// <summary>One received frame in a pooled buffer, tag byte included; Dispose returns the buffer.</summary>
    public sealed class Frame : IDisposable
    {
        private byte[]? _buffer;
        private readonly int _length;

        internal Frame(byte[] buffer, int length)
        {
            _buffer = buffer;
            _length = length;
        }

        public byte Kind => Memory.Span[0];
        public ReadOnlyMemory<byte> Memory => (_buffer ?? throw new ObjectDisposedException(nameof(Frame))).AsMemory(0, _length);
        public ReadOnlySpan<byte> Span => Memory.Span;

        public void Dispose()
        {
            var buffer = Interlocked.Exchange(ref _buffer, null);
            if (buffer is not null) ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>One whole message, or null when the other end closed.</summary>
    public static async Task<Frame?> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(262145);
        int used = 0;
        try
        {
            while (true)
            {
                if (used == buffer.Length)
                {
                    if (buffer.Length >= MaxFrame) throw new InvalidDataException("A tunnel frame is too large.");
                    var bigger = ArrayPool<byte>.Shared.Rent(Math.Min(buffer.Length * 2, MaxFrame));
                    buffer.AsSpan(0, used).CopyTo(bigger);
                    ArrayPool<byte>.Shared.Return(buffer);
                    buffer = bigger;
                }
                var result = await ws.ReceiveAsync(buffer.AsMemory(used), ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct); } catch { }
                    ArrayPool<byte>.Shared.Return(buffer);
                    return null;
                }
                used += result.Count;
                if (!result.EndOfMessage) continue;
                if (used == 0) throw new InvalidDataException("An empty tunnel frame.");
                return new Frame(buffer, used);
            }
        }
        catch
        {
            ArrayPool<byte>.Shared.Return(buffer);
            throw;
        }
    }

    public static Task SendAsync(WebSocket ws, ReadOnlyMemory<byte> frame, CancellationToken ct)
        => ws.SendAsync(frame, WebSocketMessageType.Binary, true, ct).AsTask();

    public static byte[] BuildRequest(string method, string payload)
    {
        int methodLength = Encoding.ASCII.GetByteCount(method);
        var frame = new byte[2 + methodLength + Encoding.UTF8.GetByteCount(payload)];
        frame[0] = Request;
        frame[1] = checked((byte)methodLength);
        Encoding.ASCII.GetBytes(method, frame.AsSpan(2));
        Encoding.UTF8.GetBytes(payload, frame.AsSpan(2 + methodLength));
        return frame;
    }

    /// <summary>The method and payload of a request frame; throws on anything else.</summary>
    public static (string Method, string Payload) ParseRequest(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 2 || frame[0] != Request || frame.Length < 2 + frame[1])
            throw new InvalidDataException("Not a tunnel request.");
        int methodLength = frame[1];
        return (Encoding.ASCII.GetString(frame.Slice(2, methodLength)),
                new UTF8Encoding(false, true).GetString(frame[(2 + methodLength)..]));
    }

    public static byte[] BuildHeader(int status) => BuildHttpHeader(status, null);

    public static byte[] BuildHttpHeader(int status, string? contentType)
    {
        var frame = new byte[5 + (contentType is null ? 0 : Encoding.UTF8.GetByteCount(contentType))];
        frame[0] = Head;
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(1), status);
        if (contentType is not null) Encoding.UTF8.GetBytes(contentType, frame.AsSpan(5));
        return frame;
    }

    /// <summary>The status and content type of a head frame; throws on anything else.</summary>
    public static (int Status, string? ContentType) ParseHeader(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 5 || frame[0] != Head) throw new InvalidDataException("Not a tunnel answer.");
        return (BinaryPrimitives.ReadInt32LittleEndian(frame[1..]),
                frame.Length > 5 ? Encoding.UTF8.GetString(frame[5..]) : null);
    }

    public static byte[] BuildEnd() => new[] { End };
}
