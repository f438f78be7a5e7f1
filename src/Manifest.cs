namespace FastShare;

/// <summary>
/// Everything under a folder that may be downloaded: each file by its share-rooted remote path,
/// the total, the folders that hold nothing, and the drive the data is on.
/// </summary>
public sealed record Manifest(
    [property: JsonPropertyName("files")] List<ManifestFile> Files,
    [property: JsonPropertyName("totalBytes")] long TotalBytes,
    [property: JsonPropertyName("emptyFolders")] List<string>? EmptyFolders,
    [property: JsonPropertyName("drive")] string? Drive);

public sealed record ManifestFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("modifiedUnixMs")] long ModifiedUnixMs);
