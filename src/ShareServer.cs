using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace FastShare;

/// <summary>
/// Turns the app's state into a running web server and back. One instance per app; its
/// share set is swapped live by <see cref="UpdateShares"/> without restarting.
/// </summary>
public sealed class ShareServer
{
    private WebApplication? _app;

    public bool IsRunning => _app is not null;

    // Two things drive the HTTP interface while sharing. `_shares` is the root this
    // launch serves; `SharesSource`, when set, is asked on each request instead - a
    // hosting channel serves the set it is handed rather than one of its own.
    public ShareSet Shares => _shares;

    /// <summary>The tunnels of signed-in devices, one per peer.</summary>
    public TunnelRegistry Tunnels { get; } = new TunnelRegistry();

    public ShareServer() : this(new SessionStore(), owns: true) { }

    /// <summary>
    /// With owns false, StartAsync installs no share or code delegates, and StopAsync revokes no
    /// sessions and drops no tunnels; the hosting channel keeps those.
    /// </summary>
    private ShareServer(SessionStore sessions, bool owns)
    {
        Sessions = sessions;
        OwnsSessions = owns;
        // A peer's tunnel goes when its session ends; a share-back session leaves it in place.
        if (!owns) return;
        // Only the owning instance subscribes. A share-back (reverse) session ending leaves the
        // peer's tunnel as it is.
        Sessions.SessionEnded += session =>
        {
            if (!session.IsReverse) Tunnels.Drop(session.PeerId);
        };
    }

    /// <summary>
    /// Starts as an empty set, so CurrentShares never yields null before the first start or after a
    /// stop.
    /// </summary>
    private volatile ShareSet _shares = new(Array.Empty<string>(), null);
    private string _releasePath = "";
    public SessionStore Sessions { get; }
    public bool OwnsSessions { get; }

    // Whether peers may write diagnostic records to this machine.
    public volatile bool DiagnosticsEnabled;
    /// <summary>
    /// Init-only: fixed for the instance's lifetime. When set, it overrides `_shares` for every
    /// request.
    /// </summary>
    public Func<ShareSet>? SharesSource { get; init; }

    /// <summary>Whether serving sharing's HTTP interface while running on loopback alone, without claiming its port on the LAN or advertising itself.</summary>
    public bool IsLoopbackOnly { get; private set; }

    private Mutex? _sharingMarker;

    /// <summary>Whether this process is sharing over the LAN.</summary>
    public bool IsSharing => _app is not null && !IsLoopbackOnly;

    public ConnectionInfo? Info { get; private set; }
    public string? Code { get; private set; }

    public event Action<string>? SpeedTestReported;

