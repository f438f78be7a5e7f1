/*
 * Holds one ping reply as an immutable record: shares, machine name, a millisecond figure and
 * optional extras.
 */
using System.Collections.Generic;

namespace FastShare;

/// <summary>
/// Callers may pass only the first three values, since the rest default to null or false.
/// </summary>
public sealed record PingResult(string[] Shares, string MachineName, double Milliseconds, Permissions? Granted = null, bool ShareBackRequested = false, string? HostPeerId = null, IReadOnlyCollection<string>? Caps = null, bool SpeedTestRequested = false, string? Os = null, bool CancelRequested = false);
