namespace FastShare;

/// <summary>
/// What the person answered in the approval dialog. Reject comes first, so a dialog closed
/// without an answer turns the request away as Kick and Esc do.
/// </summary>
public enum ApprovalDecision { Reject, Accept, Block }
