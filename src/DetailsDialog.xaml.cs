using System.Windows;
using System.Windows.Controls;

namespace FastShare;

/// A small list with the full detail behind a count — every file that was left out, every
/// folder somebody else owns.
///
/// <para>When failures are handed over, the window carries a two-way switch: <c>All files</c>
/// (the default) or <c>Failed</c>. A caller can open it already set to <c>Failed</c>.</para>
///
/// <para>In the <c>Failed</c> view each entry of the form <c>name: error</c> is split over two
/// lines, the error indented below the name.</para>
public partial class DetailsDialog : Window
{
	// `All files` and `Failed` are two views of one list, swapped by replacing the ItemsSource
	// of `Lines`.
	readonly IReadOnlyList<string> _all;
	/// <summary>
	/// For example, "a.txt: Access denied" becomes "a.txt" and "    Access denied". The split is at
	/// the last ": ", and an entry without one, or starting with one, stays whole.
	/// </summary>
	readonly IReadOnlyList<string> _failed; // pre-flattened once
	IReadOnlyList<string> _shown;

	public DetailsDialog(
		Window owner,
		string heading,
		IReadOnlyList<string> lines,
		IReadOnlyList<string>? failed = null,
		bool showFailed = false
	)
	{
		InitializeComponent();

		Owner = owner;
		Heading.Text = heading;
		_all = lines;
		_shown = lines;
		_failed = (failed ?? []).SelectMany(f =>
		{
			int i = f.LastIndexOf(": ", StringComparison.Ordinal);

			return i <= 0 ? new[] { f } : new[] { f[..i], "    " + f[(i + 2)..] };
		}).ToList();

		// Without failures the switch stays collapsed and only the full list is shown.
		if(failed is { Count: > 0 })
		{
			Switch.Visibility = Visibility.Visible;
			AllButton.Content = "All files";
			// The count is of failed entries as handed over, not of the flattened lines.
			FailedButton.Content = $"Failed ({failed.Count:N0})";

			// A caller that opens on the failures gets that view first.
			if(showFailed) FailedButton.IsChecked = true;
		}

		Lines.ItemsSource = _shown;
	}

	void OnViewChanged(object sender, RoutedEventArgs e)
	{
		// Fires once during `InitializeComponent`, before `Lines` is connected.
		if(Lines is null) return;

		_shown = FailedButton.IsChecked == true ? _failed : _all;
		Lines.ItemsSource = _shown;
	}

	void OnCopyClick(object sender, RoutedEventArgs e)
	{
		// Copies the current view. A clipboard that cannot be opened is ignored.
		try { Clipboard.SetText(string.Join(Environment.NewLine, _shown)); }
		catch
		{
		}
	}

	void OnCloseClick(object sender, RoutedEventArgs e)
	{
		Close();
	}
}
