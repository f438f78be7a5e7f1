/*
 * Keeps this install current from a peer and serves this install's own files to peers. A peer is
 * reached over HTTPS whose certificate is accepted only when its SHA-256 hash equals a given
 * fingerprint. DownloadAsync streams the peer's package to a temp zip, and Apply hands it to Swap,
 * which unpacks it over the install folder, sets replaced files aside, and then starts the new
 * executable with this process id. The restarted process can call WaitForPrevious and
 * CleanStaleFiles to remove the set-aside copies and the temp folder. For serving, BuildPackage
 * zips what PackagedFiles selects and caches the result by path and newest write time.
 */
namespace FastShare;

using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

/// <summary>
/// Keeping the install on a new build: ask a peer what it runs, download its package over
/// pinned TLS, swap the files in place and restart. Peers are served a zip of this release.
/// </summary>
public static class Updater
{
    /// <summary>
    /// Suffix for files Swap sets aside. Swap appends UTC ticks after it, and CleanStaleFiles
    /// matches it anywhere in a name.
    /// </summary>
    const string OldSuffix = ".fsold";
    public const string MainExe = "FastShare.exe";
    public const string ServingMutexName = "Local\\FastShare.UpdateServer";
    public const string SharingMutexName = "Local\\FastShare.Sharing";

    /// <summary>
    /// True only while some handle keeps the named mutex alive. The handle opened here is disposed
    /// at once so this check does not itself hold the mutex open.
    /// </summary>
    public static bool IsMarked(string name)
    {
        if (!Mutex.TryOpenExisting(name, out var mutex))
            return false;
        mutex.Dispose();
        return true;
    }

    /// <summary>
    /// True while another holder keeps the serving mutex open.
    /// </summary>
    public static bool UpdatesOffered => IsMarked(ServingMutexName);

    /// <summary>
    /// Folder of the running executable, falling back to the base directory when ProcessPath is
    /// null.
    /// </summary>
    public static string InstallDir =>
        Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

    /// <summary>
    /// Returns null when the main executable is missing or anything throws. Bytes sums only files
    /// PackagedFiles selects and skips any whose length cannot be read.
    /// </summary>
    public static BuildInfo? LocalBuild(string releasePath)
    {
        try
        {
            var exe = Path.Combine(releasePath, MainExe);
            if (!File.Exists(exe))
                return null;
            // A missing FileVersion becomes "0.0.0".
            var version = FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "0.0.0";
            long bytes = 0;
            foreach (var file in PackagedFiles(releasePath))
            {
                try { bytes += new FileInfo(file).Length; }
                catch { }
            }
            return new BuildInfo(Trim(version), bytes);
        }
        catch { return null; }
    }

    static string Trim(string version) =>
        Version.TryParse(version, out var parsed) ? parsed.ToString(3) : version;

