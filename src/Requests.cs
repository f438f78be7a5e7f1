namespace FastShare;

// The bodies of the POST routes. Client and server use these same records, so both ends agree.

public sealed record HashRequest(List<string> Paths);

public sealed record BundleRequest(List<string> Paths);

public sealed record BeginUploadRequest(string Path, long Size, bool Part);

public sealed record CommitUploadRequest(string Path, long Size, long ModifiedUnixMs);

public sealed record AbortUploadRequest(string Path);

public sealed record DeleteRequest(List<string> Paths);

public sealed record CreateRequest(string Path, bool IsDirectory);

public sealed record RenameRequest(string Path, string Name);

public sealed record TransplantRequest(List<string> Paths, string Destination, bool Move);
