using System.Windows;
using System.Windows.Controls;

namespace FastShare;

// "This file already exists" — shown once for a batch, not once per file.
public partial class OverwriteDialog : Window
{
    // A big batch (500 files) would otherwise hide its buttons off the bottom of the dialog
    // the moment the name list grew past the screen.
    private const int Collapsed = 3, Expanded = 10;
    private const double LineHeight = 20;

    private readonly IReadOnlyList<string> _names;
    /// <summary>
    /// Starts as Cancel, so closing the window without pressing a button counts as cancelling the
    /// batch.
    /// </summary>
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;

    public OverwriteDialog(Window owner, IReadOnlyList<string> names, string where, string verb)
    {
        InitializeComponent();
        Owner = owner;
        _names = names;

        HeadlineText.Text = $"This will overwrite {names.Count:N0} file(s) {where}";
        SkipButton.Content = "Skip these, " + verb + " the rest";
        NamesList.ItemsSource = names.Take(Collapsed).ToList();
        // For 500 names this reads "Show more (497 more)"; with three or fewer the count is zero
        // or negative, but the button is then hidden.
        MoreButton.Content = $"Show more ({names.Count - Collapsed:N0} more)";
        MoreButton.Visibility = names.Count > Collapsed ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnMoreClick(object sender, RoutedEventArgs e)
    {
        NamesList.ItemsSource = _names;                       // all of them
        NamesScroller.MaxHeight = Expanded * LineHeight;                     // then it scrolls instead of running off the screen
        NamesScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        MoreButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Overwrite and skip both close with DialogResult true; callers tell them apart by Result.
    /// </summary>
    private void OnOverwriteClick(object sender, RoutedEventArgs e) { Result = MessageBoxResult.Yes; DialogResult = true; }
    private void OnSkipClick(object sender, RoutedEventArgs e) { Result = MessageBoxResult.No; DialogResult = true; }
    private void OnCancelClick(object sender, RoutedEventArgs e) { Result = MessageBoxResult.Cancel; DialogResult = false; }
}
