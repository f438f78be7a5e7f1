namespace FastShare;

/// <summary>One shared folder in the approval dialog, ticked or not.</summary>
public sealed class ShareChoice
{
	public required string Name { get; init; }

	/// <summary>
	/// Flipped by the row checkbox's two-way binding when the person ticks or unticks it.
	/// </summary>
	public bool IsSelected { get; set; } = true;
}
