namespace FastShare;

/// <summary>One favourite PC, kept by its peer id.</summary>
public sealed class FavoriteRow : INotifyPropertyChanged
{
    private ConnectionState _state;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string PeerId { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Host { get; init; }
    public int Port { get; init; }
    /// <summary>The code it was last reached by, from its saved entry.</summary>
    public string? Code { get; init; }

    /// <summary>What to dial: the saved code, else a code for its address; null when it was never
    /// reached at an address.</summary>
    public string? Target =>
        !string.IsNullOrWhiteSpace(Code) ? Code : Host is null ? null : ShortCode.Build(Host, Port);

    public ConnectionState State
    {
        get => _state;
        set { if (_state == value) return; _state = value; PropertyChanged?.Invoke(this, new(nameof(State))); }
    }
}
