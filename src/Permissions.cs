namespace FastShare;

/// <summary>
/// What a peer may do on this host. Null Shares means every share.
/// </summary>
public sealed record Permissions(
    [property: JsonPropertyName("d")] bool Download,
    [property: JsonPropertyName("s")] bool Send,
    [property: JsonPropertyName("x")] bool Delete,
    [property: JsonPropertyName("f")] List<string>? Shares = null,
    [property: JsonPropertyName("m")] bool Modify = false)
{
    /// <summary>
    /// Download only, across every share, because Shares is null.
    /// </summary>
    public static Permissions ReadOnly => new(true, false, false, null, false);

    public static Permissions All => new(true, true, true, null, true);

    public string Summary
    {
        get
        {
            var parts = new List<string>(4);
            if (Download) parts.Add("download");
            if (Send) parts.Add("upload");
            if (Modify) parts.Add("modify");
            if (Delete) parts.Add("delete");
            // Shares is not reflected here. With no right granted, the summary reads "browse
            // only".
            return parts.Count != 0 ? string.Join(", ", parts) : "browse only";
        }
    }

    /// <summary>
    /// The same rights over the same shares. The share list is compared by its names, so a grant
    /// read again from a ping equals the one already held.
    /// </summary>
    public bool Equals(Permissions? other) =>
        other is not null && Download == other.Download && Send == other.Send && Delete == other.Delete && Modify == other.Modify
        && (Shares is null ? other.Shares is null : other.Shares is not null && Shares.SequenceEqual(other.Shares, StringComparer.OrdinalIgnoreCase));

    public override int GetHashCode() => HashCode.Combine(Download, Send, Delete, Modify, Shares?.Count);
}
