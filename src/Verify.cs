namespace FastShare;

/// <summary>
/// File checks by SHA-256: the host's side of /api/hash, and the comparison after a transfer of
/// each local file with the peer's copy.
/// </summary>
public static class Verify
{
    // However many peers ask at once, only a few files are read for hashing at a time, so a check
    // never starves transfers of the disk.
    private static readonly SemaphoreSlim Gate = new(4);

    /// <summary>Lowercase hex SHA-256 of a file, taking a place at the gate first.</summary>
    public static async Task<string> HashGatedAsync(string path, CancellationToken ct)
    {
        await Gate.WaitAsync(ct);
        try { return await HashAsync(path, ct); }
        finally { Gate.Release(); }
    }

    /// <summary>Hashes each local file and asks the peer for its copy's hash, at most 1000 paths a
    /// request. Returns the remote paths whose hashes differ or could not be had; a file the host
    /// will not hash is not among them.</summary>
    public static async Task<List<string>> CompareAsync(ApiClient api, List<(string Remote, string Local)> files,
        Action<int, int> progress, CancellationToken ct)
    {
        var mismatches = new List<string>();
        int done = 0;
        foreach (var batch in files.Chunk(1000))
        {
            var theirs = await api.HashAsync(batch.Select(f => f.Remote).ToList(), ct);
            foreach (var (remote, local) in batch)
            {
                // An empty hash is a file the host will not hash (a folder rule keeps it from
                // download): it is left unchecked.
                if (!theirs.TryGetValue(remote, out var hash) || hash.Length > 0)
                {
                    string ours;
                    try { ours = await HashAsync(local, ct); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ours = ""; }
                    if (ours.Length == 0 || !string.Equals(ours, hash, StringComparison.OrdinalIgnoreCase))
                        mismatches.Add(remote);
                }
                progress(++done, files.Count);
            }
        }
        return mismatches;
    }

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
    }
}
