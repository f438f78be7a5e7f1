using System.Buffers;
using System.IO.Pipelines;

namespace FastShare;

/// <summary>
/// This PC's own shares as a source, read straight from disk: the same listings, manifests,
/// ranges and bundles a peer would serve, under the same folder rules.
/// </summary>
public sealed class LocalSource : IFileSource
{
    private readonly Func<ShareSet> _shares;

    public LocalSource(Func<ShareSet> shares) { _shares = shares; }

    public Task<List<Entry>> ListAsync(string path, CancellationToken ct = default) =>
        Task.FromResult(Listing.Children(_shares(), path)
            ?? throw new DirectoryNotFoundException("That folder is not shared, or no longer there."));

    public Task<Manifest> ManifestAsync(string path, CancellationToken ct) =>
        Task.FromResult(Listing.Tree(_shares(), path, FolderOp.Download)
            ?? throw new DirectoryNotFoundException("That folder is not shared, or no longer there."));

    public Task<Stream> OpenRangeAsync(string path, long offset, long length, long fileSize, CancellationToken ct)
    {
        var shares = _shares();
        if (!shares.TryResolve(path, out string full) || !File.Exists(full))
            throw new FileNotFoundException("Not found (moved or deleted)", path);
        if (!shares.Allows(FolderOp.Download, full))
            throw new UnauthorizedAccessException("Downloading is turned off for that folder");
        var handle = BundleIo.OpenForRead(full);
        if (fileSize >= 0 && RandomAccess.GetLength(handle) != fileSize)
        {
            handle.Dispose();
            throw new IOException("The file changed while it was being copied.");
        }
        return Task.FromResult(Produce(async body =>
        {
            using (handle)
            {
                var buffer = ArrayPool<byte>.Shared.Rent(1 << 20);
                try
                {
                    for (long sent = 0; sent < length;)
                    {
                        int read = await RandomAccess.ReadAsync(handle, buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - sent)), offset + sent);
                        if (read <= 0) throw new IOException("The file got smaller while it was being sent.");
                        await body.WriteAsync(buffer.AsMemory(0, read));
                        sent += read;
                    }
                }
                finally { ArrayPool<byte>.Shared.Return(buffer); }
            }
        }));
    }

    /// <summary>A v1 bundle, as /api/bundle sends it: an unknown path refuses the whole
    /// request, paths the folder rules withhold and files that cannot be opened are left out.</summary>
    public Task<Stream> OpenBundleAsync(List<string> paths, CancellationToken ct)
    {
        var shares = _shares();
        var resolved = new List<(string Full, string Remote)>(paths.Count);
        foreach (var remote in paths)
        {
            if (!shares.TryResolve(remote, out string full)) throw new FileNotFoundException("Not found (moved or deleted)", remote);
            if (shares.Allows(FolderOp.Download, full)) resolved.Add((full, remote));
        }
        return Task.FromResult(Produce(async body =>
        {
            var header = ArrayPool<byte>.Shared.Rent(8208);
            var buffer = ArrayPool<byte>.Shared.Rent(1 << 20);
            try
            {
                foreach (var (full, remote) in resolved)
                {
                    Microsoft.Win32.SafeHandles.SafeFileHandle handle;
                    try { handle = BundleIo.OpenForRead(full); }
                    catch { continue; }
                    using (handle)
                    {
                        long length = RandomAccess.GetLength(handle);
                        await BundleIo.WriteHeaderAsync(body, remote, length, header, CancellationToken.None);
                        await BundleIo.CopyToAsync(handle, body, length, buffer);
                    }
                }
                await BundleIo.WriteEndAsync(body, header, CancellationToken.None);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(header);
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }));
    }

    /// <summary>The reading end of a pipe that write fills in the background; a failure there
    /// reaches the reader, and an early end of the stream never looks like a finished one.</summary>
    private static Stream Produce(Func<Stream, Task> write)
    {
        var pipe = new Pipe();
        _ = Task.Run(async () =>
        {
            Exception? failure = null;
            try { await write(pipe.Writer.AsStream()); }
            catch (Exception ex) { failure = ex; }
            await pipe.Writer.CompleteAsync(failure);
        });
        return pipe.Reader.AsStream();
    }
}
