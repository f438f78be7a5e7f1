namespace FastShare;

/// <summary>
/// A host's answer to a session request: its state, the grant once there
/// is one, the id of the request it answers, and an optional reason.
/// </summary>
public sealed record SessionResponse(
    [property: JsonPropertyName("s")] string State,
    [property: JsonPropertyName("g")] SessionGrant? Grant,
    [property: JsonPropertyName("r")] string? RequestId,
    [property: JsonPropertyName("d")] string? Reason = null)
{
    /// <summary>The grant of an approved request; null while pending or when denied.</summary>
    public SessionGrant? ToGrant() => State == "approved" ? Grant : null;
}
