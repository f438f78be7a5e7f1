using System;

namespace FastShare;

/// <summary>A remote file or folder waiting to be fetched.</summary>
public sealed record PendingItem(string Name, string RemotePath, bool IsDirectory, long Size, DateTime Modified);
