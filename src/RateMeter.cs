namespace FastShare;

/// <summary>
/// Bytes per second, from a running total sampled once a tick. Read from worker threads too, so
/// the rate is the one value others see.
/// </summary>
public sealed class RateMeter
{
    private long _lastBytes = -1;
    private DateTime _lastUtc;

    public double BytesPerSecond { get; private set; }

    /// <summary>Takes the running total; a total that went down (a rolled-back attempt, or a new
    /// transfer) counts as nothing moved.</summary>
    public void Sample(long totalBytes)
    {
        var now = DateTime.UtcNow;
        var seconds = (now - _lastUtc).TotalSeconds;
        if (_lastBytes >= 0 && seconds > 0)
            BytesPerSecond = Math.Max(0, totalBytes - _lastBytes) / seconds;
        _lastBytes = totalBytes;
        _lastUtc = now;
    }

    /// <summary>Starts over: the next sample only sets where counting begins.</summary>
    public void Reset()
    {
        _lastBytes = -1;
        BytesPerSecond = 0;
    }
}
