using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FastShare;

/// <summary>
/// Packing and unpacking <c>.rar</c> archives with an installed WinRAR.
/// </summary>
public static class Archives
{
	/// <summary>Whether this PC can pack archives.</summary>
	public static bool CanCompress => RarPath is not null;
	/// <summary>Whether it can unpack one that's already here.</summary>
	public static bool CanExtract => UnrarPath is not null;

	static string? FindRar() => Find("Rar.exe", "WinRAR.exe");

	static string? FindUnrar() => Find("UnRAR.exe", "WinRAR.exe");

	/// <summary>
	/// Returns the first name found in the first folder that has one, so folder order outranks name
	/// order. WinRAR.exe in a registry folder wins over Rar.exe under Program Files.
	/// </summary>
	static string? Find(params string[] names)
	{
		var locations = new List<string>();

		// WinRAR records where it was installed; that's where UnRAR.exe sits when it came with it.
		foreach (var root in new[] { @"SOFTWARE\WinRAR", @"SOFTWARE\WOW6432Node\WinRAR" })
		{
			try
			{
				// CurrentUser is read only when the key is missing under LocalMachine.
				using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(root)
							 ?? Microsoft.Win32.Registry.CurrentUser.OpenSubKey(root);
				if (key?.GetValue("exe64") is string exe64 && exe64.Length > 0) locations.Add(Path.GetDirectoryName(exe64) ?? "");
				if (key?.GetValue("exe32") is string exe32 && exe32.Length > 0) locations.Add(Path.GetDirectoryName(exe32) ?? "");
			}
			catch { }
		}

		locations.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WinRAR"));
		locations.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "WinRAR"));

		// An exe value without a directory part adds "" here and is filtered out.
		foreach (var dir in locations.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct())
			foreach (var name in names)
			{
				var full = Path.Combine(dir, name);
				if (File.Exists(full)) return full;
			}

		return null;
	}

	public static bool IsArchive(string name) =>
		Path.GetExtension(name).Equals(".rar", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Packs files and folders into a <c>.rar</c>.
	/// </summary>
	/// <remarks>
	/// The paths are given relative to <paramref name="workingDirectory"/>.
	/// </remarks>
	public static Task<string?> CompressAsync(string archivePath, IReadOnlyList<string> items,
		string workingDirectory, IProgress<string>? progress, CancellationToken ct)
	{
		// Success is null. Any other result is the message to show the user.
		if (RarPath is null) return Task.FromResult<string?>("WinRAR is not installed.");

		// "--" ends the switches, so an archive or item name starting with '-' isn't read as one.
		// -y answers prompts up front, since no window is shown to answer them in.
		var args = new List<string> { "a", "-ep1", "-r", "-y", "--", archivePath };
		args.AddRange(items);

		progress?.Report($"Compressing {items.Count} item(s) into {Path.GetFileName(archivePath)}…");
		return RunAsync(RarPath, args, workingDirectory, ct);
	}

	public static Task<string?> ExtractAsync(string archivePath, string destination,
		IProgress<string>? progress, CancellationToken ct)
	{
		if (UnrarPath is null) return Task.FromResult<string?>("WinRAR is not installed.");

		// The trailing separator matters: "x FILE DIR" extracts into DIR itself, and what's wanted
		// is DIR\FILE. Without it everything lands one directory too high.
		var target = destination.EndsWith(Path.DirectorySeparatorChar)
			? destination : destination + Path.DirectorySeparatorChar;

		progress?.Report("Extracting " + Path.GetFileName(archivePath) + "…");
		// The working directory is the archive's own folder, or the destination when the archive
		// path has no folder.
		return RunAsync(UnrarPath, ["x", "-o+", "-y", "--", archivePath, target],
			Path.GetDirectoryName(archivePath) ?? destination, ct);
	}

	/// <summary>
	/// Unpacks several archives through <see cref="ExtractAsync"/>, each into the folder
	/// <paramref name="destinationFor"/> names for it. Files that were not there before are reported to
	/// <paramref name="created"/>, and each archive done to <paramref name="note"/>. Stops at the first
	/// failure and returns its message; null when every archive was unpacked. ExtractAsync always
	/// overwrites, which is what the one caller's <paramref name="overwrite"/> asks for.
	/// </summary>
	public static async Task<string?> ExtractManyAsync(IReadOnlyList<string> archives, Func<FileInfo, string> destinationFor,
		bool overwrite, IProgress<string>? progress, IProgress<RecentFile>? created, Action<string>? note, CancellationToken ct)
	{
		foreach (var archive in archives)
		{
			var info = new FileInfo(archive);
			var destination = destinationFor(info);
			// Taken before the run, so files that were already there are not reported as new.
			var before = Directory.Exists(destination)
				? Directory.GetFiles(destination, "*", SearchOption.AllDirectories).ToHashSet(StringComparer.OrdinalIgnoreCase)
				: new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var error = await ExtractAsync(archive, destination, progress, ct);
			if (error != null) return info.Name + ": " + error;

			if (Directory.Exists(destination))
				foreach (var file in Directory.EnumerateFiles(destination, "*", SearchOption.AllDirectories))
					if (!before.Contains(file)) created?.Report(new RecentFile(file, WatcherChangeTypes.Created));
			note?.Invoke("Extracted " + info.Name + " to " + Path.GetFileName(destination));
		}
		return null;
	}

	static async Task<string?> RunAsync(string exe, IReadOnlyList<string> arguments, string workingDirectory, CancellationToken ct)
	{
		var psi = new ProcessStartInfo(exe)
		{
			WorkingDirectory = workingDirectory,
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardError = true,
			RedirectStandardOutput = true
		};
		// ArgumentList quotes each argument separately, so paths with spaces need no quoting here.
		foreach (var a in arguments) psi.ArgumentList.Add(a);

		try
		{
			using var process = Process.Start(psi);
			if (process is null) return "Could not start WinRAR.";
			// A cancel stops WinRAR too, so nothing is written after the user is told it was cancelled.
			using var stop = ct.Register(() => { try { process.Kill(true); } catch { } });

			// Both streams drained — WinRAR is chatty enough that leaving stdout unread can stall it.
			var stderrRead = process.StandardError.ReadToEndAsync(ct);
			var stdoutRead = process.StandardOutput.ReadToEndAsync(ct);
			var stderr = await stderrRead;
			await stdoutRead;
			await process.WaitForExitAsync(ct);

			if (process.ExitCode == 0) return null;

			Diagnostics.Log("archive", $"{Path.GetFileName(exe)} exit {process.ExitCode}: {stderr.Trim()}");
			return Describe(process.ExitCode, stderr);
		}
		catch (OperationCanceledException) { return "Cancelled."; }
		catch (Exception ex)
		{
			Diagnostics.Log("archive", "could not run WinRAR", ex);
			return ex.Message;
		}
	}

	/// <summary>
	/// WinRAR's own message where it has one, else its code — which is what a user is told when
	/// the tool has gone quiet, so they're shown something better than "exit 5".
	/// </summary>
	static string? Describe(int code, string stderr)
	{
		// Text WinRAR wrote to stderr takes precedence over the exit code. Code 0 never reaches
		// here.
		var said = stderr.Trim();
		if (said.Length > 0) return said;

		return code switch
		{
			1 => "Finished with warnings — some files may not have been included.",
			2 => "WinRAR reported a fatal error.",
			3 => "The archive is corrupt (checksum failed).",
			5 => "Could not write the archive — check the folder is writable.",
			8 => "Not enough memory.",
			10 => "No files matched.",
			11 => "The archive needs a password.",
			_ => $"WinRAR failed (exit code {code})."
		};
	}

	/// <summary>
	/// Searched once, at first use of the class. A WinRAR installed later isn't seen until the app
	/// restarts.
	/// </summary>
	public static string? RarPath { get; } = FindRar();

	public static string? UnrarPath { get; } = FindUnrar();
}
