namespace FastShare;

/// <summary>
/// What a user may do inside one shared folder, each operation decided on its own.
/// Withholding sending lets a user look through a folder without adding to it; the others keep
/// that folder tamper-proof while the rest of the share stays open to them.
/// </summary>
public sealed class FolderRule
{
	public string Path { get; set; } = "";

	/// <summary>Fetching, on by default.</summary>
	public bool Download { get; set; } = true;

	/// <summary>Sending new content in.</summary>
	public bool Send { get; set; } = true;

	/// <summary>Renaming and moving.</summary>
	public bool Modify { get; set; } = true;

	/// <summary>Deleting.</summary>
	public bool Delete { get; set; } = true;

	/// <summary>
	/// Any operation other than the first three is judged by Delete.
	/// </summary>
	public bool Allows(FolderOp op) => op switch
	{
		FolderOp.Download => Download,
		FolderOp.Send => Send,
		FolderOp.Modify => Modify,
		_ => Delete,
	};

	/// <summary>Whether nothing is withheld, making the rule redundant rather than restrictive.</summary>
	public bool IsOpen => Download && Send && Modify && Delete;

	/// <summary>A short description of what is withheld, e.g. "no upload, modify, delete".</summary>
	public string Summary
	{
		get
		{
			var withheld = new List<string>(4);
			if (!Download) withheld.Add("download");
			if (!Send) withheld.Add("upload");
			if (!Modify) withheld.Add("modify");
			if (!Delete) withheld.Add("delete");
			// For example, withholding Send and Delete gives "no upload, delete".
			return withheld.Count == 0 ? "no limits" : "no " + string.Join(", ", withheld);
		}
	}

	/// <summary>The folder in its canonical spelling, so a rule matches however it is written elsewhere.</summary>
	public static string Normalise(string path)
	{
		// Trailing separators are trimmed, so "D:\Docs\" and "D:\Docs" match; an unparseable path
		// is kept as written.
		try { return System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path)); }
		catch { return path; }
	}
}
