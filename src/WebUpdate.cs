using System.Net.Security;

namespace FastShare;

/// <summary>
/// The update website, asked when the maintainer's update host is closed. It answers the same
/// /api/update/info and /api/update/package, with the same JSON, as a FastShare serving updates,
/// over ordinary TLS.
/// </summary>
public static class WebUpdate
{
    /// <summary>The website (AppConfig.UpdateWebsite), with or without https://; empty means none.</summary>
    public static string BaseAddress { get; set; } = "";

    /// <summary>The absolute base address that answered the last check.</summary>
    public static string Used { get; private set; } = "";

    /// <summary>A build the website offers, and where its package is.</summary>
    public sealed record Build(string Version, long Bytes, Uri Package);

    /// <summary>Asks the website what it offers. Null when there is no website or it did not answer.</summary>
    public static async Task<Build?> CheckAsync()
    {
        if (string.IsNullOrWhiteSpace(BaseAddress))
            return null;
        try
        {
            var address = BaseAddress.Trim().TrimEnd('/') + "/";
            var root = new Uri(address.Contains("://") ? address : "https://" + address);
            using var http = Client();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var json = await http.GetStringAsync(new Uri(root, "api/update/info"), timeout.Token);
            if (JsonSerializer.Deserialize<Updater.BuildInfo>(json,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web)) is not { } info)
                return null;
            Used = root.AbsoluteUri;
            return new Build(info.Version, info.Bytes, new Uri(root, "api/update/package"));
        }
        catch { return null; }
    }

    /// <summary>Downloads the build's package beside Updater's, for Updater.Apply.</summary>
    public static async Task<string> DownloadAsync(Build build, Action<long, long> onProgress, CancellationToken ct)
    {
        using var http = Client();
        return await Updater.SaveAsync(http, build.Package.AbsoluteUri, onProgress, ct);
    }

    // Certificates are checked the ordinary way. Only a FastShare on this PC (loopback), standing in
    // for the website, is taken with its own self-signed certificate.
    static HttpClient Client() => new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (request, _, _, errors) =>
            errors == SslPolicyErrors.None || request.RequestUri?.IsLoopback == true
    })
    { Timeout = Timeout.InfiniteTimeSpan };
}
