using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace FastShare;

/// <summary>Small tree walks the window's mouse handlers share.</summary>
public static class WpfHelpers
{
    /// <summary>The row a mouse event happened on (a ListViewItem is one too), or null over empty
    /// space, a header or a scroll bar.</summary>
    public static ListBoxItem? FindListBoxItem(DependencyObject? source) => FindAncestor<ListBoxItem>(source);

    /// <summary>The nearest T at or above source. Text runs are not visuals, so they are climbed
    /// through the logical tree.</summary>
    public static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        while (source is not null and not T)
            source = source is Visual or Visual3D ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        return source as T;
    }
}