    /// <param name="loopbackOnly">
    /// Serve sharing's HTTP interface on loopback alone, without claiming its port on the LAN or
    /// advertising this machine as a share: just enough reachability for opening files' locations
    /// via the FastShare context menu, without being shared at all.
    /// </param>
    public async Task StartAsync(AppConfig config, bool loopbackOnly = false)
    {
        // A second start while running changes nothing, not even IsLoopbackOnly.
        if (_app is not null) return;
        IsLoopbackOnly = loopbackOnly;

        // Generated once and then persisted by the Save below, so the token survives restarts.
        if (string.IsNullOrEmpty(config.Token)) config.Token = AppConfig.NewToken();

        // LoadOrCreate may replace the password when it makes a new certificate. It is written
        // back so the Save below keeps it together with that certificate.
        string certPassword = config.CertPassword;
        var certificate = CertStore.LoadOrCreate(AppConfig.CertPath, ref certPassword);
        config.CertPassword = certPassword;
        // Sharing binds the wildcard, so the address other machines should be given has to be known explicitly, and persisted with the
        // rest of the config, or the share code that was just printed could point at a different place than the one that is serving it.
        // A loopback-only server never binds that wildcard, so address discovery is skipped outright.
        if (!loopbackOnly) config.PublicHost = await DetectPublicHostAsync(config.PublicAddressUrl) ?? config.PublicHost;
        config.Save();

        var shares = new ShareSet(config.Folders, config.FolderRules);

        // CreateSlimBuilder, not CreateBuilder: the full builder registers costly defaults this server does not need.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory
        });
        // Console logging writes to stdout, and a GUI app whose host console vanishes blocks the main thread on that write until the app exits.
        builder.Logging.ClearProviders();

        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.AllowSynchronousIO = false;
            kestrel.AddServerHeader = false;
            // No overall cap and no minimum data rate, so multi-gigabyte uploads and stalled peers
            // are not cut off by Kestrel. The middleware below restores a cap only for the
            // unauthenticated routes.
            kestrel.Limits.MaxRequestBodySize = null;
            kestrel.Limits.MinRequestBodyDataRate = null;
            // Loopback takes a fresh ephemeral port and advertises nothing, since sharing is restricted to it.
            kestrel.Listen(loopbackOnly ? IPAddress.Loopback : IPAddress.Any, loopbackOnly ? 0 : config.Port,
                listen =>
                {
                    listen.Protocols = HttpProtocols.Http1;
                    listen.UseHttps(certificate);
                });
        });

        var app = builder.Build();

        // Sharing only: claim the shared name, then wait up to ten seconds for a previous instance to let go of the port.
        if (!loopbackOnly)
        {
            // Created unowned: the named object's existence is the marker, and it lasts until
            // StopAsync disposes it. "Local\\" limits it to the current logon session.
            _sharingMarker ??= new Mutex(false, Updater.SharingMutexName);
            // At most 40 probes 250 ms apart, 10 s in all. If the port is still taken after that,
            // startup carries on and the bind in app.StartAsync fails.
            for (int waited = 0; waited < 40 && !PortIsFree(config.Port); waited++) await Task.Delay(250);
        }

        app.UseWebSockets();

        // Registered ahead of every Map call, so it runs for every request. Paths are lowercased
        // first, so "/API/File" meets the same rules as "/api/file". All tests are prefix matches.
        app.Use(async (context, next) =>
        {
            // Session, ping and update requests need no sign-in, and their bodies stay small.
            string guardedPath = context.Request.Path.Value?.ToLowerInvariant() ?? "";
            // These prefixes are answered without a bearer token, so every endpoint under them
            // checks sign-in itself where it needs it.
            if (guardedPath.StartsWith("/api/session", StringComparison.Ordinal)
                || guardedPath.StartsWith("/api/ping", StringComparison.Ordinal)
                || guardedPath.StartsWith("/api/update", StringComparison.Ordinal))
            {
                // The limit can no longer be changed once the body has started being read, so the
                // feature is checked first. 65,536 bytes is 64 KiB. It replaces the unlimited
                // server default for these unauthenticated routes only.
                var bodySize = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
                if (bodySize is not null && !bodySize.IsReadOnly)
                    bodySize.MaxRequestBodySize = 65_536;
                await next();
                return;
            }

            string header = context.Request.Headers.Authorization.ToString();
            string supplied = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : "";
            var session = Sessions.Lookup(supplied);
            if (session is null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            // Watching is a plain GET that stays open until something changes, so it needs nothing copied out of, ahead of or into the request.
            // Letting it fall straight through is what keeps a change arriving the instant it happens.
            if (guardedPath.StartsWith("/api/watch", StringComparison.Ordinal))
            {
                context.Items["session"] = session;
                await next();
                return;
            }

            var rights = session.Permissions;
            // The first matching prefix decides. "/api/upload" covers begin, chunk, commit, abort
            // and bundle alike. Any path not listed here, such as list, manifest, drive, tunnel,
            // diag, activity and resume, needs only a valid session.
            bool allowed = guardedPath.StartsWith("/api/file", StringComparison.Ordinal)
                        || guardedPath.StartsWith("/api/bundle", StringComparison.Ordinal)
                        || guardedPath.StartsWith("/api/hash", StringComparison.Ordinal) ? rights.Download
                        : guardedPath.StartsWith("/api/upload", StringComparison.Ordinal) ? rights.Send
                        : guardedPath.StartsWith("/api/delete", StringComparison.Ordinal) ? rights.Delete
                        : guardedPath.StartsWith("/api/create", StringComparison.Ordinal)
                          || guardedPath.StartsWith("/api/rename", StringComparison.Ordinal)
                          || guardedPath.StartsWith("/api/transplant", StringComparison.Ordinal) ? rights.Modify : true;
            if (!allowed)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            // Cooperative cancel is refused here too, not only by the client: a
            // peer that ignores the flag must also get nothing - the same rule as
            // the client's own enforcement.
            if (Sessions.RefusesTransfers(session.PeerId) &&
                (guardedPath.StartsWith("/api/file", StringComparison.Ordinal)
                 || guardedPath.StartsWith("/api/bundle", StringComparison.Ordinal)
                 || guardedPath.StartsWith("/api/upload/begin", StringComparison.Ordinal)
                 || guardedPath.StartsWith("/api/upload/bundle", StringComparison.Ordinal)
                 || guardedPath.StartsWith("/api/upload/commit", StringComparison.Ordinal)))
            {
                // The header lets the client tell a cooperative cancel apart from any other 409.
                // Abort and chunk are not in the refused list above.
                context.Response.StatusCode = StatusCodes.Status409Conflict;
                context.Response.Headers["X-FastShare-Cancelled"] = "1";
                return;
            }

            // Endpoints learn the caller only from this item; the exempt branch above never sets
            // it.
            context.Items["session"] = session;
            await next();
        });

        if (OwnsSessions)
        {
            // Reads the field each time it is called, so a later UpdateShares is reflected without
            // reinstalling this.
            Sessions.AvailableShares = () => _shares.Names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        _releasePath = config.ReleasePath;
        MapUpdateEndpoints(app, () => _releasePath);
        MapTunnelEndpoint(app, Tunnels);
        MapDiagnosticsEndpoint(app, () => DiagnosticsEnabled);
        SpeedTest.MapEndpoints(app, text =>
        {
            Diagnostics.Log("speedtest", text);
            SpeedTestReported?.Invoke(text);
        });
        // Passed as a method group, so SharesSource is consulted per request rather than once at
        // mapping.
        MapSessionEndpoints(app, Sessions, CurrentShares, config.PeerId, CertStore.Fingerprint(certificate));
        MapEndpoints(app, CurrentShares);

        // The share set is installed before the listener starts, so the first request already sees
        // it. `_app` is set only after StartAsync succeeds, so a failed bind leaves IsRunning
        // false and a later call is not turned away by the guard at the top; the unstarted app and
        // the sharing marker are let go then.
        _shares = shares;
        try { await app.StartAsync(); }
        catch { await app.DisposeAsync(); _sharingMarker?.Dispose(); _sharingMarker = null; throw; }
        _app = app;

        // The loopback port is ephemeral, so it is read back from Kestrel. If that fails, it falls
        // back to the configured port.
        if (loopbackOnly)
        {
            // Loopback-only: the listener's own address and bound port, and no share code.
            Info = new ConnectionInfo("127.0.0.1", BoundPort(app) ?? config.Port, config.Token, CertStore.Fingerprint(certificate), Environment.MachineName);
            Code = null;
        }
        else
        {
            // A saved address applies from the first run, so the code is right before anyone needs it: nothing has to connect or sign in to put a real address in it.
            string host = !string.IsNullOrWhiteSpace(config.PublicHostOverride) ? config.PublicHostOverride.Trim() : config.PublicHost ?? "0.0.0.0";
            Info = new ConnectionInfo(host, config.Port, config.Token, CertStore.Fingerprint(certificate), Environment.MachineName);
            Code = ShortCode.Build(host, config.Port, config.CodeSecret);

            if (OwnsSessions)
            {
                // Sign-ins are checked against the current secret and the current code.
                // Both are read at sign-in time, so a Recode or a changed secret applies to the
                // next sign-in without restarting.
                Sessions.CodeSecret = () => config.CodeSecret;
                Sessions.CurrentCode = () => Code;
            }
        }
    }

    /// <summary>Rebuilds the share code under a changed secret, for the address already in use.</summary>
    public void Recode(AppConfig config)
    {
        // Does nothing when stopped or loopback-only. Host and port stay as they were; only the
        // secret changes the code.
        if (Info is null || IsLoopbackOnly) return;
        Code = ShortCode.Build(Info.Host, Info.Port, config.CodeSecret);
    }

    /// <summary>
    /// Whether nothing is listening on <paramref name="port"/> right now, tested by binding it briefly.
    /// </summary>
    private static bool PortIsFree(int port)
    {
        // Binds the same wildcard address the sharing listener uses. Any failure counts as "in
        // use".
        try
        {
            var probe = new TcpListener(IPAddress.Any, port);
            probe.Start();
            probe.Stop();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The TCP port <paramref name="app"/>'s ephemeral loopback listener actually bound, from Kestrel's bound addresses (e.g. <c>https://127.0.0.1:49212</c>).</summary>
    private static int? BoundPort(WebApplication app)
    {
        // Only the first bound address is read, because the loopback listener binds exactly one.
        // Returns null if none can be parsed.
        var address = app.Services.GetService<Microsoft.AspNetCore.Hosting.Server.IServer>()?
            .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()?.Addresses.FirstOrDefault();
        return address is not null && Uri.TryCreate(address, UriKind.Absolute, out var uri) ? uri.Port : null;
    }

    /// <summary>Swaps the topmost folder names while the server keeps running. Anything
    /// removed that is currently open in Explorer simply stops resolving.</summary>
    public void UpdateShares(IEnumerable<string> folders, IEnumerable<FolderRule>? rules = null)
    {
        // One reference write on a volatile field. Requests already holding the old set finish
        // with it, and new requests get the new one.
        _shares = new ShareSet(folders, rules);
        // Whoever is waiting on /api/watch is told now, so what they are looking at
        // stops describing what they could read.
        foreach (var session in Sessions.Active)
            session.NotifyChanged();
    }

    /// <summary>
    /// Stops the HTTP listener, LAN or loopback-only; a no-op while nothing is running.
    /// </summary>
    public async Task StopAsync()
    {
        // State is cleared before anything is awaited, so IsRunning turns false at once and a
        // second concurrent StopAsync returns here.
        if (_app is null) return;
        var app = _app;
        _app = null;
        Info = null;
        Code = null;
        _shares = new ShareSet(Array.Empty<string>(), null);
        IsLoopbackOnly = false;
        // Releasing the marker before the listener closes means the name no longer claims sharing
        // while shutdown is still under way.
        _sharingMarker?.Dispose();
        _sharingMarker = null;
        // Nothing signed in survives this: a grant is the listener's own memory
        // of a decision, and with the listener gone every one of them points at a
        // server nobody is running.
        if (OwnsSessions) Sessions.RevokeAll("shutdown");
        // The tunnels go with it.
        if (OwnsSessions) Tunnels.DropAll();
        // Long-lived connections never complete on their own, so the stop is bounded.
        try { await app.StopAsync(TimeSpan.FromSeconds(3)); } catch { /* best effort */ }
        // Reached even when the bounded stop throws, since that exception is swallowed.
        await app.DisposeAsync();
    }

    /// <summary>
    /// A signed-in device's WebSocket tunnel to this host, at most 16 sockets per peer.
    /// </summary>
    private static void MapTunnelEndpoint(WebApplication app, TunnelRegistry tunnels)
    {
        app.Map("/api/tunnel", async context =>
        {
            // Checks run in this order: not a WebSocket upgrade gives 400, no session gives 401, a
            // full tunnel gives 429.
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
            if (context.Items["session"] is not SessionStore.Session session) { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
            // One person's handful of machines, not an address gone wrong.
            var tunnel = tunnels.GetOrCreate(session.PeerId, session.Username);
            // A peer may hold 16 sockets; the 17th is refused until one closes.
            if (tunnel.SocketCount >= 16) { context.Response.StatusCode = StatusCodes.Status429TooManyRequests; return; }
            // The socket is disposed as soon as AddAsync returns, so the tunnel must be done with
            // it by then.
            using var socket = await context.WebSockets.AcceptWebSocketAsync(new WebSocketAcceptContext
            {
                KeepAliveInterval = TunnelFrames.KeepAliveInterval,
                KeepAliveTimeout = TunnelFrames.KeepAliveTimeout
            });
            // Notify runs only after AddAsync has returned.
            await tunnel.AddAsync(socket, context.RequestAborted);
            tunnels.Notify();
        });
    }

    /// <summary>
    /// Appends a signed-in peer's diagnostic lines to a log of its own under this machine's diag folder,
    /// while diagnostics are turned on here.
    /// </summary>
    private static void MapDiagnosticsEndpoint(WebApplication app, Func<bool> enabled) => app.MapPost("/api/diag", (HttpContext context, List<string> lines) =>
    {
        // Refused unless diagnostics are turned on at this end.
        if (!enabled()) return Results.StatusCode(StatusCodes.Status403Forbidden);
        // The 403 comes before the sign-in check, so with diagnostics off every caller gets 403.
        if (context.Items["session"] is not SessionStore.Session session)
            return Results.Unauthorized();
        try
        {
            // Only letters and digits survive, so a display name cannot put separators or dots
            // into the file name. For example, "Den-PC 2" becomes "DenPC2", and the file becomes
            // "DenPC2-" plus up to eight characters of the peer id plus ".log". An id shorter than
            // eight characters is used whole.
            string label = new(session.DisplayName.Where(char.IsLetterOrDigit).ToArray());
            string folder = Path.Combine(AppConfig.Dir, "diag");
            // The peer's name and the first few characters of the id: enough to tell apart, short enough to read.
            string path = Path.Combine(folder, (label.Length == 0 ? "peer" : label)
                + "-" + session.PeerId[..Math.Min(8, session.PeerId.Length)] + ".log");
            // One static gate for all peers, so the size check, rotation and append are never
            // interleaved.
            lock (DiagGate)
            {
                Directory.CreateDirectory(folder);
                // Beyond 50 MiB (52,428,800 bytes) the log moves to ".old", replacing any earlier
                // one. That leaves at most two files per peer.
                if (File.Exists(path) && new FileInfo(path).Length > 50L * 1024 * 1024)
                    File.Move(path, path + ".old", overwrite: true);
                File.AppendAllLines(path, lines);
            }
            return Results.NoContent();
        }
        catch (Exception ex)
        {
            return Problem(ex);
        }
    });

    private static readonly Lock DiagGate = new();

    /// <summary>The updater's public face: which build is here, and the archive of it. Neither needs a session.</summary>
    private static void MapUpdateEndpoints(WebApplication app, Func<string> releasePath)
    {
        app.MapGet("/api/update/info", () =>
        {
            // 404 both when updates are switched off and when no local build is found, so callers
            // see one answer for "nothing here".
            if (!Updater.UpdatesOffered) return Results.NotFound();
            var build = Updater.LocalBuild(releasePath());
            return build is not null ? Results.Json(build) : Results.NotFound();
        });

        app.MapGet("/api/update/package", (HttpContext context) =>
        {
            // Read once, so the check and the package use the same release folder.
            string folder = releasePath();
            // Both conditions are checked against the folder read once above.
            if (!Updater.UpdatesOffered || Updater.LocalBuild(folder) is null) return Results.NotFound();
            try
            {
                return Results.File(Updater.BuildPackage(folder), "application/zip", "FastShare-update.zip");
            }
            catch
            {
                // An archive that could not be built says "not this one", so the requester falls back to another source.
                return Results.Problem("The update package could not be built.");
            }
        });
    }

    private static void MapSessionEndpoints(WebApplication app, SessionStore sessions,
                                            Func<ShareSet> shares, string hostPeerId, string hostFingerprint)
    {
        // Under the exempt "/api/session" prefix, so it is reachable before sign-in.
        app.MapGet("/api/session/challenge", () => Results.Json(new { nonce = sessions.IssueChallenge() }));

        // Answers anyone; a signed-in peer also learns its access and shares.
        app.MapGet("/api/ping", (HttpContext context) =>
        {
            // The token is read by hand because "/api/ping" is exempt from the middleware and
            // never gets a session item.
            var session = sessions.Lookup(BearerOf(context));
            // A signed-in peer may leave its measured round trip here.
            if (session is not null
                && double.TryParse((string?)context.Request.Query["rtt"],
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double rtt)
                && rtt >= 0 && rtt < 600_000) session.ReportedRttMs = rtt;
            // An unsigned caller gets access null, an empty share list and all flags false. A
            // signed-in peer sees only the shares its grant names, sorted case-insensitively.
            return Results.Json(new
            {
                ok = true,
                name = Environment.MachineName,
                device = AppVersion.Device,
                peerId = hostPeerId,
                // What this host is handing this person: a saved share-back has no live session behind it to ask.
                access = session?.Permissions,
                shares = session is null
                    ? Array.Empty<string>()
                    : shares().Restrict(session.Permissions.Shares).Names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray(),
                shareBack = session is not null && sessions.WantsShareBack(session.PeerId),
                speedTest = session is not null && sessions.WantsSpeedTest(session.PeerId),
                cancel = session is not null && sessions.WantsCancel(session.PeerId),
                // What this build can do, so a peer uses only what is here.
                capabilities = new[] { "upload-part", "bundle-v2", "diag", "speedtest", "hash", "queue", "resume", "space-ask", "hash-gate", "prepare" }
            });
        });

        // Held open until something changes for the session: 410 with the reason
        // when the session is over, 205 when its share set changed.
        app.MapGet("/api/watch", async (HttpContext context) =>
        {
            if (context.Items["session"] is not SessionStore.Session session)
            { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }

            // Any of three events ends the wait: the session ending, a share refresh, or the
            // client going away.
            var changed = new[] { session.Ended.Token, session.Refreshed.Token, context.RequestAborted };
            using var either = CancellationTokenSource.CreateLinkedTokenSource(changed);
            try { await Task.Delay(Timeout.Infinite, either.Token); }
            catch (OperationCanceledException) { /* any of the three below */ }

            // A client that left gets no status at all.
            if (context.RequestAborted.IsCancellationRequested) return;
            // Checked before refresh, so when a session both ended and refreshed, the peer is told
            // it ended.
            if (session.Ended.IsCancellationRequested)
            {
                if (session.EndReason is { } why)
                    context.Response.Headers["X-FastShare-End"] = why;
                context.Response.StatusCode = StatusCodes.Status410Gone;
                return;
            }
            // Tells the peer to reload its view, but the session itself still stands.
            context.Response.StatusCode = StatusCodes.Status205ResetContent;
        });

        // What this peer's process is doing, so the Activity Log can say someone
        // is at work while nothing has crossed the accounting yet.
        app.MapPost("/api/activity", (HttpContext context) =>
        {
            if (context.Items["session"] is not SessionStore.Session session) return Results.Unauthorized();
            // The peer's download is what this host sends, so it is kept under Upload, the key the
            // bytes served to it are counted under; every other action is recorded as a Download.
            string action = context.Request.Query["action"].ToString();
            string phase = context.Request.Query["phase"].ToString();
            var direction = action == "download" ? TransferDirection.Upload : TransferDirection.Download;
            string peerLabel = session.DisplayName;
            if (phase == "queued")
            {
                // Without a position the entry reads as waiting its turn.
                int.TryParse((string?)context.Request.Query["position"], out int position);
                // A missing or unparseable position leaves 0, which Math.Max raises to 1.
                TrafficMonitor.Queue(session.PeerId, peerLabel, direction, Math.Max(1, position));
            }
            else if (phase == "unqueued")
            {
                TrafficMonitor.Unqueue(session.PeerId, direction);
            }
            else if (phase == "prepare")
            {
                // Unparseable numbers are recorded as 0 rather than refused.
                long.TryParse((string?)context.Request.Query["need"], out long need);
                long.TryParse((string?)context.Request.Query["free"], out long free);
                TrafficMonitor.Prepare(session.PeerId, peerLabel, direction,
                    context.Request.Query["stage"].ToString(), need, free);
            }
            else if (phase == "end")
            {
                string result = context.Request.Query["result"].ToString();
                // "partial-3" is logged as "3 failed - …". N0 adds thousands separators in the
                // host's culture. Any result other than "cancelled" or "failed" completes with no
                // note.
                if (result.StartsWith("partial-", StringComparison.Ordinal)
                    && int.TryParse(result.AsSpan("partial-".Length), out int failed))
                    TrafficMonitor.Complete(session.PeerId, direction, null,
                        $"{failed:N0} failed - {peerLabel} has the list (Activity Log, Failed)");
                else
                    TrafficMonitor.Complete(session.PeerId, direction, stopped: result switch
                    {
                        "cancelled" => "Cancelled by " + peerLabel,
                        "failed" => "Stopped early on " + peerLabel + "'s side",
                        _ => null
                    });
            }
            else
            {
                // Any phase not named above, including none, is a progress report. Missing counts
                // are recorded as 0.
                long.TryParse((string?)context.Request.Query["bytes"], out long bytesDone);
                int.TryParse((string?)context.Request.Query["files"], out int filesDone);
                // The volume holding the data on the other end, so the line says which disk the count is on.
                string drive = context.Request.Query["drive"].ToString();
                TrafficMonitor.Announce(session.PeerId, peerLabel, direction, bytesDone, filesDone,
                    string.IsNullOrWhiteSpace(drive) ? null : drive);
            }
            return Results.Ok();
        });

        // Asks the person at the host a question on the peer's behalf: whether to resume an
        // interrupted transfer, or what to do with one that does not fit.
        app.MapPost("/api/resume/ask", (HttpContext context) =>
        {
            if (context.Items["session"] is not SessionStore.Session session) return Results.Unauthorized();
            // Questions are cut to their first 400 characters. A kind other than "space" is
            // treated as "resume".
            const int MaxQuestion = 400;
            string question = context.Request.Query["what"].ToString();
            if (question.Length > MaxQuestion) question = question[..MaxQuestion];
            string kind = context.Request.Query["kind"].ToString() == "space" ? "space" : "resume";
            return Results.Json(new { id = sessions.AskResume(session.PeerId, session.DisplayName, question, kind) });
        });

        // For a transfer that ended without ever learning the host's answer.
        app.MapPost("/api/resume/withdraw", (HttpContext context, string id) =>
        {
            if (context.Items["session"] is not SessionStore.Session) return Results.Unauthorized();
            // A missing id is passed on as an empty string rather than refused.
            sessions.WithdrawResume(id ?? "");
            return Results.Ok();
        });

        app.MapGet("/api/resume/answer", (HttpContext context, string id) =>
        {
            if (context.Items["session"] is not SessionStore.Session)
                return Results.Unauthorized();
            return Results.Json(new { state = sessions.ResumeState(id ?? "") });
        });

        // A peer ending its own session, named by its token.
        app.MapPost("/api/session/leave", (HttpContext context) =>
        {
            // Which way the session ended is carried to the end this lands at, so someone can
            // see whether they have been removed or just left - the two read the same from that end.
            string why = context.Request.Query["why"].ToString() == "left" ? "peer-left" : "peer-closed";
            // Authenticated only by the bearer token it ends. Any "why" other than "left" is
            // recorded as "peer-closed". The reply says whether a session was found.
            return Results.Json(new { ended = sessions.EndByToken(BearerOf(context), why) is not null });
        });

        app.MapPost("/api/session/request", (HttpContext context, SessionRequest request) =>
        {
            string address = context.Connection.RemoteIpAddress?.ToString() ?? "";
            // The peer id must be 1 to 64 characters; names may be absent, and otherwise at most
            // 200 characters.
            if (request.PeerId is not { Length: > 0 and <= 64 }
                || request.Username?.Length > 200 || request.MachineName?.Length > 200)
                return Results.BadRequest();
            // The fingerprint this listener serves is what an unknown device's key is verified against.
            var status = sessions.Request(request, address, out string id,
                sessions.VerifiedKeyOf(request, hostFingerprint));
            return Results.Json(new SessionResponse(status.State, status.Grant, id, status.Reason));
        });

        // Polled by request id alone, with no token, because the requester has none until it is
        // approved.
        app.MapGet("/api/session/status", (string id) =>
        {
            var status = sessions.Poll(id);
            return Results.Json(new SessionResponse(status.State, status.Grant, id, status.Reason));
        });
    }

    /// <summary>
    /// The same parsing as the middleware: a missing header or a scheme other than "Bearer " gives
    /// an empty token.
    /// </summary>
    private static string BearerOf(HttpContext context)
    {
        string header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : "";
    }

    // Who a request's transfers are accounted under. A signed-in peer is counted
    // by identity, so phones that share one router never share one line of the log.
    private static string? PeerNameOf(HttpContext context) =>
        context.Items["session"] is SessionStore.Session session ? session.DisplayName : null;

    /// <summary>
    /// Unsigned callers are keyed by remote address, or by "unknown" when it is not available.
    /// </summary>
    private static string PeerKeyOf(HttpContext context) =>
        context.Items["session"] is SessionStore.Session session
            ? session.PeerId
            : context.Connection.RemoteIpAddress?.ToString() ?? "unknown";

    /// <summary>Who a transfer is attributed to in the log: the signed-in peer's name, "You" for this machine itself,
    /// or else the caller's address.</summary>
    private static string PeerLabelOf(HttpContext context) =>
        PeerNameOf(context) ?? (!IsSelf(context) ? context.Connection.RemoteIpAddress?.ToString() ?? "Someone" : "You");

    /// <summary>Whether a request came from this machine itself rather than from another device.</summary>
    private static bool IsSelf(HttpContext context) =>
        IPAddress.IsLoopback(context.Connection.RemoteIpAddress ?? IPAddress.None)
        && context.Items["session"] is not SessionStore.Session { IsReverse: true };

    /// <summary>
    /// A hosting channel's source always wins over this instance's own set.
    /// </summary>
    private ShareSet CurrentShares() => SharesSource?.Invoke() ?? _shares;

    /// <summary>A server whose listener and updating belong to a hosting channel, answering one host's session
    /// entry point out of that host's own ShareSet instead of the one this class owns.</summary>
    public static ShareServer ForTunnel(SessionStore sessions, Func<ShareSet> shares) =>
        new(sessions, owns: false) { SharesSource = shares };

    /// <summary>Only I/O and access messages reach the peer; anything else is reported generically.</summary>
    private static IResult Problem(Exception ex) => Results.Problem(ex is IOException or UnauthorizedAccessException
        ? ex.Message : "Something went wrong on this end.");

    /// <summary>The set this request may reach: the whole boundary for an unsigned address, or the grant's own
    /// share list for a signed-in session, which can be narrower than it but never wider - so a control that
    /// carries an account and a share can be checked against that share on its own terms.</summary>
    private static ShareSet Visible(HttpContext context, Func<ShareSet> all) =>
        context.Items["session"] is SessionStore.Session session
            ? all().Restrict(session.Permissions.Shares)
            : all();

    /// <summary>
    /// Every route here runs behind the middleware. Visible narrows each request to its grant's
    /// shares before resolving any path.
    /// </summary>
    private static void MapEndpoints(WebApplication app, Func<ShareSet> all)
    {
        app.MapGet("/api/list", (HttpContext context, string? path) =>
        {
            // 404 covers both a path outside the visible set and one that does not exist.
            var children = Listing.Children(Visible(context, all), path);
            return children is null ? Results.NotFound() : Results.Json(children);
        });

        app.MapGet("/api/manifest", (HttpContext context, string? path) =>
        {
            var manifest = Listing.Tree(Visible(context, all), path, FolderOp.Download);
            return manifest is null ? Results.NotFound() : Results.Json(manifest);
        });

        // The source drive's volume label (empty when unlabelled), for peers
        // that account against a storage device.
        app.MapGet("/api/drive", (HttpContext context, string? path) =>
        {
            if (!Visible(context, all).TryResolve(path, out string? full)) return Results.NotFound();
            // DriveDetect's "?" is sent as null. Free space is null whenever it cannot be read.
            string drive = DriveDetect.Label(DriveDetect.ForPath(full));
            long? free = null;
            try { free = DiskSpace.Free(full); } catch { /* unreadable is absent, not an error */ }
            return Results.Json(new { drive = drive == "?" ? null : drive, free });
        });

        // Hashes the given paths in one request (a peer's pre-download move check).
        // Answers come back keyed by path.
        app.MapPost("/api/hash", async (HttpContext context, HashRequest request, CancellationToken ct) =>
        {
            // At most 1000 paths. Duplicates are hashed once.
            if (request.Paths is null || request.Paths.Count > 1000) return Results.BadRequest();
            // A path that does not resolve, is not a file, or is not downloadable comes back as
            // "", so every requested path still gets an answer.
            var view = Visible(context, all);
            using var checking = TrafficMonitor.BeginCheck(PeerKeyOf(context));
            // Concurrent, because up to eight workers write answers at once.
            var hashes = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
            // Up to eight files are hashed at once.
            await Parallel.ForEachAsync(request.Paths.Distinct(), new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct },
                async (remote, token) => hashes[remote] = view.TryResolve(remote, out string? full)
                    && File.Exists(full) && view.Allows(FolderOp.Download, full)
                    ? await Verify.HashGatedAsync(full, token) : "");
            return Results.Json(new { hashes });
        });

        // Served with range support, so an interrupted download can carry on where it stopped.
        app.MapGet("/api/file", (HttpContext context, string? path) =>
        {
            var view = Visible(context, all);
            if (!view.TryResolve(path, out string? full) || !File.Exists(full)) return Results.NotFound();
            if (!view.Allows(FolderOp.Download, full)) return Results.StatusCode(StatusCodes.Status403Forbidden);

            // Probe that the file can actually be opened for reading before committing to a 200: Results.File opens it later, where a failure
            // has nowhere left to go but a generic 500. A lock answers 423, a missing permission 403.
            try
            {
                // Opened with ReadWrite and Delete sharing, so the probe itself never blocks other
                // writers or deleters. It is closed straight away.
                using var probe = new FileStream(full, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
            }
            catch (IOException) { return Results.StatusCode(StatusCodes.Status423Locked); }
            catch (UnauthorizedAccessException) { return Results.StatusCode(StatusCodes.Status403Forbidden); }

            // The full file size, recorded as the total even when a range request sends only part
            // of it.
            long length = 0;
            try { length = new FileInfo(full).Length; } catch { /* the stream still uses Content-Length when available */ }
            // Counted once the response completes, by the length that went out.
            string peerKey = PeerKeyOf(context), peerLabel = PeerLabelOf(context);
            // Requests from this machine itself are served but never counted.
            bool counted = !IsSelf(context);
            string remote = path ?? full;
            context.Response.OnCompleted(() =>
            {
                // For a range request this is the range's length, so resumed downloads are counted
                // only for what was sent again.
                long total = context.Response.ContentLength ?? 0;
                if (counted && total > 0) TrafficMonitor.Add(peerKey, peerLabel, TransferDirection.Upload,
                    remote, length, total);
                return Task.CompletedTask;
            });
            return Results.File(full, "application/octet-stream", enableRangeProcessing: true,
                lastModified: File.GetLastWriteTimeUtc(full));
        });

        // Many files, one request: each file as a header and its bytes, then an end marker.
        app.MapPost("/api/bundle", async (HttpContext context, BundleRequest request, CancellationToken ct) =>
        {
            // The whole request is refused on any unresolvable path or one over 8192 UTF-8 bytes,
            // before a single byte goes out. Paths that are not downloadable are dropped silently.
            if (request.Paths is null || request.Paths.Count == 0) return Results.BadRequest();
            var view = Visible(context, all);
            // Resolved and checked up front, before the first file's bytes go out.
            var resolved = new List<(string Full, string Remote)>(request.Paths.Count);
            foreach (var remote in request.Paths)
            {
                if (!view.TryResolve(remote, out string? full)) return Results.BadRequest();
                if (Encoding.UTF8.GetByteCount(remote) > 8192) return Results.BadRequest();
                if (view.Allows(FolderOp.Download, full)) resolved.Add((full, remote));
            }

            context.Response.ContentType = "application/octet-stream";
            var body = context.Response.Body;
            string peerKey = PeerKeyOf(context), peerLabel = PeerLabelOf(context);
            bool counted = !IsSelf(context);
            var header = System.Buffers.ArrayPool<byte>.Shared.Rent(8208);
            var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(1024 * 1024);
            try
            {
                foreach (var (full, remote) in resolved)
                {
                    SafeFileHandle handle;
                    // A file that cannot be opened gets no header, so the stream simply lacks it.
                    try { handle = BundleIo.OpenForRead(full); }
                    catch { continue; }                     // removed or locked since the listing - absent

                    long length;
                    using (handle)
                    {
                        // The length is taken from the open handle, so the header matches exactly
                        // the bytes copied after it.
                        length = RandomAccess.GetLength(handle);
                        await BundleIo.WriteHeaderAsync(body, remote, length, header, ct);
                        await BundleIo.CopyToAsync(handle, body, length, buffer, null, ct);
                    }

                    // Counted per file, only after its bytes were written.
                    if (counted)
                        TrafficMonitor.Add(peerKey, peerLabel, TransferDirection.Upload, remote, length, length);
                }
                // Written even when every file was skipped. It is not written if an exception
                // occurs mid-stream.
                await BundleIo.WriteEndAsync(body, header, ct);
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(header);
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            }
            // The body has already been written directly, so no result content is added.
            return Results.Empty;
        });

        // Creates the target, or its part file, at its full size before the chunks are written into it.
        app.MapPost("/api/upload/begin", (HttpContext context, BeginUploadRequest request) =>
        {
            var view = Visible(context, all);
            // A negative size is refused. A size of 0 makes an empty file.
            if (!view.TryResolve(request.Path, out string? full) || request.Size < 0) return Results.BadRequest();
            if (!view.Allows(FolderOp.Send, full)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // Refused outright, not at the commit: a file can never take the place of a directory.
            if (Directory.Exists(full)) return Results.Conflict();

            try
            {
                string? directory = Path.GetDirectoryName(full);
                if (directory is not null) Directory.CreateDirectory(directory);
                // With Part set, bytes go to the part file and reach the real name only at commit.
                var target = request.Part ? PartFiles.PathFor(full) : full;
                // FileMode.Create truncates whatever is already there. Together with SetLength,
                // the file ends up exactly Size bytes, so chunks at any offset below Size fall
                // inside it.
                using var handle = File.OpenHandle(target, FileMode.Create, FileAccess.Write,
                    FileShare.ReadWrite, FileOptions.None, preallocationSize: request.Size);
                RandomAccess.SetLength(handle, request.Size);
                return Results.Ok();
            }
            catch (Exception ex) { return Problem(ex); }
        });

        app.MapPost("/api/upload/commit", (HttpContext context, CommitUploadRequest request) =>
        {
            var view = Visible(context, all);
            if (!view.TryResolve(request.Path, out string? full)) return Results.BadRequest();
            if (!view.Allows(FolderOp.Send, full)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            string work = PartFiles.PathFor(full);

            try
            {
                if (!File.Exists(work)) return Results.NotFound();
                // Begin set the part file to the full size, so any other length means it was
                // changed elsewhere. Deleting it makes a retry start from begin.
                if (new FileInfo(work).Length != request.Size)
                {
                    File.Delete(work);
                    return Results.Problem("The upload arrived incomplete.");
                }
                // Replaces any existing file at the target. The modified time is stamped only
                // after the move.
                File.Move(work, full, overwrite: true);
                PartFiles.StampModified(full, request.ModifiedUnixMs);
                return Results.Ok();
            }
            catch (Exception ex) { return Problem(ex); }
        });

        app.MapPost("/api/upload/abort", (HttpContext context, AbortUploadRequest request) =>
        {
            // Only resolution is checked here; the Send check is not repeated.
            if (!Visible(context, all).TryResolve(request.Path, out string? full)) return Results.BadRequest();
            BundleIo.TryDelete(PartFiles.PathFor(full));
            return Results.Ok();
        });

        app.MapPut("/api/upload/chunk",
            async (HttpContext context, string? path, long offset, CancellationToken ct) =>
        {
            var view = Visible(context, all);
            if (!view.TryResolve(path, out string? full) || offset < 0) return Results.BadRequest();
            if (!view.Allows(FolderOp.Send, full)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // With "part=1" the chunk goes into the part file instead of the target.
            if (context.Request.Query["part"] == "1") full = PartFiles.PathFor(full);
            string peerKey = PeerKeyOf(context), peerLabel = PeerLabelOf(context);
            bool counted = !IsSelf(context);
            // Begin set this length to the full upload size, so it serves as the transfer's total
            // in the log. It stays 0 if the file cannot be read.
            long expected = 0;
            try { expected = new FileInfo(full).Length; } catch { /* the file should exist; if not the write below fails anyway */ }

            // Chunks never create their file: the handle below uses FileMode.Open, so a chunk sent
            // before its begin ends as a 400 through the FileNotFoundException catch.
            var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(1024 * 1024);
            try
            {
                // Asynchronous handle, so RandomAccess.WriteAsync does not run the
                // whole write inline on this thread.
                using var handle = File.OpenHandle(full, FileMode.Open, FileAccess.Write,
                    FileShare.ReadWrite, FileOptions.Asynchronous);
                long position = offset;
                long sinceReport = 0;
                while (true)
                {
                    int read = await context.Request.Body.ReadAsync(buffer, ct);
                    if (read <= 0) break;
                    await RandomAccess.WriteAsync(handle, buffer.AsMemory(0, read), position, ct);
                    position += read;
                    sinceReport += read;
                    // Reported once per 512 KiB received rather than per read. For example, a 3
                    // MiB chunk read in 64 KiB pieces is reported six times, every eighth read.
                    if (counted && sinceReport >= 512 * 1024)
                    {
                        // Held off until a threshold's worth has arrived, not per read, so the
                        // counter and the log do not get a line apiece for the same transfer.
                        TrafficMonitor.Add(peerKey, peerLabel, TransferDirection.Download, path, expected, sinceReport);
                        sinceReport = 0;
                    }
                }
                // The remainder below the threshold is reported once the body ends.
                if (counted && sinceReport > 0)
                    TrafficMonitor.Add(peerKey, peerLabel, TransferDirection.Download, path, expected, sinceReport);

                return Results.Ok();
            }
            catch (FileNotFoundException) { return Results.BadRequest(); }
            finally { System.Buffers.ArrayPool<byte>.Shared.Return(buffer); }
        });

        // A stream of entries from the client: each header holds a folder-relative path, which
        // is resolved under the destination and checked against the boundary before
        // anything is created.
        app.MapPost("/api/upload/bundle", async (HttpContext context, string? dir, CancellationToken ct) =>
        {
            var visible = Visible(context, all);
            // The destination folder must resolve inside the visible set, or nothing is read.
            if (!visible.TryResolve(dir, out string? destination))
                return Results.BadRequest();
            // Only "v=2" switches the header format. That format carries the frame ticks that are
            // handed to ReceiveFileAsync.
            bool v2 = context.Request.Query["v"] == "2";
            string peerKey = PeerKeyOf(context), peerLabel = PeerLabelOf(context);
            bool counted = !IsSelf(context);

            var failures = new List<string>();
            string? lastDirectory = null;
            var scratch = System.Buffers.ArrayPool<byte>.Shared.Rent(8208);
            var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(1024 * 1024);
            try
            {
                var body = context.Request.Body;
                // Ends at the end marker, which ReadHeaderAsync reports as null.
                while (await BundleIo.ReadHeaderAsync(body, scratch, ct, v2) is var entry && entry is not null)
                {
                    var (relative, length, frameTicks) = entry.Value;
                    // Each entry is resolved on its own after joining, so a relative path cannot
                    // escape the destination without failing TryResolve.
                    string remote = dir!.TrimEnd('/') + "/" + relative;

                    if (!visible.TryResolve(remote, out string? full))
                    {
                        // Rejected entries still have their bytes consumed, so the next header
                        // read lands on the next header rather than inside this file's data.
                        if (length > 0) await BundleIo.SkipAsync(body, length, buffer, ct);
                        failures.Add(relative + ": not allowed there");
                        continue;
                    }
                    if (!visible.Allows(FolderOp.Send, full))
                    {
                        if (length > 0) await BundleIo.SkipAsync(body, length, buffer, ct);
                        failures.Add(relative + ": uploading is turned off for that folder");
                        continue;
                    }

                    // An entry with a length of -1 is a directory: its header is the whole of the entry.
                    if (length == -1)
                    {
                        // Directory entries carry no bytes, so a failure here needs no skipping.
                        try
                        {
                            Directory.CreateDirectory(full);
                        }
                        catch (Exception ex) { failures.Add(relative + ": " + ex.Message); }
                        continue;
                    }

                    string? directory = Path.GetDirectoryName(full);
                    // Consecutive files in one folder create it only once. The comparison is
                    // case-insensitive, as with Windows paths.
                    if (directory is not null && !string.Equals(directory, lastDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        Directory.CreateDirectory(directory);
                        lastDirectory = directory;
                    }

                    // A per-file failure is collected and the stream carries on. An exception
                    // anywhere else ends the whole request as a Problem, and the failures gathered
                    // so far are dropped.
                    string? failure = await BundleIo.ReceiveFileAsync(full, body, length, frameTicks, buffer, null, ct);
                    if (failure is not null) failures.Add(relative + ": " + failure);
                    else if (counted) TrafficMonitor.Add(peerKey, peerLabel, TransferDirection.Download, remote, length, length);
                }
                // 207 with the failure list when any entry failed, 200 when none did.
                return failures.Count == 0 ? Results.Ok() : Results.Json(new { failures }, statusCode: StatusCodes.Status207MultiStatus);
            }
            catch (Exception ex) { return Problem(ex); }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(scratch);
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            }
        });

        app.MapPost("/api/delete", (HttpContext context, DeleteRequest request) =>
        {
            // Every path is resolved, and share roots refused, before anything is deleted. One bad
            // path rejects the whole request untouched.
            if (request.Paths is null || request.Paths.Count == 0) return Results.BadRequest();
            var view = Visible(context, all);
            var targets = new List<string>(request.Paths.Count);
            foreach (var remote in request.Paths)
            {
                if (!view.TryResolve(remote, out string? full)) return Results.BadRequest();
                if (view.IsShareRoot(full)) return Results.BadRequest();
                targets.Add(full);
            }
            // Attempted one by one: a path that fails must not stop the ones that could have been removed, and a partial result is
            // the client's to know about rather than to be refused outright.
            var failures = new List<string>();
            // The tree check runs here rather than up front, so a refused target lands in the
            // failure list and does not stop the others.
            foreach (var full in targets)
            {
                // Each target is judged on its own, its whole tree included.
                if (!view.AllowsTree(FolderOp.Delete, full))
                {
                    failures.Add(Path.GetFileName(full) + ": deleting is turned off for that folder");
                    continue;
                }
                LocalFs.DeleteTree(full, failures);
            }
            return failures.Count == 0 ? Results.Ok()
                : Results.Json(new { failures }, statusCode: StatusCodes.Status207MultiStatus);
        });

        app.MapPost("/api/create", (HttpContext context, CreateRequest request) =>
        {
            var view = Visible(context, all);
            if (!view.TryResolve(request.Path, out string? full)) return Results.BadRequest();
            if (!view.Allows(FolderOp.Modify, full)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // An existing file or directory gives 409, never an overwrite.
            if (Directory.Exists(full) || File.Exists(full)) return Results.Conflict();

            try
            {
                if (request.IsDirectory)
                {
                    Directory.CreateDirectory(full);
                }
                else
                {
                    string? directory = Path.GetDirectoryName(full);
                    if (directory is not null) Directory.CreateDirectory(directory);
                    using (File.Create(full)) { }    // empty file, closed immediately
                }
                return Results.Ok();
            }
            catch (Exception ex) { return Results.Problem(ex.Message); }
        });

        app.MapPost("/api/rename", (HttpContext context, RenameRequest request) =>
        {
            string name = request.Name?.Trim() ?? "";
            // The trimmed name must be a single path segment, so the rename stays in the same
            // directory.
            if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || name.Contains(Path.DirectorySeparatorChar) || name.Contains(Path.AltDirectorySeparatorChar))
                return Results.BadRequest();

            var view = Visible(context, all);
            if (!view.TryResolve(request.Path, out string? full)) return Results.BadRequest();
            // A share root itself cannot be renamed.
            if (view.IsShareRoot(full)) return Results.BadRequest();
            if (!view.AllowsTree(FolderOp.Modify, full)) return Results.StatusCode(StatusCodes.Status403Forbidden);

            string? directory = Path.GetDirectoryName(full);
            if (directory is null) return Results.BadRequest();
            string target = Path.Combine(directory, name);
            // Never a rename onto a name that is taken: that would be an overwrite, which is out of scope.
            if (File.Exists(target) || Directory.Exists(target)) return Results.Conflict();

            try
            {
                // A directory is checked first. A path that disappeared after resolving gives 404.
                if (Directory.Exists(full)) Directory.Move(full, target);
                else if (File.Exists(full)) File.Move(full, target);
                else return Results.NotFound();
                return Results.Ok();
            }
            catch (Exception ex) { return Results.Problem(ex.Message); }
        });

        // Copy or move within this listener's own boundary. A move also deletes the sources,
        // so the sources' deletion access is checked too, all at once.
        app.MapPost("/api/transplant", (HttpContext context, TransplantRequest request) =>
        {
            if (request.Paths is null || request.Paths.Count == 0) return Results.BadRequest();
            // A move also needs the session's Delete right, checked before any path is resolved.
            // The middleware has already checked Modify.
            if (request.Move && context.Items["session"] is SessionStore.Session mover
                && !mover.Permissions.Delete) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var view = Visible(context, all);
            // The destination must be an existing directory.
            if (!view.TryResolve(request.Destination, out string? destination) || !Directory.Exists(destination)) return Results.BadRequest();
            if (!view.Allows(FolderOp.Modify, destination)) return Results.StatusCode(StatusCodes.Status403Forbidden);

            var sources = new List<string>(request.Paths.Count);
            foreach (var remote in request.Paths)
            {
                if (!view.TryResolve(remote, out string? source)) return Results.BadRequest();
                // A share root may be copied but never moved.
                if (request.Move && view.IsShareRoot(source)) return Results.BadRequest();
                // A move removes what it moves, so it is held to the same rules as Modify and Delete put together.
                if (!(request.Move ? view.AllowsTree(FolderOp.Modify, source) && view.AllowsTree(FolderOp.Delete, source)
                                   : view.AllowsTree(FolderOp.Download, source))) return Results.StatusCode(StatusCodes.Status403Forbidden);
                sources.Add(source);
            }

            // Attempted one by one: a collision or a locked file must not reject the whole request, or a transplant of a directory fails entirely for the one
            // child that happens to already exist at the destination side.
            var failures = LocalFs.TransplantEach(sources, destination, request.Move);
            return failures.Count == 0 ? Results.Ok()
                : Results.Json(new { failures }, statusCode: StatusCodes.Status207MultiStatus);
        });
    }

    /// <summary>
    /// Asks an outside service what IPv4 address this host actually has, for the share URL to point at. The bind address is
    /// the wildcard, so it says nothing about what the network around it is doing.
    /// </summary>
    private static async Task<string?> DetectPublicHostAsync(string url)
    {
        try
        {
            // Five seconds at most, so a slow or missing network delays startup only briefly.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            string answered = (await http.GetStringAsync(url)).Trim();
            // An answer that does not parse as an IP address counts as no answer, and the caller
            // keeps its saved host.
            return IPAddress.TryParse(answered, out _) ? answered : null;
        }
        catch
        {
            return null;
        }
    }
}
