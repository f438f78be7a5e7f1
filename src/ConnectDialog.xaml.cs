using System.Windows;

namespace FastShare;

/// <summary>
/// Runs one attempt to connect while saying so. Success closes it with DialogResult true; Cancel
/// cancels the attempt; a failure stays on screen with its message, which is written for the user.
/// </summary>
public partial class ConnectDialog : Window
{
    private readonly CancellationTokenSource _cancel = new();
    private bool _running = true;

    public ConnectDialog(Window owner, string name, Func<CancellationToken, Task> attempt, bool connectingToOurselves)
    {
        InitializeComponent();
        Owner = owner;
        HeadlineText.Text = connectingToOurselves ? $"Connecting to {name} on this network…" : $"Connecting to {name}…";
        Loaded += async (_, _) =>
        {
            try
            {
                await attempt(_cancel.Token);
                _running = false;
                DialogResult = true;
            }
            catch (Exception e)
            {
                _running = false;
                // Cancelled here: there is nothing to report.
                if (_cancel.IsCancellationRequested) { DialogResult = false; return; }
                Diagnostics.Log("connect", $"connecting to {name} failed", e);
                Progress.Visibility = Visibility.Collapsed;
                // Not cancelled here: the first ping ran out of time.
                MessageText.Text = e is OperationCanceledException
                    ? $"{name} did not answer: check the code and that it is sharing."
                    : e.Message;
                MessageText.Visibility = Visibility.Visible;
                CancelButton.Content = "Close";
            }
        };
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        if (_running) Cancel();
        else DialogResult = false;
    }

    /// <summary>While the attempt runs, closing only cancels it; the dialog closes once it has stopped.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (_running) { e.Cancel = true; Cancel(); }
        base.OnClosing(e);
    }

    private void Cancel()
    {
        _cancel.Cancel();
        CancelButton.IsEnabled = false;
        HeadlineText.Text = "Cancelling…";
    }
}
