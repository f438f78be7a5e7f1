namespace FastShare;

/// <summary>Sizes, rates and durations as people read them.</summary>
public static class Format
{
    /// <summary>Rates in megabytes per second rather than megabits.</summary>
    public static bool Megabytes { get; set; }

    public static string Bytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int unit = 0;
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
        // Plain bytes print whole; larger units keep at most one decimal, so 1536 gives "1.5 KB"
        // and 1024 gives "1 KB".
        return unit == 0 ? $"{bytes} B" : $"{value:0.#} {units[unit]}";
    }

    /// <summary>
    /// Unlike Bytes, rates use decimal units: 2,500,000 B/s shows as "2.5 MB/s" or "20 Mbit/s".
    /// </summary>
    public static string Rate(double bytesPerSecond) => Megabytes
        ? $"{bytesPerSecond / 1e6:0.#} MB/s"
        : $"{bytesPerSecond * 8 / 1e6:0.#} Mbit/s";

    public static string Duration(double seconds)
    {
        // NaN would make TimeSpan.FromSeconds throw, and a negative estimate shows as 0s.
        if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
        var t = TimeSpan.FromSeconds(Math.Round(seconds));
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes:00}m";
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m {t.Seconds:00}s";
        return $"{t.Seconds}s";
    }
}
