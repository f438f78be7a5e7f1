namespace FastShare;

/// <summary>One item of a folder listing. Times are Unix milliseconds.</summary>
public sealed record Entry(string Name, bool IsDirectory, long Size, long ModifiedUnixMs, long CreatedUnixMs, bool HasSubfolders);
