using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FastShare;

/// <summary>Asking a person for permission to let someone in, with the things they're asking
/// for as switches.</summary>
public partial class ApprovalDialog
{
	/// <summary>What the person said. On <see cref="ApprovalDecision.Accept"/> the choices are in <see cref="Granted"/>.</summary>
	public ApprovalDecision Decision { get; private set; }

	/// <summary>What the person allowed; <see cref="Permissions.ReadOnly"/> until they accept.</summary>
	public Permissions Granted { get; private set; } = Permissions.ReadOnly;

	/// <summary>Whether the person switched on "accept future connections from this computer".</summary>
	public bool AutoApprove => AutoApproveBox.IsChecked == true;

	/// <summary>Whether to tick it up front — when the computer being asked is one already remembered.
	/// A box disabled for an unproven computer stays unticked.</summary>
	public bool AutoApproveSuggested { set => AutoApproveBox.IsChecked = value && AutoApproveBox.IsEnabled; }

	/// <summary>
	/// One entry per offered folder, in the order of pending.AvailableShares. The folder checkboxes
	/// bind two-way to these same objects, so Current reads the person's ticks straight from here.
	/// </summary>
	readonly List<ShareChoice> _choices;

	/// <summary>
	/// Asks stillWaiting once a second whether the request still stands. When it doesn't, the
	/// dialog closes itself with Withdrawn set.
	/// </summary>
	readonly DispatcherTimer _stillWanted;

	/// <summary>Whether somebody has taken this request out of our hands while we were open.</summary>
	public bool Withdrawn { get; private set; }

	/// <param name="nickname">
	/// What the person calls the computer being answered for, when it has a name of its own.
	/// </param>
	public ApprovalDialog(SessionStore.PendingApproval pending, string? nickname = null, Func<bool>? stillWaiting = null)
	{
		InitializeComponent();
		_stillWanted = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
		_stillWanted.Tick += (_, _) =>
		{
			// With no stillWaiting callback the request never lapses, so the dialog stays open
			// until a button or the title bar closes it.
			if (stillWaiting is null || stillWaiting()) return;
			// Stopped first so no further tick runs while the window closes. Withdrawn is set
			// before DialogResult, so it is already true when ShowDialog returns.
			_stillWanted.Stop();
			Withdrawn = true;
			DialogResult = false;
		};
		_stillWanted.Start();
		// Also stops the polling when a button or the title bar closes the dialog.
		Closed += (_, _) => _stillWanted.Stop();

		// A null or whitespace-only nickname falls back to the username. For example, nickname
		// "Office" and user "user1" shows "Office (user1)".
		var shown = string.IsNullOrWhiteSpace(nickname) ? pending.Username : nickname;
		HeadlineText.Text = shown + " wants to connect";
		FromText.Text = string.IsNullOrWhiteSpace(nickname)
			? pending.Username
			: nickname + " (" + pending.Username + ")";

		// Unverified without a nickname, and any other value, leaves IdentityBox collapsed.
		switch (pending.Identity)
		{
			case IdentityCheck.Mismatch:
				AutoApproveBox.IsEnabled = false;
				AutoApproveNote.Text = "Not available: this PC could not prove who it is.";
				// The headline names the username, not the nickname, because this PC couldn't show
				// it is the remembered one the nickname belongs to.
				HeadlineText.Text = pending.Username + " wants to connect";
				FromText.Text = pending.Username + " — claims to be " + shown;
				IdentityText.Text = $"⚠  This can't prove it's the same PC as the {shown} you let in before. "
					+ $"It may be someone else using their ID - or {shown} on an old version or after a reinstall. "
					+ "The switches have been reset to download-only. If you weren't expecting this, Kick.";
				IdentityBox.Visibility = Visibility.Visible;
				break;
			case IdentityCheck.Trusted:
				IdentityText.Text = "✓  Verified — the same PC you let in before.";
				IdentityText.Foreground = (Brush)FindResource("Good");
				IdentityBox.Visibility = Visibility.Visible;
				IdentityBox.Background = Brushes.Transparent;
				IdentityBox.BorderThickness = new Thickness(0);
				IdentityBox.Padding = new Thickness(0);
				break;
			case IdentityCheck.Unverified when !string.IsNullOrWhiteSpace(nickname):
				// Only when there's a name worth quoting — and neutrally, because the person asking
				// hasn't done anything wrong.
				IdentityText.Text = "Their FastShare is an older version, so it can't prove it's the same PC as before.";
				IdentityText.Foreground = (Brush)FindResource("Subtle");
				IdentityBox.Visibility = Visibility.Visible;
				IdentityBox.Background = Brushes.Transparent;
				IdentityBox.BorderThickness = new Thickness(0);
				IdentityBox.Padding = new Thickness(0);
				break;
		}

		AddressText.Text = pending.RemoteAddress;
		IdText.Text = pending.PeerId;

		DownloadSwitch.IsChecked = pending.Suggested.Download;
		SendSwitch.IsChecked = pending.Suggested.Send;
		ModifySwitch.IsChecked = pending.Suggested.Modify;
		DeleteSwitch.IsChecked = pending.Suggested.Delete;

		var previously = pending.Suggested.Shares;
		// A null or empty remembered list ticks every folder. Otherwise folder names match
		// case-insensitively.
		var everything = previously is null or { Count: 0 };
		_choices = pending.AvailableShares
			.Select(name => new ShareChoice { Name = name, IsSelected = everything || previously!.Contains(name, StringComparer.OrdinalIgnoreCase) })
			.ToList();
		ShareChoices.ItemsSource = _choices;

		// One folder needs no deciding.
		if (_choices.Count < 2)
		{
			FoldersHeading.Visibility = Visibility.Collapsed;
			FoldersBox.Visibility = Visibility.Collapsed;
		}
	}

	Permissions Current()
	{
		var picked = _choices.Where(c => c.IsSelected).Select(c => c.Name).ToList();

		// Every folder ticked means all of them, which is recorded as null.
		var shares = picked.Count == _choices.Count ? null : picked;

		// Arguments are positional, so the order matters: Modify comes after the folder list, not
		// next to Send.
		return new Permissions(DownloadSwitch.IsChecked == true, SendSwitch.IsChecked == true,
			DeleteSwitch.IsChecked == true, shares, ModifySwitch.IsChecked == true);
	}

	void OnAcceptClick(object sender, RoutedEventArgs e)
	{
		// Granted is filled only here. Kick, Block, withdrawal and closing by the title bar leave
		// it ReadOnly.
		Decision = ApprovalDecision.Accept;
		Granted = Current();
		DialogResult = true;
	}

	void OnRejectClick(object sender, RoutedEventArgs e)
	{
		Decision = ApprovalDecision.Reject;
		// Kick is the IsCancel button, so Esc lands here too.
		DialogResult = false;
	}

	void OnBlockClick(object sender, RoutedEventArgs e)
	{
		Decision = ApprovalDecision.Block;
		DialogResult = false;
	}
}
