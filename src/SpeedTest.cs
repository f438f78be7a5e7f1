using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FastShare;

/// <summary>
/// Speed test helpers: download and upload rates, ping idle and loaded, across
/// several connection counts, so the curve of “more connections, more speed”
/// shows more than a single headline number.
///
/// The server half serves the /api/speed/down, /api/speed/up and /api/speed/result
/// endpoints.
///
/// Download rates leave out the first second of every measurement (TCP slow start).
/// </summary>
public static class SpeedTest
{
    /// <summary>Seconds each download stream keeps pulling.</summary>
    public const int PhaseSeconds = 8;

    public static void MapEndpoints(WebApplication app, Action<string> report)
    {
        app.MapGet("/api/speed/down", async (HttpContext context, int? seconds) =>
        {
            // A missing seconds value means PhaseSeconds, and any other value is held to 1 through
            // MaxSeconds, so 0 gives 1 second and 60 gives 20.
            var limit = TimeSpan.FromSeconds(Math.Clamp(seconds ?? PhaseSeconds, 1, MaxSeconds));
            context.Response.ContentType = "application/octet-stream";
            var clock = Stopwatch.StartNew();
            try
            {
                // The clock is checked only between writes, so a response can run past the limit
                // by up to one 1 MiB write. A client that disconnects ends the loop early.
                while (clock.Elapsed < limit && !context.RequestAborted.IsCancellationRequested)
                    await context.Response.Body.WriteAsync(Payload, context.RequestAborted);
            }
            catch (Exception e) when (e is OperationCanceledException or IOException) { }
        });

        app.MapPost("/api/speed/up", async (HttpContext context) =>
        {
            // Drain the body and count it; the content itself is discarded.
            var buffer = new byte[1 << 20];
            long total = 0;
            try
            {
                int read;
                while ((read = await context.Request.Body.ReadAsync(buffer, context.RequestAborted)) > 0)
                    total += read;
            }
            catch (Exception e) when (e is OperationCanceledException or IOException) { }
            // A cancelled or broken upload still returns the bytes counted up to that point.
            return Results.Json(new { bytes = total });
        });

        app.MapPost("/api/speed/result", async (HttpContext context) =>
        {
            // Only requests that carry a session in the request items are reported; the rest get
            // 401.
            if (context.Items["session"] is not SessionStore.Session session) return Results.Unauthorized();
            using var reader = new StreamReader(context.Request.Body);
            var body = await reader.ReadToEndAsync();
            // The reported text keeps only the first 2000 characters.
            if (body.Length > 2000) body = body[..2000];
            report($"{session.DisplayName} measured: {body}");
            return Results.NoContent();
        });
    }

    /// <summary>The payload is random, so nothing in the path can compress it.</summary>
    private static readonly byte[] Payload = RandomNumberGenerator.GetBytes(1 << 20);

    /// <summary>The full curve: what every connection count can do, phone to computer.</summary>
    public static async Task<Result> RunAsync(ApiClient api,
        Action<string>? progress, CancellationToken ct)
    {
        progress?.Invoke("Speed test: measuring ping…");
        var idle = await MedianPingAsync(api, 5, ct);

        // Two passes, so a connection count measured at the start is measured at the
        // end too: the link warms up while the passes run, and averaging both passes
        // evens that out across the counts.
        var order = SweepCounts.Concat(SweepCounts.Reverse()).ToArray();
        // Every count appears twice in order, so each list ends with two samples, one from each
        // pass.
        var samples = SweepCounts.ToDictionary(n => n, _ => new List<double>());

        // Ping goes on while the connections are open, so the loaded ping reflects
        // what a stream trying to start would see while the link is saturated.
        using var loadedPings = new CancellationTokenSource();
        // This is started without awaiting, so it runs alongside the sweep. It swallows its own
        // cancellation, so awaiting it after Cancel yields the median of the samples it gathered.
        var pinging = PingWhileAsync(api, loadedPings.Token);

        for (var i = 0; i < order.Length; i++)
        {
            progress?.Invoke("Speed test: download, " + order[i]
                + " streams (" + (i + 1) + " of " + order.Length + ")…");
            samples[order[i]].Add(await DownloadAsync(api, order[i], ct, SweepSeconds));
        }

        loadedPings.Cancel();
        var loaded = await pinging;

        var sweep = SweepCounts.ToDictionary(n => n, n => samples[n].Average());
        progress?.Invoke("Speed test: download, 1 stream…");
        var down1 = await DownloadAsync(api, 1, ct, SweepSeconds);

        progress?.Invoke("Speed test: upload, 8 streams…");
        var up = await UploadAsync(api, 8, ct);

        // sweep[8] and sweep[16] throw unless SweepCounts keeps both 8 and 16.
        var result = new Result(sweep[8], down1, up, idle, loaded,
            Down16: sweep[16], Sweep: sweep);
        Diagnostics.Log("speedtest", "to " + api.Info.Host + ":" + api.Info.Port + ": " + result.Summary);
        return result;
    }

    /// <summary>The connection counts the sweep measures, in order.</summary>
    public static readonly int[] SweepCounts = [4, 6, 8, 10, 12, 16];

