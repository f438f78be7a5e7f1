namespace FastShare;

/// <summary>Whether a saved PC answered: not asked yet, online, or not reachable.</summary>
public enum ConnectionState { Unknown, Online, Unreachable }

/// <summary>One saved PC in the Recent list.</summary>
public sealed class ConnectionRow(SavedConnection model) : INotifyPropertyChanged
{
    private ConnectionState _state;

    public event PropertyChangedEventHandler? PropertyChanged;

    public SavedConnection Model { get; } = model;
    public string DisplayName => Model.DisplayName;

    public ConnectionState State
    {
        get => _state;
        set { if (_state == value) return; _state = value; PropertyChanged?.Invoke(this, new(nameof(State))); }
    }

    /// <summary>Shows a name changed on the model.</summary>
    public void RefreshName() => PropertyChanged?.Invoke(this, new(nameof(DisplayName)));
}
