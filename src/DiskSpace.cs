namespace FastShare;

/// <summary>Free space on the volume that holds a path.</summary>
public static class DiskSpace
{
    /// <summary>Bytes this user may still write on the volume holding <paramref name="path"/>,
    /// which need not exist yet. Throws when that cannot be read.</summary>
    public static long Free(string path)
    {
        string folder = Path.GetFullPath(path);
        while (!Directory.Exists(folder))
            folder = Path.GetDirectoryName(folder) ?? throw new DirectoryNotFoundException("No folder holds " + path);
        // Windows answers for mounted folders and network shares too, which have no drive letter of their own.
        if (OperatingSystem.IsWindows())
            return GetDiskFreeSpaceEx(Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar, out ulong available, out _, out _)
                ? (long)available
                : throw new IOException("Free space could not be read for " + path, Marshal.GetHRForLastWin32Error());
        return (DriveDetect.ForPath(folder) ?? throw new IOException("No drive holds " + path)).AvailableFreeSpace;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceEx(string directory, out ulong freeToCaller, out ulong total, out ulong free);
}
