namespace FastShare;

/// <summary>A transfer that cannot start because the receiving drive is too full. Never kept for
/// resume: resuming would hit the same limit.</summary>
public sealed class NotEnoughSpaceException(string message) : Exception(message);

/// <summary>A transfer the person chose to drop before it started. <see cref="Keep"/> says whether
/// its unfinished-transfer record stays to be offered again.</summary>
public sealed class TransferDiscardedException(string message, bool keep) : Exception(message)
{
    public bool Keep { get; } = keep;
}
