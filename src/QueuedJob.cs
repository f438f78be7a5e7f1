using System.ComponentModel;

namespace FastShare;

// The transfer queue runs jobs one at a time in the order they were queued — several IDM
// downloads at once only mean several copies of the same bandwidth-hungry transfer.
public sealed class QueuedJob : INotifyPropertyChanged
{
    private bool _running;
    public required TransferDirection Direction { get; init; }
    public required string Description { get; init; }     // what the dashboard row says
    public required Func<Task> Run { get; init; }         // starts the real transfer and waits for it
    public Connection With { get; init; }                 // which remote (null while logged out)
    public SessionRow WaitingRow { get; set; }            // the "waiting" line this job owns

    // The "you're Nth in the transfer queue" line above it; AnnouncedPosition is the number
    // last put there, so a move only rewrites the line when it changed.
    public int AnnouncedPosition { get; set; }

    /// <summary>
    /// Every set raises the notification, even when the value is unchanged.
    /// </summary>
    public bool Running
    {
        get => _running;
        // Only Label is announced, because its running/waiting suffix reads this flag; nothing is
        // raised under the name Running.
        set { _running = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label))); }
    }

    // Download on the way down (even deleting a remote file takes its bytes with it),
    // upload for anything that writes to the remote.
    public string Label => (Direction == TransferDirection.Download ? "↓" : "↑") + "  " + Description + (Running ? "   — running" : "   — waiting");

    /// <summary>
    /// Null until something subscribes, hence the ?. in the setter.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;
}
