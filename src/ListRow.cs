namespace FastShare;

/// <summary>One file or folder in the Browse tab's list, with the texts its columns and tiles show.</summary>
public sealed class ListRow
{
    public string Name { get; init; } = "";

    /// <summary>'/'-separated, starting with the share's name.</summary>
    public string RemotePath { get; init; } = "";

    public bool IsDirectory { get; init; }
    public long Size { get; init; }
    public DateTime Modified { get; init; }
    public DateTime Created { get; init; }

    /// <summary>Drawn with the Segoe MDL2 Assets font, as in the picker.</summary>
    public string Glyph => IsDirectory ? "\uE8B7" : "\uE7C3";

    /// <summary>Explorer's wording: "File folder", "PDF file", or "File" with no extension.</summary>
    public string TypeText
    {
        get
        {
            if (IsDirectory) return "File folder";
            var extension = Path.GetExtension(Name).TrimStart('.');
            return extension.Length == 0 ? "File" : extension.ToUpperInvariant() + " file";
        }
    }

    public string SizeText => IsDirectory ? "" : Format.Bytes(Size);
    public string ModifiedText => Modified.ToString("g");
    public string CreatedText => Created.ToString("g");
}
