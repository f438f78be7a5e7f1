namespace FastShare;

/// <summary>One line of the Browse tab's left tree: a connection (a root) or one of its shares.</summary>
public sealed class SidebarRow
{
    public required Connection Owner { get; init; }

    /// <summary>The share's name; null for the connection's own root row.</summary>
    public string? Share { get; init; }

    public string Label { get; init; } = "";

    public bool IsRoot => Share is null;

    /// <summary>Where opening the row goes: "" is the connection's top level, else the share.</summary>
    public string RemotePath => Share ?? "";
}
