namespace FastShare;

/// <summary>
/// A machine asking a host for a session: who it is, and, when it has a
/// device key, the proof that it holds that key.
/// </summary>
public sealed record SessionRequest(
    [property: JsonPropertyName("id")] string PeerId,
    [property: JsonPropertyName("u")] string Username,
    // Everything past PeerId and Username is optional, so requests from
    // older clients that sent only those two still deserialize.
    [property: JsonPropertyName("m")] string? MachineName = null,
    [property: JsonPropertyName("k")] string? PublicKey = null,
    [property: JsonPropertyName("n")] string? Nonce = null,
    // Proof of possession of PublicKey.
    [property: JsonPropertyName("sig")] string? Signature = null,
    [property: JsonPropertyName("c")] string? Code = null,
    // Reported platform (e.g. "windows", "macos", "ios").
    [property: JsonPropertyName("os")] string? Os = null);

/// <summary>
/// What the connecting machine gets back: the bearer token its next
/// connection presents, and what that token is currently worth.
/// </summary>
public sealed record SessionGrant(
    [property: JsonPropertyName("t")] string Token,
    [property: JsonPropertyName("p")] Permissions Permissions,
    [property: JsonPropertyName("h")] string HostName,
    [property: JsonPropertyName("c")] string? Code = null);

/// <summary>
/// The state of a session request, with the grant once there is one and
/// an optional reason.
/// </summary>
public sealed record SessionStatus(
    [property: JsonPropertyName("s")] string State,
    [property: JsonPropertyName("g")] SessionGrant? Grant,
    [property: JsonPropertyName("d")] string? Reason = null);
