namespace FastShare;

/// <summary>
/// Everything this PC remembers between runs, saved as JSON in the user's settings folder.
/// </summary>
public sealed class AppConfig
{
    private static readonly Lock SaveGate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The per-user folder holding the settings, the log, the diagnostics and the certificate.</summary>
    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FastShare");
    public static string CertPath => Path.Combine(Dir, "cert.pfx");
    private static string FilePath => Path.Combine(Dir, "settings.json");

    // Sharing
    public string Token { get; set; } = "";
    public string CertPassword { get; set; } = "";
    public string? PublicHost { get; set; }
    public string? PublicHostOverride { get; set; }
    /// <summary>The service that answers with this PC's public address.</summary>
    public string PublicAddressUrl { get; set; } = "https://api.ipify.org";
    public int Port { get; set; } = 5201;
    public List<string> Folders { get; set; } = [];
    public List<FolderRule> FolderRules { get; set; } = [];
    /// <summary>The folder whose build is offered to other PCs as an update.</summary>
    public string ReleasePath { get; set; } = "";
    public string PeerId { get; set; } = "";
    /// <summary>The device key, base64 PKCS#8.</summary>
    public string IdentityKey { get; set; } = "";
    /// <summary>The secret part of the share code; empty means no code is asked for.</summary>
    public string? CodeSecret { get; set; }

    // Settings
    public string? Username { get; set; }
    public bool KeepDefenderExcluded { get; set; }
    public bool CloseToTray { get; set; }
    public bool DevMode { get; set; }
    public string SpeedUnit { get; set; } = "Mbit";
    public bool CheckFiles { get; set; }
    public string UpdateHost { get; set; } = "";
    public int UpdatePort { get; set; } = 5201;
    /// <summary>The website asked for updates when the update host is closed; empty for none.</summary>
    public string UpdateWebsite { get; set; } = "";
    /// <summary>Where the LAN search sends its question.</summary>
    public string LanAddress { get; set; } = "255.255.255.255";

    // Lists
    public List<SavedConnection> Recent { get; set; } = [];
    public List<KnownPeer> Known { get; set; } = [];
    public List<BlockedPeer> Blocked { get; set; } = [];
    public List<HistoryEntry> History { get; set; } = [];
    public List<TransferRecord> BiggestTransfers { get; set; } = [];
    public List<PendingTransfer> PendingTransfers { get; set; } = [];
    public List<string> Favorites { get; set; } = [];

    // Other
    public DateTime? FirstRunUtc { get; set; }
    public int ViewScale { get; set; }
    public string? LastDestination { get; set; }
    public long LifetimeDownloadedBytes { get; set; }
    public long LifetimeUploadedBytes { get; set; }
    public long LifetimeDownloadedFiles { get; set; }
    public long LifetimeUploadedFiles { get; set; }
    public long LifetimeLargestFileBytes { get; set; }
    public double LifetimePeakBytesPerSecond { get; set; }
    public int LifetimeRuns { get; set; }

    /// <summary>24 random bytes as lowercase hex.</summary>
    public static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    /// <summary>
    /// Reads the saved settings, or starts fresh when there are none or they cannot be read, and
    /// fills in what a first run lacks: a peer id, a device key and the first-run time.
    /// </summary>
    public static AppConfig Load()
    {
        AppConfig? config = null;
        try
        {
            if (File.Exists(FilePath))
                config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath), Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Diagnostics.Log("config", "settings could not be read; starting fresh", ex);
        }
        config ??= new AppConfig();
        config.Folders ??= [];
        config.FolderRules ??= [];
        config.Recent ??= [];
        config.Known ??= [];
        config.Blocked ??= [];
        config.History ??= [];
        config.BiggestTransfers ??= [];
        config.PendingTransfers ??= [];
        config.Favorites ??= [];
        if (string.IsNullOrEmpty(config.PeerId)) config.PeerId = PeerIdentity.NewId();
        if (string.IsNullOrEmpty(config.IdentityKey)) config.IdentityKey = PeerIdentity.NewKey();
        config.FirstRunUtc ??= DateTime.UtcNow;
        config.LifetimeRuns++;
        return config;
    }

    /// <summary>Writes the settings to a temporary file first, so a crash never leaves half a file.</summary>
    public void Save()
    {
        lock (SaveGate)
        {
            Directory.CreateDirectory(Dir);
            string temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            File.Move(temp, FilePath, overwrite: true);
        }
    }

    /// <summary>
    /// Reads a full code: "FS1-" and the base64url JSON of host, port, token, fingerprint and
    /// machine name.
    /// </summary>
    public static ConnectionInfo ParseCode(string text)
    {
        const string bad = "That FS1- code is damaged or incomplete. Copy the whole code again.";
        text = text.Trim();
        if (!text.StartsWith("FS1-", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("A full code starts with FS1-.");
        try
        {
            string body = text[4..].Replace('-', '+').Replace('_', '/');
            body = body.PadRight(body.Length + (4 - body.Length % 4) % 4, '=');
            var info = JsonSerializer.Deserialize<ConnectionInfo>(Convert.FromBase64String(body), JsonSerializerOptions.Web);
            if (info is null || string.IsNullOrWhiteSpace(info.Host) || info.Port is < 1 or > 65535)
                throw new FormatException(bad);
            return info with { Token = info.Token ?? "", Fingerprint = info.Fingerprint ?? "" };
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            throw new FormatException(bad, ex);
        }
    }
}
