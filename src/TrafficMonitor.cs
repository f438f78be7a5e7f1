using System.IO;

namespace FastShare;

/// Per-peer in/out totals, summing live bytes as they arrive.
/// The taskbar window sums these to show the machine-wide throughput.
public static class TrafficMonitor
{
    static long _inBytes;
    static long _outBytes;

    /// <summary>
    /// Interlocked.Read keeps a 32-bit process from reading a half-written 64-bit total. These two
    /// totals sit outside Gate and are never reset.
    /// </summary>
    public static long TotalBytes(TransferDirection direction)
        => Interlocked.Read(ref direction == TransferDirection.Download ? ref _inBytes : ref _outBytes);

    public sealed record NoSpaceNotice(string Key, string PeerName, TransferDirection Direction, long Need, long Free);

    static readonly Lock Gate = new();

    // One live transfer per peer per direction.
    static readonly Dictionary<string, PeerFlow> Flows = new();
    static readonly Dictionary<string, DateTime> Stopped = new();
    static readonly List<NoSpaceNotice> NoSpace = [];

    /// <summary>
    /// PeerOf splits at the first colon, so a peer key may itself contain colons.
    /// </summary>
    private static string KeyOf(string peerKey, TransferDirection direction)
        => $"{direction}:{peerKey}";

    // Recorded the instant a transfer waits its turn, so the sender can say
    // "Waiting" instead of going quiet.
    public sealed record QueuedFlow(string Key, string PeerName, TransferDirection Direction,
        int Position, DateTime SinceUtc, string? Stage = null);
    static readonly Dictionary<string, QueuedFlow> QueuedFlows = new();

    public static void Queue(string peerKey, string peerName, TransferDirection direction, int position)
    {
        lock (Gate)
        {
            var key = KeyOf(peerKey, direction);
            // Requeuing keeps the first SinceUtc, so the wait is counted from when it began, and
            // it clears any stage.
            QueuedFlows[key] = QueuedFlows.TryGetValue(key, out var old)
                ? old with { Position = position, PeerName = peerName, Stage = null }
                : new QueuedFlow(key, peerName, direction, position, DateTime.UtcNow);
        }
    }

    public static void Unqueue(string peerKey, TransferDirection direction)
    {
        lock (Gate) QueuedFlows.Remove(KeyOf(peerKey, direction));
    }

    /// A named stage ahead of the transfer itself. A null or empty name
    /// finishes the stage; "nospace" is reported as a notice rather than
    /// held as a stage.
    public static void Prepare(string peerKey, string peerName,
        TransferDirection direction, string? stage, long need = 0, long free = 0)
    {
        lock (Gate)
        {
            var key = KeyOf(peerKey, direction);
            // A flow that is running and not yet completed wins, so a late stage report cannot
            // cover a transfer already under way.
            if (Flows.TryGetValue(key, out var already) && !already.Completed)
                return;

            if (string.IsNullOrWhiteSpace(stage))
            {
                QueuedFlows.Remove(key);
                return;
            }
            if (stage == "nospace")
            {
                QueuedFlows.Remove(key);
                NoSpace.Add(new NoSpaceNotice(key, peerName, direction, need, free));
                return;
            }
            // A stage drops the queue position to 0 but keeps the original SinceUtc.
            QueuedFlows[key] = QueuedFlows.TryGetValue(key, out var old)
                ? old with { Position = 0, PeerName = peerName, Stage = stage }
                : new QueuedFlow(key, peerName, direction, 0, DateTime.UtcNow, stage);
        }
    }

    public static List<NoSpaceNotice> DrainNoSpace()
    {
        lock (Gate)
        {
            // Copying and clearing under one lock hands each notice to exactly one caller.
            var drained = NoSpace.ToList();
            NoSpace.Clear();
            return drained;
        }
    }

    public static List<QueuedFlow> Queued()
    {
        lock (Gate) return QueuedFlows.Values.ToList();
    }

    /// Totals for the upcoming transfer, taken from the manifest.
    /// Called once per peer per direction, per manifest we build or
    /// receive.
    public static void Announce(string peerKey, string peerName, TransferDirection direction,
        long totalBytes, int totalFiles, string? peerDrive = null)
    {
        lock (Gate)
        {
            var key = KeyOf(peerKey, direction);
            var flow = new PeerFlow { Key = key, PeerName = peerName, Direction = direction,
                Total = totalBytes, TotalFiles = totalFiles, PeerDrive = peerDrive, Announced = true };
            // This replaces any earlier flow for the key, including a completed one still waiting
            // for its sweep, so counts restart from zero.
            Flows[key] = flow;
            // A fresh manifest is a fresh attempt: its bytes must not be
            // dropped as late ones from a stopped attempt.
            Stopped.Remove(key);
            QueuedFlows.Remove(key);
        }
    }

