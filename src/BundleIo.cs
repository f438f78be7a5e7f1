using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;

namespace FastShare;

/// <summary>
/// Many files in one stream, the same bytes over HTTP and inside the tunnel. Each entry is a
/// header, then exactly its length in bytes with nothing between or after:
/// int32 name length (1–8192), the UTF-8 name, int64 length (-1 = an empty folder, no data),
/// and in v2 an int64 modified time in Unix ms (0 = unknown). Little-endian.
/// A name length of 0 is the end marker; a stream that stops before it throws, so a bundle cut
/// short is retried rather than taken as done.
/// </summary>
public static class BundleIo
{
    private const int MaxName = 8192;
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>The exact size of the header WriteHeaderAsync writes for this name.</summary>
    public static long HeaderBytes(string name, bool v2) => 12 + Encoding.UTF8.GetByteCount(name) + (v2 ? 8 : 0);

    /// <summary>A null time writes a v1 header; any value, 0 too, a v2 one.</summary>
    public static async Task WriteHeaderAsync(Stream s, string name, long length, byte[] header, CancellationToken ct, long? modifiedUnixMs = null)
    {
        int nameBytes = Encoding.UTF8.GetByteCount(name);
        if (nameBytes == 0 || nameBytes > MaxName) throw new IOException("The name is too long to send: " + name);
        BinaryPrimitives.WriteInt32LittleEndian(header, nameBytes);
        Encoding.UTF8.GetBytes(name, header.AsSpan(4));
        int at = 4 + nameBytes;
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(at), length);
        at += 8;
        if (modifiedUnixMs is long modified)
        {
            BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(at), modified);
            at += 8;
        }
        await s.WriteAsync(header.AsMemory(0, at), ct);
    }

    /// <summary>The end marker: four zero bytes.</summary>
    public static async Task WriteEndAsync(Stream s, byte[] header, CancellationToken ct)
    {
        BinaryPrimitives.WriteInt32LittleEndian(header, 0);
        await s.WriteAsync(header.AsMemory(0, 4), ct);
    }

    /// <summary>The next entry's name, length and time (0 in v1); null only at the end marker.</summary>
    public static async Task<(string Name, long Length, long ModifiedUnixMs)?> ReadHeaderAsync(Stream s, byte[] scratch, CancellationToken ct, bool v2 = false)
    {
        await s.ReadExactlyAsync(scratch.AsMemory(0, 4), ct);
        int nameBytes = BinaryPrimitives.ReadInt32LittleEndian(scratch);
        if (nameBytes == 0) return null;
        if (nameBytes < 0 || nameBytes > MaxName) throw new InvalidDataException("The bundle is damaged (bad name length).");
        int rest = nameBytes + 8 + (v2 ? 8 : 0);
        await s.ReadExactlyAsync(scratch.AsMemory(0, rest), ct);
        string name;
        try { name = StrictUtf8.GetString(scratch, 0, nameBytes); }
        catch (DecoderFallbackException ex) { throw new InvalidDataException("The bundle is damaged (bad name).", ex); }
        long length = BinaryPrimitives.ReadInt64LittleEndian(scratch.AsSpan(nameBytes));
        if (length < -1) throw new InvalidDataException("The bundle is damaged (bad length).");
        long modified = v2 ? BinaryPrimitives.ReadInt64LittleEndian(scratch.AsSpan(nameBytes + 8)) : 0;
        return (name, length, modified);
    }

    /// <summary>Reads and discards exactly length bytes.</summary>
    public static async Task SkipAsync(Stream s, long length, byte[] buffer, CancellationToken ct)
    {
        while (length > 0)
        {
            int read = await s.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length)), ct);
            if (read <= 0) throw new EndOfStreamException("The bundle ended in the middle of a file.");
            length -= read;
        }
    }

    /// <summary>
    /// Writes one entry's bytes to path through its part file, stamps the time and moves it into
    /// place. Exactly length bytes are always read from source, so the next header lines up even
    /// when this file cannot be saved. Null when written, else the reason it was not; a problem
    /// with the source throws.
    /// </summary>
    public static async Task<string?> ReceiveFileAsync(string path, Stream source, long length, long modifiedUnixMs,
        byte[] buffer, Action<long>? progress, CancellationToken ct)
    {
        string part = PartFiles.PathFor(path);
        string? reason = null;
        SafeFileHandle? handle = null;
        try
        {
            try { handle = File.OpenHandle(part, FileMode.Create, FileAccess.Write, FileShare.None, FileOptions.Asynchronous, Math.Max(0, length)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { reason = FailureText.Of(ex); }

            long position = 0;
            while (position < length)
            {
                long started = WaitTimer.Now;
                int read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - position)), ct);
                WaitTimer.RecvNet(started);
                if (read <= 0) throw new EndOfStreamException("The bundle ended in the middle of a file.");
                if (handle is not null)
                {
                    // A local failure drops the part file, but the rest of the entry is still read.
                    try
                    {
                        started = WaitTimer.Now;
                        await RandomAccess.WriteAsync(handle, buffer.AsMemory(0, read), position, ct);
                        WaitTimer.RecvDisk(started);
                        progress?.Invoke(read);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        reason = FailureText.Of(ex);
                        handle.Dispose();
                        handle = null;
                        TryDelete(part);
                    }
                }
                position += read;
            }
            if (handle is null) return reason;

            PartFiles.StampModified(handle, modifiedUnixMs);
            handle.Dispose();
            handle = null;
            try { File.Move(part, path, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                TryDelete(part);
                return FailureText.Of(ex);
            }
            return null;
        }
        catch
        {
            handle?.Dispose();
            handle = null;
            TryDelete(part);
            throw;
        }
        finally { handle?.Dispose(); }
    }

    /// <summary>Copies exactly length bytes of the file from its start; a file that grew sends
    /// only those, one that shrank throws.</summary>
    public static async Task CopyToAsync(SafeFileHandle source, Stream destination, long length, byte[] buffer,
        Action<long>? progress = null, CancellationToken ct = default)
    {
        long sent = 0;
        while (sent < length)
        {
            long started = WaitTimer.Now;
            int read = await RandomAccess.ReadAsync(source, buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - sent)), sent, ct);
            WaitTimer.SendDisk(started);
            if (read <= 0) throw new IOException("The file got smaller while it was being sent.");
            started = WaitTimer.Now;
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            WaitTimer.SendNet(started);
            sent += read;
            progress?.Invoke(read);
        }
    }

    /// <summary>Opens a file to send, sharing it with writers and deleters. Throws when it is
    /// absent, locked or a folder.</summary>
    public static SafeFileHandle OpenForRead(string path) =>
        File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, FileOptions.Asynchronous);

    /// <summary>Deletes a file if it can; never throws.</summary>
    public static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch { /* best effort */ }
    }
}
