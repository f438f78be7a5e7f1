using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace FastShare;

/// Naming and metadata for the files a receive works in.
///
/// A file being received lives at its final name with a suffix on the
/// end, its metadata in a small JSON note.
public static class PartFiles
{
    public const string Suffix = ".fspart";
    public const string NoteSuffix = Suffix + ".json";

    public static string PathFor(string destination)
    {
        // The note's suffix is the longer one, so measuring against it means both names fit. For
        // example, a 250-character name plus 12 is 262, which gets hashed.
        if (Path.GetFileName(destination).Length + NoteSuffix.Length <= 255)
            return destination + Suffix;

        // No room for the suffix within a 255-character name segment.
        // A stable hash keeps resume matching itself.
        var hash = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(destination.ToLowerInvariant())))[..24];
        // The hashed name stays in the destination's directory.
        return Path.Combine(Path.GetDirectoryName(destination) ?? "", "~" + hash + Suffix);
    }

    /// Give a received file its source's modified time, which is the
    /// comparison used everywhere else. Best effort on both overloads:
    /// a failure leaves the file's own time.
    public static void StampModified(SafeFileHandle handle, long modifiedUnixMs)
    {
        // Zero or below means no time was supplied, so the file's own time is left alone.
        if (modifiedUnixMs <= 0) return;
        try { File.SetLastWriteTimeUtc(handle, DateTimeOffset.FromUnixTimeMilliseconds(modifiedUnixMs).UtcDateTime); }
        catch { /* best effort */ }
    }

    public static void StampModified(string path, long modifiedUnixMs)
    {
        if (modifiedUnixMs <= 0) return;
        try { File.SetLastWriteTimeUtc(path, DateTimeOffset.FromUnixTimeMilliseconds(modifiedUnixMs).UtcDateTime); }
        catch { /* best effort */ }
    }

    /// Size alone misses an edit made at the same length, mtime alone
    /// misses a resized copy; both together are the pair compared.
    /// Within two seconds on the stamp: NTFS keeps 100-ns file times,
    /// but the value crosses the wire as whole milliseconds. Zero means
    /// the sender's stat had none to give, which must read as changed
    /// rather than as a match.
    public static bool LooksIdentical(
        long localSize, DateTime localModifiedUtc,
        long size, long modifiedUnixMs)
        => modifiedUnixMs > 0 && localSize == size
        && Math.Abs((localModifiedUtc - DateTimeOffset.FromUnixTimeMilliseconds(modifiedUnixMs).UtcDateTime).TotalSeconds) <= 2;
}
