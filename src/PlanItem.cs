namespace FastShare;

/// One file a transfer will do when it replays its stored plan.
/// ModifiedUnixMs carries the scan's modified time through too;
/// zero wherever none was supplied.
public sealed record PlanItem(string Remote, string Local, long Size, long ModifiedUnixMs = 0);
