/*
 * Asks for one name in a modal window and rejects names that cannot be a file name. Ask builds the
 * dialog, shows it and returns the trimmed text, or null when the dialog does not end with true.
 * OK and Enter pass through IsUsable, while Cancel and Escape close with false without checking.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace FastShare;

/// <summary>
/// A small in-app prompt that asks for a single name.
/// </summary>
public partial class PromptDialog : Window
{
    /// <summary>
    /// Leading and trailing spaces are removed, so both validation and the caller see the trimmed
    /// text.
    /// </summary>
    public string Value => ValueBox.Text.Trim();

    public PromptDialog(Window owner, string title, string label, string initial = "", string? hint = null, string? cancelText = null)
    {
        InitializeComponent();
        Owner = owner;
        Title = title;
        if (cancelText != null) CancelButton.Content = cancelText;
        LabelText.Text = label;
        ValueBox.Text = initial;
        if (hint != null)
        {
            HintText.Text = hint;
            HintText.Visibility = Visibility.Visible;
        }
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            // Pre-select the name so typing replaces it but the extension stays put.
            var stem = Path.GetFileNameWithoutExtension(initial);
            // For "report.pdf" the stem is six characters, so only "report" is selected; a name
            // with no extension, or one whose stem is empty, is selected whole.
            if (stem.Length > 0 && stem.Length < initial.Length)
                ValueBox.Select(0, stem.Length);
            else
                ValueBox.SelectAll();
        };
    }

    /// <summary>Shows the prompt and returns the entered value, or null if cancelled.</summary>
    public static string? Ask(Window owner, string title, string label, string initial = "", string? hint = null, string? cancelText = null)
    {
        var dialog = new PromptDialog(owner, title, label, initial, hint, cancelText);
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }

    private bool IsUsable()
    {
        var name = Value;
        // Rejects empty names, "." and "..", any invalid file-name character, and either directory
        // separator.
        return name.Length > 0 && name != "." && name != ".."
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && !name.Contains(Path.DirectorySeparatorChar) && !name.Contains(Path.AltDirectorySeparatorChar);
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        if (!IsUsable())
        {
            // Replaces any caller hint with the error and keeps the dialog open.
            HintText.Text = "That name cannot be used — avoid \\ / : * ? \" < > |";
            HintText.Visibility = Visibility.Visible;
            return;
        }
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OnOkClick(sender, e);
        else if (e.Key == Key.Escape) DialogResult = false;
    }
}