    /// Mark a peer's flow ended once their transfer ends, with how it stopped:
    /// null means it finished.
    public static void Complete(string peerKey, TransferDirection direction,
        string? stopped = null, string? problem = null)
    {
        lock (Gate)
        {
            var key = KeyOf(peerKey, direction);
            // Keep the row until the next sweep, so it can report how it ended.
            if (Flows.TryGetValue(key, out var flow))
            {
                // Once completed, the next Sweep removes it whatever the idle time.
                flow.Announced = false;
                flow.Completed = true;
                // The first reason recorded stands; later calls cannot overwrite it.
                flow.Stopped ??= stopped;
                flow.Problem ??= problem;
            }
        }
    }

    /// Take down both of a peer's flows and its queue entries at once.
    /// Ending only one would leave the other running with nothing left
    /// to end it.
    public static void Interrupt(string peerKey, string reason)
    {
        lock (Gate)
        {
            QueuedFlows.Remove(KeyOf(peerKey, TransferDirection.Download));
            QueuedFlows.Remove(KeyOf(peerKey, TransferDirection.Upload));
            foreach (var dir in new[] { TransferDirection.Download, TransferDirection.Upload })
            {
                var key = KeyOf(peerKey, dir);
                // A flow that has already ended keeps the outcome it recorded.
                if (!Flows.TryGetValue(key, out var flow) || flow.Completed) continue;
                flow.Announced = false;
                flow.Completed = true;
                flow.Stopped ??= reason;
            }
        }
    }

    /// Held for the length of one full-file check. Nothing arrives
    /// during it, by design, so the sweep must not time the flow out
    /// while it runs.
    /// Disposable so the end cannot be forgotten on an early exit.
    public static IDisposable BeginCheck(string peerKey)
    {
        var held = new List<PeerFlow>();
        lock (Gate)
        {
            foreach (var dir in new[] { TransferDirection.Download, TransferDirection.Upload })
            {
                // Only announced flows are held, because flows that were never announced time out
                // on the idle cutoff alone.
                if (!Flows.TryGetValue(KeyOf(peerKey, dir), out var flow) || !flow.Announced) continue;
                flow.ChecksInFlight++;
                flow.Checking = true;
                flow.LastUtc = DateTime.UtcNow;
                held.Add(flow);
            }
        }
        return new CheckHandle(held);
    }

    private sealed class CheckHandle(List<PeerFlow> flows) : IDisposable
    {
        int _done;

        public void Dispose()
        {
            // The exchange makes a second Dispose a no-op, so a count is never taken off twice.
            if (Interlocked.Exchange(ref _done, 1) == 1) return;
            lock (TrafficMonitor.Gate)
                foreach (var flow in flows)
                {
                    // Floored at zero so the count never goes negative.
                    flow.ChecksInFlight = Math.Max(0, flow.ChecksInFlight - 1);
                    flow.Checking = flow.ChecksInFlight > 0;
                    // The 90-second quiet limit then counts from the end of the check, not from
                    // its start.
                    flow.LastUtc = DateTime.UtcNow;
                }
        }
    }

    /// Take one flow down the moment its task stops. Records how it
    /// stopped only when nothing had already said why. For 15 seconds
    /// after, late bytes from abandoned workers must not resurrect the row.
    public static void Stop(string key, string reason)
    {
        lock (Gate)
        {
            if (!Flows.TryGetValue(key, out var flow)) return;
            flow.Announced = false;
            flow.Completed = true;
            flow.Stopped ??= reason;
            // Late bytes from a worker the cancel just woke are the
            // abandoned attempt still draining; nothing is open against
            // this flow to suppress them otherwise.
            Stopped[key] = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        }
    }

    /// <summary>
    /// For example, "Download:abc:1" gives "abc:1".
    /// </summary>
    public static string PeerOf(string key) => key[(key.IndexOf(':') + 1)..];

