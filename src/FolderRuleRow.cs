/*
 * Holds one display row pairing a named path and share flag with an optional rule and its summary
 * text.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace FastShare;

public sealed class FolderRuleRow
{
    public required string Name { get; init; }
    public required string Path { get; init; }
    public bool IsShare { get; init; }
    public FolderRule Rule { get; init; }
    /// <summary>
    /// A row with no rule shows "no limits".
    /// </summary>
    public string Summary => Rule?.Summary ?? "no limits";
}