    /// <summary>What travels on an update: the main executable, its libraries and the guide.</summary>
    public static IEnumerable<string> PackagedFiles(string releasePath) =>
        Directory.EnumerateFiles(releasePath, "*", SearchOption.TopDirectoryOnly)
            .Where(file =>
            {
                // Only top-level files count, and names are compared ignoring case.
                var name = Path.GetFileName(file);
                var extension = Path.GetExtension(file);
                return name.Equals(MainExe, StringComparison.OrdinalIgnoreCase)
                    || extension.Equals(".dll", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("GUIDE.md", StringComparison.OrdinalIgnoreCase);
            });

    /// <summary>
    /// Returns the path of a zip for releasePath, building it only when no zip exists for the
    /// current content stamp.
    /// </summary>
    public static string BuildPackage(string releasePath)
    {
        // Serializes builds so concurrent requests never write or delete the same files at once.
        lock (PackageGate)
        {
            var serveDir = Path.Combine(Path.GetTempPath(), "FastShareServe");
            Directory.CreateDirectory(serveDir);
            // The stamp changes when the folder path changes or any packaged file gets a newer
            // write time, which forces a fresh zip.
            var stamp = $"{Path.GetFullPath(releasePath).ToLowerInvariant()}|{LatestWrite(releasePath).Ticks}";
            // The first 16 hex characters of the hash name the zip.
            var key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(stamp))).Substring(0, 16);
            var package = Path.Combine(serveDir, "release-" + key + ".zip");
            if (File.Exists(package))
                return package;
            // Other release zips are removed so only the current one is kept. Delete failures are
            // ignored.
            foreach (var stale in Directory.EnumerateFiles(serveDir, "release-*.zip"))
            {
                try { File.Delete(stale); }
                catch { }
            }
            // The zip is written under a temporary name and renamed only when complete, so the
            // final name never points at a half-written archive. A leftover from an interrupted
            // build is removed first.
            var building = package + ".building";
            if (File.Exists(building))
                File.Delete(building);
            using (var zip = ZipFile.Open(building, ZipArchiveMode.Create))
            {
                foreach (var file in PackagedFiles(releasePath))
                    zip.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Fastest);
            }
            File.Move(building, package);
            return package;
        }
    }

    /// <summary>
    /// DateTime.MinValue when no packaged file can be read.
    /// </summary>
    static DateTime LatestWrite(string directory)
    {
        var latest = DateTime.MinValue;
        foreach (var file in PackagedFiles(directory))
        {
            try
            {
                var written = File.GetLastWriteTimeUtc(file);
                if (written > latest)
                    latest = written;
            }
            catch { }
        }
        return latest;
    }

    /// <summary>
    /// Certificate chain and host name are not checked. Trust rests solely on the SHA-256 of the
    /// raw certificate matching the fingerprint, case-insensitively. A null or empty fingerprint
    /// rejects every certificate.
    /// </summary>
    static HttpClient Client(string fingerprint)
    {
        var http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(8),
            SslOptions = new SslClientAuthenticationOptions
            {
                TargetHost = "fastshare",
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                    cert != null && !string.IsNullOrEmpty(fingerprint) &&
                        Convert.ToHexStringLower(SHA256.HashData(cert.GetRawCertData()))
                            .Equals(fingerprint, StringComparison.OrdinalIgnoreCase)
            }
        });
        // The whole-request timeout is disabled so long downloads are not cut off. CheckAsync adds
        // its own 10-second limit, and downloads stop only through the token.
        http.Timeout = Timeout.InfiniteTimeSpan;
        return http;
    }

    /// <summary>Ask a peer what it is running. Null means the door did not answer as that.</summary>
    public static async Task<BuildInfo?> CheckAsync(string host, int port, string fingerprint,
        CancellationToken ct = default)
    {
        try
        {
            using var http = Client(fingerprint);
            // Cancels on the caller's token or after 10 seconds, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            var json = await http.GetStringAsync($"https://{host}:{port}/api/update/info", timeout.Token);
            // Any failure, including a fingerprint mismatch, timeout or bad JSON, yields null.
            return JsonSerializer.Deserialize<BuildInfo>(json,
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch { return null; }
    }

    public static bool IsNewer(string offered) =>
        Version.TryParse(offered, out var version) && version > Current;

    public static async Task<string> DownloadAsync(string host, int port, string fingerprint,
        Action<long, long> onProgress, CancellationToken ct)
    {
        using var http = Client(fingerprint);
        return await SaveAsync(http, $"https://{host}:{port}/api/update/package", onProgress, ct);
    }

    /// <summary>Saves the package at the address as the update archive; the path is what Apply takes.</summary>
    public static async Task<string> SaveAsync(HttpClient http, string address, Action<long, long> onProgress,
        CancellationToken ct)
    {
        // Every download overwrites the same update.zip.
        var updateDir = Path.Combine(Path.GetTempPath(), "FastShareUpdate");
        Directory.CreateDirectory(updateDir);
        var target = Path.Combine(updateDir, "update.zip");
        // Reads headers first so the body is streamed in chunks rather than buffered whole.
        using var response = await http.GetAsync(address,
            HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // Without a Content-Length, total is 0. Progress then reports 0 as the total, and the
        // length check below is skipped.
        var total = response.Content.Headers.ContentLength.GetValueOrDefault();
        await using (var source = await response.Content.ReadAsStreamAsync(ct))
        await using (var file = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None,
            1048576, true))
        {
            var buffer = new byte[1048576];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                received += read;
                onProgress(received, total);
            }
            // With total 5,000,000 and received 4,000,000, this throws instead of returning a
            // truncated archive.
            if (total > 0 && received != total)
                throw new IOException($"Download ended early — got {received:N0} of {total:N0} bytes.");
        }
        return target;
    }

    /// <summary>
    /// The new process gets "--updated" and this process id so it can wait for this process to
    /// exit.
    /// </summary>
    public static void Apply(string zipPath)
    {
        var install = InstallDir;
        Swap(zipPath, install);
        Process.Start(new ProcessStartInfo(Path.Combine(install, MainExe))
        {
            UseShellExecute = true,
            WorkingDirectory = install,
            Arguments = $"--updated {Environment.ProcessId}"
        });
    }

    public static void Swap(string zipPath, string install)
    {
        // Unpacks beside the zip, wiping any earlier unpacked folder first.
        var unpacked = Path.Combine(Path.GetDirectoryName(zipPath)!, "unpacked");
        if (Directory.Exists(unpacked))
            Directory.Delete(unpacked, true);
        ZipFile.ExtractToDirectory(zipPath, unpacked);
        // Accepts archives whose executable sits in a subfolder. That folder's contents become the
        // payload.
        var payload = FindPayload(unpacked) ?? throw new InvalidOperationException(
            "That download does not contain FastShare.exe — it may not be a FastShare build.");
        // Checked before any file is moved, so an unwritable folder fails with nothing changed.
        RequireWritable(install);
        var moved = new List<(string Target, string Old)>();
        var stamp = DateTime.UtcNow.Ticks.ToString();
        try
        {
            foreach (var source in Directory.EnumerateFiles(payload, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(payload, source);
                var destination = Path.Combine(install, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                if (File.Exists(destination))
                {
                    // The existing file is renamed rather than overwritten, which keeps it for
                    // Rollback. The tick stamp keeps names from clashing with earlier runs.
                    var old = destination + OldSuffix + stamp;
                    File.Move(destination, old);
                    moved.Add((destination, old));
                }
                // Install files absent from the payload are left as they are.
                File.Copy(source, destination, true);
            }
        }
        catch
        {
            // Restores every set-aside file, then rethrows the original error.
            Rollback(moved);
            throw;
        }
    }

    /// <summary>
    /// Undoes moves newest first, deleting any copied replacement before restoring the old file. A
    /// failure on one file does not stop the rest.
    /// </summary>
    static void Rollback(List<(string Target, string Old)> moved)
    {
        for (var i = moved.Count - 1; i >= 0; i--)
        {
            var (target, old) = moved[i];
            try
            {
                if (File.Exists(target))
                    File.Delete(target);
                File.Move(old, target);
            }
            catch { }
        }
    }

    /// <summary>
    /// Prefers the root, else the first match at any depth. Returns null when no executable is
    /// found.
    /// </summary>
    static string? FindPayload(string root)
    {
        if (File.Exists(Path.Combine(root, MainExe)))
            return root;
        var exe = Directory.EnumerateFiles(root, MainExe, SearchOption.AllDirectories).FirstOrDefault();
        return Path.GetDirectoryName(exe);
    }

    /// <summary>
    /// Writes and deletes an empty probe file. Any failure becomes an UnauthorizedAccessException
    /// with a user-facing message.
    /// </summary>
    static void RequireWritable(string directory)
    {
        var probe = Path.Combine(directory, ".fswrite" + Environment.ProcessId.ToString());
        try
        {
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
        }
        catch
        {
            throw new UnauthorizedAccessException("FastShare cannot write to its own folder:\n" + directory +
                "\n\nMove the FastShare folder somewhere like your Desktop or Documents and try again.");
        }
    }

    /// <summary>
    /// Waits at most 30 seconds. A process that has already exited makes the lookup throw, which is
    /// ignored.
    /// </summary>
    public static void WaitForPrevious(int processId)
    {
        try
        {
            using var previous = Process.GetProcessById(processId);
            previous.WaitForExit(30000);
        }
        catch { }
    }

    public static void CleanStaleFiles() => CleanStaleFiles(InstallDir);

    /// <summary>
    /// Deletes every set-aside file under the install, then the temp update folder with its zip and
    /// unpacked files. Each error is ignored.
    /// </summary>
    public static void CleanStaleFiles(string install)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(install, "*" + OldSuffix + "*", SearchOption.AllDirectories))
            {
                try { File.Delete(file); }
                catch { }
            }
        }
        catch { }
        try
        {
            var updateDir = Path.Combine(Path.GetTempPath(), "FastShareUpdate");
            if (Directory.Exists(updateDir))
                Directory.Delete(updateDir, true);
        }
        catch { }
    }

    /// <summary>
    /// Falls back to 0.0.0 when the entry assembly or its version is unavailable.
    /// </summary>
    public static Version Current { get; } =
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>
    /// Used only by BuildPackage.
    /// </summary>
    static readonly Lock PackageGate = new();

    /// <summary>
    /// Explicit names keep the JSON keys "Version" and "Bytes", overriding the web defaults'
    /// camel-casing.
    /// </summary>
    public sealed record BuildInfo(
        [property: JsonPropertyName("Version")] string Version,
        [property: JsonPropertyName("Bytes")] long Bytes);
}

/// <summary>One list entry: a file (Local→Relative) or, with a negative Size, an empty folder.</summary>
public sealed record UploadItem(string Local, string Relative, long Size, long ModifiedUnixMs = 0)
{
    // Folder marks carry a negative Size.
    public bool IsEmptyFolder => Size < 0;
}
