/*
 * Turns each named chrome color into a frozen solid brush from one of two hex palettes, picked by
 * the dark flag, and stores it in the application resources under a fixed key. Apply reads
 * Application.Current, so it needs a running WPF application.
 */
using System.Windows;
using System.Windows.Media;

namespace FastShare;

/// <summary>
/// Every chrome color, as frozen brushes in the application resources, in a light
/// and a dark set.
/// </summary>
public static class Theme
{
    /// <summary>
    /// Set only by Apply, before any brush is replaced, so it reports the last palette requested.
    /// </summary>
    public static bool IsDark { get; private set; }

    /// <summary>Sets the brushes every view binds to.</summary>
    public static void Apply(bool dark)
    {
        IsDark = dark;
        var resources = Application.Current.Resources;
        // Keys are assigned through the indexer, so a second call replaces each brush instead of
        // failing on a duplicate key.
        Set("Chrome", dark ? "#202020" : "#F3F3F3");
        Set("Content", dark ? "#1B1B1B" : "#FFFFFF");
        Set("Line", dark ? "#333333" : "#E0E0E0");
        Set("Text", dark ? "#F0F0F0" : "#1A1A1A");
        Set("Subtle", dark ? "#A8A8A8" : "#5A5A5A");
        Set("Accent", dark ? "#4CC2FF" : "#0078D4");
        Set("OnAccent", dark ? "#0A1A22" : "#FFFFFF");
        Set("Good", dark ? "#6CCB5F" : "#107C10");
        Set("Bad", dark ? "#FF6B5E" : "#C42B1C");
        Set("Idle", dark ? "#6E6E6E" : "#9A9A9A");
        Set("ButtonBg", dark ? "#2D2D2D" : "#FDFDFD");
        Set("ButtonBorder", dark ? "#3F3F3F" : "#CCCCCC");
        Set("ButtonHover", dark ? "#383838" : "#EAEAEA");
        Set("InputBg", dark ? "#2B2B2B" : "#FFFFFF");
        Set("HeaderBg", dark ? "#262626" : "#F3F3F3");
        Set("RowHover", dark ? "#454545" : "#F0F0F0");
        Set("RowSelected", dark ? "#0F3A5A" : "#CCE4F7");
        Set("ItemSelected", dark ? "#494949" : "#CCE4F7");
        Set("ItemSelectedBorder", dark ? "#DADADA" : "#99C9EF");
        Set("FolderGlyph", dark ? "#E8B931" : "#DCA612");
        Set("PersonGlyph", dark ? "#F2F2F2" : "#0A63B8");
        Set("FileGlyph", dark ? "#A0A0A0" : "#6E6E6E");
        Set("DangerBg", dark ? "#3A1F1D" : "#FDF3F2");
        Set("DangerBorder", dark ? "#5E2C27" : "#E8B4AE");

        void Set(string key, string hex)
        {
            // An unparsable hex string throws here, leaving keys set after it unchanged.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Frozen brushes are read-only and can be used from any thread.
            brush.Freeze();
            resources[key] = brush;
        }
    }
}
