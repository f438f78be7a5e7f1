using System.Windows;

namespace FastShare;

/// <summary>
/// A yes-or-no question with a headline and the detail behind it. DialogResult true means yes.
/// </summary>
public partial class ConfirmDialog : Window
{
    /// <summary>
    /// Whether either button was pressed. Closing the window without choosing leaves it false,
    /// which a caller may treat differently from no.
    /// </summary>
    public bool Answered { get; private set; }

    public ConfirmDialog(Window owner, string title, string headline, string detail, string yesText, string noText)
    {
        InitializeComponent();
        Owner = owner;
        Title = title;
        HeadlineText.Text = headline;
        DetailText.Text = detail;
        YesButton.Content = yesText;
        NoButton.Content = noText;
    }

    private void OnYesClick(object sender, RoutedEventArgs e) { Answered = true; DialogResult = true; }
    private void OnNoClick(object sender, RoutedEventArgs e) { Answered = true; DialogResult = false; }
}
