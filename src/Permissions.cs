namespace FastShare;

/// <summary>
/// What a peer may do on this host. Null Shares means every share.
/// </summary>
public sealed record Permissions(
    [property: System.Text.Json.Serialization.JsonPropertyName("d")] bool Download,
    [property: System.Text.Json.Serialization.JsonPropertyName("s")] bool Send,
    [property: System.Text.Json.Serialization.JsonPropertyName("x")] bool Delete,
    [property: System.Text.Json.Serialization.JsonPropertyName("f")] List<string>? Shares = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("m")] bool Modify = false)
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
}