    /// Count bytes for a peer's flow, and a file as done once all its
    /// bytes have arrived.
    public static void Add(string peerKey, string peerName, TransferDirection direction,
        string path, long fileLength, long bytes)
    {
        // A completed empty file carries a path and nothing else.
        bool completedEmpty = bytes == 0 && fileLength == 0 && !string.IsNullOrEmpty(path);
        // Zero-byte calls that are not a finished empty file, and negative counts, change nothing.
        if (bytes <= 0 && !completedEmpty) return;

        // The global total is added before the lock, so it includes bytes that are then dropped
        // inside the 15-second window.
        if (direction == TransferDirection.Download)
            Interlocked.Add(ref _inBytes, bytes);
        else
            Interlocked.Add(ref _outBytes, bytes);

        string? donePath = null;
        long doneLength = 0;
        lock (Gate)
        {
            var key = KeyOf(peerKey, direction);
            if (!Flows.TryGetValue(key, out var flow))
            {
                // Recently ended, and these are late bytes from an
                // abandoned worker: drop them rather than reopen the
                // flow indefinitely.
                if (Stopped.TryGetValue(key, out var until) && DateTime.UtcNow < until) return;
                // Bytes with no Announce open an unannounced flow with no totals, which Sweep
                // removes by the idle cutoff.
                flow = new PeerFlow { Key = key, PeerName = peerName, Direction = direction };
                Flows[key] = flow;
            }

            flow.LastUtc = DateTime.UtcNow;
            flow.Bytes += bytes;
            if (!string.IsNullOrEmpty(path))
            {
                var slash = path.LastIndexOf('/');
                // For example, "a/b/c.txt" records folder "a/b". A name with no slash, or with
                // only a leading one, records "" as the root.
                flow.Folders.Add(slash <= 0 ? "" : path[..slash]);

                flow.Partial.TryGetValue(path, out var received);
                received += bytes;
                // For example, a 1000-byte file sent as 600 and then 400 completes on the second
                // call. With fileLength 0 and bytes above zero, the file never completes.
                if (completedEmpty || (fileLength > 0 && received >= fileLength))
                {
                    flow.Partial.Remove(path);
                    flow.Files++;
                    // The cap bounds memory on huge transfers. Files keeps counting past it.
                    if (flow.Names.Count < PeerFlow.MaxNames)
                        flow.Names.Add(path);
                    // Logged after the lock is released.
                    donePath = path;
                    doneLength = fileLength;
                }
                else
                {
                    flow.Partial[path] = received;
                }
            }
        }

        // Logging runs outside Gate so it never holds up other flows.
        if (donePath != null)
            ActivityLog.File(direction, donePath, doneLength, 0, peerName);
    }

    private static FlowSnapshot Snapshot(PeerFlow flow)
        => Snapshot(flow, withNames: true);

    /// Without names the pane's polling cadence never copies the lists.
    private static FlowSnapshot Snapshot(PeerFlow flow, bool withNames)
        => new(flow.Key, flow.PeerName, flow.Direction,
               flow.StartedUtc, Math.Max((flow.LastUtc - flow.StartedUtc).TotalSeconds, 0.001),
               flow.Bytes, flow.Files, flow.Folders.Count,
               flow.Total, flow.TotalFiles,
               withNames ? flow.Names.ToList() : [],
               withNames ? flow.Folders.ToList() : [],
               flow.PeerDrive, flow.Stopped, flow.Problem, flow.Checking);

    public static List<FlowSnapshot> Active()
    {
        lock (Gate)
            // A cheap pass for the detail pane's fast cadence: the list
            // was being allocated and then thrown away every half
            // second, which at many flows is real GC pressure for
            // nothing. The full lists ride in for the chosen flow via
            // Find.
            return Flows.Values.Select(f => Snapshot(f, withNames: false)).ToList();
    }

    public static FlowSnapshot? Find(string key)
    {
        lock (Gate)
            return Flows.TryGetValue(key, out var flow) ? Snapshot(flow, withNames: true) : null;
    }

    /// Sweep a transfer that has ended or gone quiet for a while.
    public static List<FlowSnapshot> Sweep(TimeSpan idle)
    {
        var now = DateTime.UtcNow;
        var cutoff = now - idle;
        var expired = new List<FlowSnapshot>();

        lock (Gate)
        {
            // The loop works on a copy because it removes from Flows as it goes.
            foreach (var flow in Flows.Values.ToList())
            {
                bool stale;
                if (flow.Completed)
                {
                    stale = true;
                }
                else if (flow.Announced)
                {
                    // A pass still hashing or waiting on its gate has
                    // nothing arriving by design; do not time it out.
                    stale = flow.ChecksInFlight == 0 && now - flow.LastUtc > TimeSpan.FromSeconds(90);
                    // Nothing arrived and no error said why: say what
                    // actually happened.
                    if (stale && !flow.AllArrived)
                        flow.Stopped ??= "Nothing arrived for 90 seconds";
                }
                else stale = flow.LastUtc <= cutoff;

                if (stale)
                {
                    Flows.Remove(flow.Key);
                    // No lifecycle entry here: a sweep is the monitor's
                    // own row management, not a transfer event.
                    expired.Add(Snapshot(flow));
                }
            }
        }
        return expired;
    }

    /// Everything at once, for leaving: waiting out a sweep is not
    /// available then.
    public static List<FlowSnapshot> Drain()
    {
        lock (Gate)
        {
            // Unlike Stop, this sets no late-byte window.
            var all = Flows.Values.Select(Snapshot).ToList();
            Flows.Clear();
            return all;
        }
    }
}
