namespace FastShare;

/// <summary>
/// A machine asking a host for a session: who it is, and, when it has a
/// device key, the proof that it holds that key.
/// </summary>
public sealed record SessionRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] string PeerId,
    [property: System.Text.Json.Serialization.JsonPropertyName("u")] string Username,
    // Everything past PeerId and Username is optional, so requests from
    // older clients that sent only those two still deserialize.
    [property: System.Text.Json.Serialization.JsonPropertyName("m")] string? MachineName = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("k")] string? PublicKey = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("n")] string? Nonce = null,
    // Proof of possession of PublicKey.
    [property: System.Text.Json.Serialization.JsonPropertyName("sig")] string? Signature = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("c")] string? Code = null,
    // Reported platform (e.g. "windows", "macos", "ios").
    [property: System.Text.Json.Serialization.JsonPropertyName("os")] string? Os = null);

/// <summary>
/// What the connecting machine gets back: the bearer token its next
/// connection presents, and what that token is currently worth.
/// </summary>
public sealed record SessionGrant(
    [property: System.Text.Json.Serialization.JsonPropertyName("t")] string Token,
    [property: System.Text.Json.Serialization.JsonPropertyName("p")] Permissions Permissions,
    [property: System.Text.Json.Serialization.JsonPropertyName("h")] string HostName,
    [property: System.Text.Json.Serialization.JsonPropertyName("c")] string? Code = null);

/// <summary>
/// The state of a session request, with the grant once there is one and
/// an optional reason.
/// </summary>
public sealed record SessionStatus(
    [property: System.Text.Json.Serialization.JsonPropertyName("s")] string State,
    [property: System.Text.Json.Serialization.JsonPropertyName("g")] SessionGrant? Grant,
    [property: System.Text.Json.Serialization.JsonPropertyName("d")] string? Reason = null);
