namespace FastShare;

/// <summary>
/// Transfers and Activity pick a log view; Network and Transfer say what a note is about.
/// </summary>
public enum LogKind { Transfers, Activity, Network, Transfer }

/// <summary>Which way data moves, seen from this PC.</summary>
public enum TransferDirection { Download, Upload }
