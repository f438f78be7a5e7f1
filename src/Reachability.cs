namespace FastShare;

/// <summary>
/// Whether other PCs can reach this one: a connection to the public host on the sharing port.
/// The last result is kept for the Settings window, and each new one is announced (on any thread).
/// </summary>
public static class Reachability
{
    /// <summary>What the check found. Brush is a theme resource key ("Good", "Bad", "Subtle").</summary>
    public sealed record Result(string Headline, string Brush, string? Explanation, string Detail);

    public static Result? Last { get; private set; }

    public static event Action<Result>? Updated;

    public static async Task<Result> CheckAsync(string host, int port)
    {
        var state = await Diagnostics.CheckPortAsync(host, port);
        var result = state switch
        {
            Diagnostics.PortState.Open => new Result("Reachable", "Good", $"{host}:{port} accepted a connection.",
                "Other PCs can reach you with your code."),
            Diagnostics.PortState.Closed => new Result("Not reachable", "Bad", $"{host}:{port} refused the connection.",
                $"Forward port {port} on your router to this PC, or people outside your network cannot reach you."),
            _ when string.IsNullOrWhiteSpace(host) => new Result("Not checked", "Subtle", null,
                "Your public address is not known yet."),
            _ => new Result("Unknown", "Subtle", $"{host}:{port} did not answer in time.",
                "The port could not be tested. A firewall may be dropping the connection."),
        };
        Last = result;
        Updated?.Invoke(result);
        return result;
    }
}
