namespace FastShare;

/// Where a transfer's time actually goes, in four buckets, so a
/// slow pair can say why: a slow receive could be a slow link or a
/// slow disk, and only these numbers tell them apart.
public static class WaitTimer
{
    /// <summary>
    /// Raw Stopwatch ticks, summed across every transfer in the process.
    /// </summary>
    static long _recvNet, _recvDisk, _sendDisk, _sendNet;

    public static long Now => Stopwatch.GetTimestamp();

    /// <summary>
    /// since must be a Now value taken just before the wait being timed.
    /// </summary>
    public static void RecvNet (long since) => Interlocked.Add(ref _recvNet,  Now - since);
    public static void RecvDisk(long since) => Interlocked.Add(ref _recvDisk, Now - since);
    public static void SendDisk(long since) => Interlocked.Add(ref _sendDisk, Now - since);
    public static void SendNet (long since) => Interlocked.Add(ref _sendNet,  Now - since);

    internal static double Seconds(ref long t) =>
        (double)Interlocked.Exchange(ref t, 0) / Stopwatch.Frequency;

    /// Zeroes as it reads, so a transfer that fails partway out
    /// can still be charged for what it managed, and a retry starts
    /// clean rather than folding a prior attempt's waits into its own.
    public static (double RecvNet, double RecvDisk, double SendDisk, double SendNet) Take() =>
        (Seconds(ref _recvNet), Seconds(ref _recvDisk),
         Seconds(ref _sendDisk), Seconds(ref _sendNet));
}
