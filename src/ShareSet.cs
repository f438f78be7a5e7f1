using System.IO;

namespace FastShare;

/// <summary>
/// The folders a host shares, as clients see them, together with per-folder rules: an operation
/// is permitted unless a rule withholding it covers the path.
/// Overlapping rules each prevail in their own folder, so a more specific rule never overrides a broader one.
/// </summary>
public sealed class ShareSet
{
	private readonly Dictionary<string, string> _roots;
	private readonly List<(string folder, FolderRule rule)> _rules;

	/// <summary>
	/// Whether the restriction permits a single operation at a path.
	/// </summary>
	public bool Allows(FolderOp op, string fullPath)
	{
		// A path is refused if any withholding rule's folder is the path itself or one of its
		// ancestors; one matching denial is enough.
		return !_rules.Exists(r => !r.rule.Allows(op) && IsInside(r.folder, fullPath));
	}

	/// <summary>Whether an operation reaching fullPath and everything beneath it is permitted.</summary>
	public bool AllowsTree(FolderOp op, string fullPath)
	{
		// This also refuses when a withholding rule lies beneath fullPath, so deleting a parent
		// cannot remove a protected subfolder.
		return Allows(op, fullPath) && !_rules.Exists(r => !r.rule.Allows(op) && IsInside(fullPath, r.folder));
	}

	/// <summary>Whether any restriction applies.</summary>
	public bool HasRules => _rules.Count > 0;

	/// <summary>Narrows this set to the named share folders; empty leaves this user with none.</summary>
	public ShareSet Restrict(IReadOnlyCollection<string> allowed)
	{
		// Null means no per-user limit, so the full set is kept.
		if (allowed == null) return this;
		// The rules are kept even when no folders are, so later checks still see them.
		if (allowed.Count == 0) return new ShareSet(new Dictionary<string, string>(), _rules);
		var roots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var name in allowed)
			if (_roots.TryGetValue(name, out var path)) roots[name] = path;
		return new ShareSet(roots, _rules);
	}

	private ShareSet(Dictionary<string, string> roots, List<(string folder, FolderRule rule)> rules)
	{
		_roots = roots;
		_rules = rules;
	}

	public ShareSet(IEnumerable<string> folders, IEnumerable<FolderRule>? rules = null)
	{
		// Open and blank rules are dropped, and rule folders are normalised once so they compare
		// with resolved paths.
		_rules = (rules ?? []).Where(r => !r.IsOpen && !string.IsNullOrWhiteSpace(r.Path)).Select(r => (FolderRule.Normalise(r.Path), r)).ToList();
		_roots = new(StringComparer.OrdinalIgnoreCase);
		foreach (var folder in folders)
		{
			if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) continue;
			var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
			var baseName = Path.GetFileName(full);
			// A drive root such as "C:\" has no file name, so its path without the separator
			// becomes the name.
			if (string.IsNullOrEmpty(baseName)) baseName = full.TrimEnd(Path.DirectorySeparatorChar);
			var name = baseName;
			// Names clash case-insensitively, so a second "Docs" becomes "Docs (2)", then "Docs
			// (3)".
			for (int n = 2; _roots.ContainsKey(name); n++) name = $"{baseName} ({n})";
			_roots[name] = full;
		}
	}

	/// <summary>The share's folder names, clients see only these.</summary>
	public IReadOnlyCollection<string> Names => _roots.Keys;

	/// <summary>The number of folders being shared.</summary>
	public int Count => _roots.Count;

	/// <summary>Listing of the share root, one entry per shared folder.</summary>
	public List<Entry> RootEntries()
	{
		return [.. _roots.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
			.Select(n => new Entry(n, true, 0, new DateTimeOffset(Directory.GetLastWriteTimeUtc(_roots[n])).ToUnixTimeMilliseconds(), new DateTimeOffset(Directory.GetCreationTimeUtc(_roots[n])).ToUnixTimeMilliseconds(), HasSubfolders(_roots[n])))];
	}

	/// <summary>
	/// Resolves a client path (root or share/sub/rel) to a full path, rejecting anything outside
	/// the share or passing through a hidden, system or linked item.
	/// </summary>
	public bool TryResolve(string path, out string full)
	{
		full = "";
		if (string.IsNullOrWhiteSpace(path)) return false;
		var relative = path.Replace('\\', '/').Trim('/');
		if (relative.Length == 0) return false;
		int slash = relative.IndexOf('/');
		string name = slash < 0 ? relative : relative[..slash];
		string rest = slash < 0 ? "" : relative[(slash + 1)..];
		if (!_roots.TryGetValue(name, out var root)) return false;
		if (rest.Length == 0) { full = root; return true; }
		// Path.Combine drops the root for a rooted second part, so rooted or drive-qualified
		// remainders are refused.
		if (Path.IsPathRooted(rest) || rest.Contains(':')) return false;
		string candidate;
		// GetFullPath collapses "..", so the containment check sees the real target; malformed
		// input throws and is refused.
		try { candidate = Path.GetFullPath(Path.Combine(root, rest.Replace('/', Path.DirectorySeparatorChar))); }
		catch { return false; }
		if (!IsInside(root, candidate)) return false;
		if (CrossesForbidden(root, candidate)) return false;
		full = candidate;
		return true;
	}

	/// <summary>Whether the path is one of the shared folders themselves.</summary>
	public bool IsShareRoot(string fullPath)
	{
		return _roots.Values.Any(r => r.Equals(fullPath, StringComparison.OrdinalIgnoreCase));
	}

	private static bool IsInside(string root, string candidate)
	{
		if (candidate.Equals(root, StringComparison.OrdinalIgnoreCase)) return true;
		// The separator stops "C:\Share" from matching "C:\Shared\x".
		string prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
		return candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
	}

	private static bool CrossesForbidden(string root, string candidate)
	{
		// Walk upwards from the target: anything under a shared root that is hidden,
		// a system file, or a reparse point (symlink, junction) is off limits even
		// if the remaining path itself looks normal.
		for (string? cur = candidate; cur != null && cur.Length > root.Length; cur = Path.GetDirectoryName(cur))
		{
			// Parts that do not exist yet are skipped, but any other failure, such as denied
			// access, counts as forbidden.
			try
			{
				var attributes = File.GetAttributes(cur);
				if ((attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0)
					return true;
			}
			catch (FileNotFoundException) { /* parts not created yet, harmless */ }
			catch (DirectoryNotFoundException) { }
			catch { return true; }
		}
		return false;
	}

	public static bool HasSubfolders(string path)
	{
		try
		{
			// Only a visible subfolder counts, and any error reports none.
			foreach (var d in Directory.EnumerateDirectories(path))
				if ((File.GetAttributes(d) & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0)
					return true;
		}
		catch { }
		return false;
	}

	/// <summary>
	/// Whether an item is shown: links, system and hidden items and resume sidecars are not.
	/// </summary>
	public static bool IsVisible(FileSystemInfo info)
	{
		var attributes = info.Attributes;
		return (attributes & FileAttributes.ReparsePoint) == 0
			&& (attributes & FileAttributes.System) == 0
			&& (attributes & FileAttributes.Hidden) == 0
			&& !IsPartial(info.Name);
	}

	/// <summary>Resume sidecars never appear as real items.</summary>
	public static bool IsPartial(string name) =>
		name.EndsWith(PartFiles.Suffix, StringComparison.OrdinalIgnoreCase) ||
		name.EndsWith(PartFiles.NoteSuffix, StringComparison.OrdinalIgnoreCase);
}
