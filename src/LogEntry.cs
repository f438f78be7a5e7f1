namespace FastShare;

/// <summary>One line of the activity log.</summary>
public sealed class LogEntry
{
    public DateTime Time { get; init; } = DateTime.Now;
    public required string Text { get; init; }
    public LogKind Kind { get; init; } = LogKind.Transfer;
    public TransferDirection Direction { get; init; }
    /// <summary>Errors go to the error dialog and are never listed.</summary>
    public bool IsError { get; init; }
    /// <summary>The files an entry stands for, opened in the details dialog.</summary>
    public IReadOnlyList<string>? Details { get; init; }
}
