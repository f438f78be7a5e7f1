using System.Reflection;
using System;

namespace FastShare;

/// <summary>The running build's version and the kind of system it's running on.</summary>
public static class AppVersion
{
	/// <summary>Version of the entry assembly, 0.0.0 when there is none.</summary>
	public static Version Current { get; } = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);

	public static string Text => Current.ToString(3);

	/// <summary>Windows 11 reports as major 10, build 22000+.</summary>
	public static string Device { get; } =
		OperatingSystem.IsWindows()
			? Environment.OSVersion.Version is { Major: 10, Build: >= 22000 } ? "Windows 11"
			: Environment.OSVersion.Version.Major == 10 ? "Windows 10" : "Windows"
		:	OperatingSystem.IsAndroid() ? "Android"
		:	Environment.OSVersion.Platform.ToString();
}
