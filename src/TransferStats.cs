namespace FastShare;

/// <summary>
/// The live ledger of one transfer: totals, what is done, and what failed. Bytes and files are
/// added through attempts, so a try that fails takes its own bytes back off. Safe to use from
/// any thread.
/// </summary>
public sealed class TransferStats
{
    private long _totalBytes, _bytesDone;
    private int _totalFiles, _filesDone;
    private readonly List<string> _errors = [];

    public long TotalBytes { get => Interlocked.Read(ref _totalBytes); set => Interlocked.Exchange(ref _totalBytes, value); }
    public int TotalFiles { get => Volatile.Read(ref _totalFiles); set => Volatile.Write(ref _totalFiles, value); }
    public long BytesDone => Interlocked.Read(ref _bytesDone);
    public int FilesDone => Volatile.Read(ref _filesDone);

    /// <summary>"what: reason" per failure, as a snapshot.</summary>
    public IReadOnlyList<string> Errors { get { lock (_errors) return _errors.ToArray(); } }

    /// <summary>Records a failure; the totals stay, so a failed file stays visible.</summary>
    public void Fail(string what, Exception ex)
    {
        lock (_errors) _errors.Add($"{what}: {FailureText.Of(ex)}");
    }

    /// <summary>Bytes already here from an earlier run leave this run's total.</summary>
    public void ReduceTotalBytes(long n) => Interlocked.Add(ref _totalBytes, -n);

    public Attempt NewAttempt() => new(this);

    /// <summary>
    /// Runs body up to tries times; before each retry the attempt's bytes come off and a short
    /// wait (250 ms, then 500 ms, …) passes. A cancel of ct ends it at once; the last failure is
    /// rethrown with its bytes still on the attempt.
    /// </summary>
    public static async Task WithRetry(Attempt attempt, Func<Attempt, Task> body, int tries, CancellationToken ct)
    {
        for (int number = 1; ; number++)
        {
            try
            {
                await body(attempt);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (number < tries)
            {
                Diagnostics.Log("transfer", $"retry {number}", ex);
                attempt.Rollback();
                await Task.Delay(TimeSpan.FromMilliseconds(250 * number), ct);
            }
        }
    }

    /// <summary>One try's share of the ledger. Whatever it added comes off again with Rollback,
    /// which may be called any number of times.</summary>
    public sealed class Attempt
    {
        private readonly TransferStats _stats;
        private long _bytes;
        private int _files;

        internal Attempt(TransferStats stats) { _stats = stats; }

        public void AddBytes(long n)
        {
            Interlocked.Add(ref _bytes, n);
            Interlocked.Add(ref _stats._bytesDone, n);
        }

        public void AddFile()
        {
            Interlocked.Increment(ref _files);
            Interlocked.Increment(ref _stats._filesDone);
        }

        /// <summary>Takes one file of this size back off, for an entry the peer refused.</summary>
        public void RemoveFile(long size)
        {
            AddBytes(-size);
            Interlocked.Decrement(ref _files);
            Interlocked.Decrement(ref _stats._filesDone);
        }

        public void Rollback()
        {
            Interlocked.Add(ref _stats._bytesDone, -Interlocked.Exchange(ref _bytes, 0));
            Interlocked.Add(ref _stats._filesDone, -Interlocked.Exchange(ref _files, 0));
        }
    }
}
