namespace FastShare;

/// <summary>
/// Somewhere files can be listed and read from: a peer over HTTPS, a peer through its tunnel, or
/// this PC's own shares.
/// </summary>
public interface IFileSource
{
    Task<List<Entry>> ListAsync(string path, CancellationToken ct = default);

    /// <summary>Length bytes from offset. A fileSize of 0 or more fails when the file's size differs.</summary>
    Task<Stream> OpenRangeAsync(string path, long offset, long length, long fileSize, CancellationToken ct);

    /// <summary>The files as one bundle stream (BundleIo v1).</summary>
    Task<Stream> OpenBundleAsync(List<string> paths, CancellationToken ct);

    Task<Manifest> ManifestAsync(string path, CancellationToken ct);
}
