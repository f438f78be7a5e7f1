namespace FastShare;

/// <summary>How transfers are put into words, the same in every list.</summary>
public static class TransferWording
{
    // What the reasons a transfer meets say when the link, not the file, was the trouble.
    private static readonly string[] NetworkWords =
    [
        "connection", "timed out", "timeout", "nothing moved", "nothing arrived", "mid-chunk",
        "sending the request", "ended prematurely", "transport", "network", "unreachable", "reset",
    ];

    /// <summary>↑ when the data left this PC, ↓ when it came in.</summary>
    public static string Arrow(bool sent) => sent ? "↑" : "↓";

    /// <summary>Which way a row's data went and who ran it.</summary>
    public static string Direction(bool sent, bool peerDriven) => (sent, peerDriven) switch
    {
        (true, false) => "Sent",
        (false, false) => "Downloaded",
        (true, true) => "Downloaded from you",
        (false, true) => "Sent to you",
    };

    /// <summary>
    /// Whether a failure reads like the network rather than the file, so trying again can help.
    /// Only the reason counts: for "name: reason" the text after the last ": ", so a file called
    /// "network.txt" proves nothing.
    /// </summary>
    public static bool LooksLikeNetwork(string message)
    {
        int separator = message.LastIndexOf(": ", StringComparison.Ordinal);
        string reason = separator > 0 ? message[(separator + 2)..] : message;
        return NetworkWords.Any(w => reason.Contains(w, StringComparison.OrdinalIgnoreCase));
    }
}
