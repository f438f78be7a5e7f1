namespace FastShare;

/// <summary>
/// Gives up on work that stops moving: when nothing pets it for the idle time, the work's token
/// is cancelled and the stall surfaces as a TimeoutException, so callers retry it instead of
/// taking it for the user's stop. A cancel of the outer token stays a cancellation.
/// </summary>
public sealed class Watchdog : IDisposable
{
    /// <summary>Below the host's 90-second "nothing arrived" sweep.</summary>
    public static TimeSpan DefaultIdle { get; } = TimeSpan.FromSeconds(60);

    private readonly CancellationToken _outer;
    private readonly TimeSpan _idle;
    private readonly CancellationTokenSource _cts;

    public Watchdog(CancellationToken outer, TimeSpan idle)
    {
        _outer = outer;
        _idle = idle;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        _cts.CancelAfter(idle);
    }

    /// <summary>Something moved: the idle clock starts over.</summary>
    public void Pet()
    {
        try { _cts.CancelAfter(_idle); }
        catch (ObjectDisposedException) { /* the work is over */ }
    }

    public async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> work)
    {
        try { return await work(_cts.Token); }
        catch (Exception ex) when (_cts.IsCancellationRequested && !_outer.IsCancellationRequested)
        {
            throw new TimeoutException($"Nothing moved for {_idle.TotalSeconds:0} s.", ex);
        }
    }

    public Task RunAsync(Func<CancellationToken, Task> work) =>
        RunAsync(async token => { await work(token); return true; });

    public void Dispose() => _cts.Dispose();
}
