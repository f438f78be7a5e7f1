using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace FastShare;

/// Reads, adds and removes Microsoft Defender folder exclusions through PowerShell.
///
/// <para>Adding or removing an exclusion takes an elevated process, which gives back no output,
/// only an exit code — so that interaction lives here rather than in the caller.</para>
public static class DefenderTune
{
	/// The outcomes of <see cref="ChangeExclusions"/>. `Cancelled` means the UAC prompt was
	/// declined.
	public enum AddResult
	{
		/// <summary>
		/// Also returned when a removal succeeds.
		/// </summary>
		Added,
		Cancelled,
		Failed
	}

	/// What Defender is ignoring. `null` when the list could not be read — a non-zero exit, a
	/// process that is not an administrator, or any failure to run PowerShell.
	///
	/// <para>Lines reading <c>N/A</c> are left out.</para>
	public static List<string>? TryReadExclusions()
	{
		try
		{
			string output =
				RunPowerShell("-NoProfile -NonInteractive -Command \"(Get-MpPreference).ExclusionPath\"", elevated: false, out int code);

			// Lines are trimmed, which drops the \r of CRLF output. Both a non-zero exit and the
			// administrator message count as unreadable.
			return code != 0 || output.Contains("Must be an administrator", StringComparison.OrdinalIgnoreCase) ? null : output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(line => !line.StartsWith("N/A", StringComparison.OrdinalIgnoreCase)).ToList();
		}
		catch
		{
			return null;
		}
	}

	/// Whether `folder` is one Defender will ignore — itself, or a folder beneath an ignored one.
	/// `null` when the answer could not be read, which a caller must not mistake for "no".
	public static bool? IsExcluded(string folder)
	{
		List<string>? excluded = TryReadExclusions();

		if(excluded is null) return null;

		// Both sides go through Normalise, so a trailing separator or relative form does not
		// defeat the match.
		string normalised = Normalise(folder);

		foreach(string raw in excluded)
		{
			string excl = Normalise(raw);

			if(normalised.Equals(excl, StringComparison.OrdinalIgnoreCase)) return true;

			// The separator is appended so that an exclusion of C:\Data covers C:\Data\x but not
			// C:\DataX.
			if(normalised.StartsWith(excl.EndsWith(Path.DirectorySeparatorChar) ? excl : excl + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
				return true;
		}

		return false;
	}

	/// Adds or removes exclusions in one call — one UAC prompt, however many folders.
	///
	/// <para>Blank entries are always skipped — an empty path would exclude <em>everything</em>.
	/// When adding, folders that do not exist are skipped too, because Defender stores the path
	/// verbatim.</para>
	///
	/// <para>Unless the process is already elevated, PowerShell is started through UAC; a declined
	/// prompt reports <c>Cancelled</c>, a non-zero exit reports <c>Failed</c>.</para>
	public static AddResult ChangeExclusions(IReadOnlyCollection<string> folders, bool add)
	{
		// Paths are de-duplicated after normalising, so C:\A and C:\A\ become one entry.
		List<string> candidates = folders
			.Where(f => !string.IsNullOrWhiteSpace(f) && (!add || Directory.Exists(f)))
			.Select(Normalise)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();

		// With nothing to change, no UAC prompt is shown.
		if(candidates.Count == 0) return AddResult.Failed;

		try
		{
			// PowerShell treats the typographic quotes as single quotes as well, so all of them
			// are doubled inside the literal.
			string list = string.Join(",", candidates.Select(f => "'" + f.Replace("'", "''")
				.Replace("\u2018", "\u2018\u2018")
				.Replace("\u2019", "\u2019\u2019")
				.Replace("\u201A", "\u201A\u201A")
				.Replace("\u201B", "\u201B\u201B") + "'"));
			string cmdlet = add ? "Add-MpPreference" : "Remove-MpPreference";
			// -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode gives.
			// The paths then need no command-line quoting.
			string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes($"{cmdlet} -ExclusionPath {list}"));

			// An already elevated process runs PowerShell directly and gets no prompt. In either
			// case the output is ignored and only the exit code matters.
			RunPowerShell($"-NoProfile -NonInteractive -EncodedCommand {encoded}", elevated: !IsElevated(), out int code);

			if(code == 0)
			{
				Diagnostics.Log("defender", $"{(add ? "excluded" : "un-excluded")} {candidates.Count} folder(s): {string.Join("; ", candidates)}");

				return AddResult.Added;
			}

			Diagnostics.Log("defender", $"batch exclusion failed (exit {code})");

			return AddResult.Failed;
		}
		catch(Win32Exception ex) when(ex.NativeErrorCode == 1223) // ERROR_CANCELLED: the UAC prompt was declined
		{
			Diagnostics.Log("defender", "batch exclusion cancelled at UAC prompt");

			return AddResult.Cancelled;
		}
		catch(Exception ex)
		{
			Diagnostics.Log("defender", "batch exclusion could not be attempted", ex);

			return AddResult.Failed;
		}
	}

	/// Which of `folders` nothing covers — the shortfall the dialog offers to cover.
	public static List<string> Uncovered(IEnumerable<string> folders, IEnumerable<string> excluded)
	{
		// Uses the same equal-or-beneath rule as IsExcluded. Only folders that exist are
		// considered.
		List<string> covers = excluded.Where(e => !string.IsNullOrWhiteSpace(e)).Select(Normalise).ToList();

		return folders
			.Where(f => !string.IsNullOrWhiteSpace(f) && Directory.Exists(f))
			.Select(Normalise)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Where(f => !covers.Any(c =>
				f.Equals(c, StringComparison.OrdinalIgnoreCase) ||
				f.StartsWith(c.EndsWith('\\') ? c : c + "\\", StringComparison.OrdinalIgnoreCase)))
			.ToList();
	}

	public static bool IsElevated()
	{
		try
		{
			using WindowsIdentity identity = WindowsIdentity.GetCurrent();

			return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
		}
		catch
		{
			return false;
		}
	}

	static string Normalise(string path)
	{
		// A path that GetFullPath rejects is compared as given.
		try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
		catch
		{
			return path;
		}
	}

	/// <param name="elevated">
	/// UAC's <c>runas</c> — which cannot give us the output, so the exit code is all we get back.
	/// It is needed because Defender will not take exclusions from somebody who is not an
	/// administrator.
	/// </param>
	internal static string RunPowerShell(string arguments, bool elevated, out int exitCode)
	{
		ProcessStartInfo psi = new ProcessStartInfo("powershell.exe")
		{
			Arguments = arguments,
			WindowStyle = ProcessWindowStyle.Hidden,
			CreateNoWindow = true
		};

		if(elevated)
		{
			// The runas verb works only through the shell, and the shell allows no redirection.
			psi.UseShellExecute = true;
			psi.Verb = "runas";
		}
		else
		{
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
		}

		using Process process = Process.Start(psi) ?? throw new InvalidOperationException("PowerShell did not start.");

		// An elevated process's output cannot be redirected, so only the exit code comes back.
		string outputText = elevated ? "" : process.StandardOutput.ReadToEnd();

		process.WaitForExit();

		exitCode = process.ExitCode;

		return outputText;
	}
}