    /// <summary>
    /// Combined download rate of parallel streams, counted from the first byte after
    /// the first second so slow start is left out.
    /// </summary>
    private static async Task<double> DownloadAsync(ApiClient api, int streams, CancellationToken ct, int seconds = PhaseSeconds)
    {
        long total = 0;
        var clock = Stopwatch.StartNew();
        long warm = -1;
        var warmAt = TimeSpan.Zero;
        await Task.WhenAll(Enumerable.Range(0, streams).Select(async _ =>
        {
            await using var stream = await api.SpeedDownAsync(seconds, ct);
            var buffer = new byte[1 << 20];
            int read;
            while ((read = await stream.ReadAsync(buffer, ct)) > 0)
            {
                var now = Interlocked.Add(ref total, read);
                // The plain read of warm skips the exchange once warm is set. The exchange lets
                // only the first stream past one second record the running byte count, and that
                // same stream sets warmAt.
                if (warm < 0 && clock.Elapsed.TotalSeconds >= 1
                    && Interlocked.CompareExchange(ref warm, now, -1) == -1)
                    warmAt = clock.Elapsed;
            }
        }));
        clock.Stop();
        // A transfer shorter than the warm-up window still has to be measured,
        // against its whole duration, no matter how short it was.
        if (warm < 0) return total / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
        // This counts only the bytes and time after the warm point. For example, 30 MB by 1.0 s
        // and 230 MB at 5.0 s give (230 − 30) / 4 = 50 MB a second. Math.Max keeps a zero interval
        // from dividing by zero.
        return (total - warm) / Math.Max((clock.Elapsed - warmAt).TotalSeconds, 0.001);
    }

    private static async Task<double> UploadAsync(ApiClient api, int streams, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        // Upload has no warm-up cut, unlike download. The rate is the sum of what each call
        // returns over the whole wall time, connection setup included.
        var sent = await Task.WhenAll(Enumerable.Range(0, streams)
            .Select(_ => api.SpeedUpAsync(new TimedContent(TimeSpan.FromSeconds(PhaseSeconds)), ct)));
        clock.Stop();
        return sent.Sum() / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
    }

    private static async Task<double> MedianPingAsync(ApiClient api, int count, CancellationToken ct)
    {
        var samples = new List<double>();
        for (var i = 0; i < count; i++)
        {
            // A failed ping is dropped and the loop goes on, but once ct is cancelled the
            // exception propagates.
            try { samples.Add((await api.PingAsync(ct)).Milliseconds); }
            catch (Exception) when (!ct.IsCancellationRequested) { }
            await Task.Delay(200, ct);
        }
        return Median(samples);
    }

    /// <summary>Ping until stopped, keeping the samples that arrived before the stop.</summary>
    private static async Task<double> PingWhileAsync(ApiClient api, CancellationToken stop)
    {
        var samples = new List<double>();
        try
        {
            // The first loaded sample waits 1.5 s into the sweep, after the download streams have
            // started.
            await Task.Delay(1500, stop);
            while (!stop.IsCancellationRequested)
            {
                // A failed loaded ping is dropped. Cancellation from the stop token ends the loop
                // through the outer catch.
                try { samples.Add((await api.PingAsync(stop)).Milliseconds); }
                catch (Exception) when (!stop.IsCancellationRequested) { }
                await Task.Delay(400, stop);
            }
        }
        catch (OperationCanceledException) { }
        return Median(samples);
    }

    private static double Median(List<double> samples)
    {
        if (samples.Count == 0) return 0;
        samples.Sort();
        // An even count takes the upper middle, so 10, 20, 30, 40 gives 30. The caller's list is
        // sorted in place, and an empty list gives 0.
        return samples[samples.Count / 2];
    }

    /// <summary>The /api/speed/down seconds cap; longer requests are clamped to it.</summary>
    private const int MaxSeconds = 20;

    /// <summary>Seconds each download of the sweep runs.</summary>
    private const int SweepSeconds = 5;

    /// <summary>The measured speeds and pings.</summary>
    /// <param name="Down8">Average sustained rate of eight parallel streams over the sweep, in bytes a second.</param>
    /// <param name="Down1">Sustained rate of a single stream, in bytes a second.</param>
    /// <param name="Up8">Sustained upload rate of eight parallel streams, in bytes a second.</param>
    /// <param name="IdlePingMs">Ping with nothing else moving over it.</param>
    /// <param name="LoadedPingMs">Ping while the download streams were running.</param>
    /// <param name="Down16">Average sustained rate of sixteen parallel streams over the sweep, in bytes a second.</param>
    /// <param name="Sweep">Sustained download rate of every connection count the sweep measured, averaged over both passes.</param>
    public sealed record Result(double Down8, double Down1, double Up8,
        double IdlePingMs, double LoadedPingMs, double Down16 = 0, IReadOnlyDictionary<int, double>? Sweep = null)
    {
        /// <summary>Rates and pings as one line.</summary>
        public string Summary => (Sweep is { Count: > 0 } s
            ? "download by streams: " + string.Join(", ",
                s.Select(kv => $"{kv.Key} = {Format.Rate(kv.Value)}"))
                + $" (best {s.MaxBy(kv => kv.Value).Key}), {Format.Rate(Down1)} (1 stream) · "
            : $"download {Format.Rate(Down8)} (8 streams), {Format.Rate(Down16)} (16 streams), {Format.Rate(Down1)} (1 stream) · ")
            + $"upload {Format.Rate(Up8)} (8 streams) · "
            + $"ping {IdlePingMs:0} ms idle, {LoadedPingMs:0} ms loaded";
    }

    private sealed class TimedContent(TimeSpan duration) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => await SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            var clock = Stopwatch.StartNew();
            // Only whole payloads are written, so a body can overrun the duration by up to one 1
            // MiB write.
            while (clock.Elapsed < duration)
                await stream.WriteAsync(Payload, ct);
        }

        /// <summary>
        /// With no known length, HttpClient sends the body chunked.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = 0; return false; }
    }
}
