/*
 * Keeps a background loop long-polling a peer's API for as long as the connection lasts. A Changed
 * result refreshes that connection on the UI thread and polls again. Any other result is logged,
 * shown in the status bar and ends the loop after the connection is closed. A host that stopped
 * sharing also gets a message box.
 */
namespace FastShare;

public partial class MainWindow : Window
{
    #region Talking to peers

    /// <summary>Watches a connection until its host ends the session — whether they stopped sharing or
    /// closed. We only have our long-poll going, so this is how we find out, and it's what keeps
    /// a dead connection from lingering as "connected" with no way to tell.</summary>
    void WatchConnection(Connection connection)
    {
        var api = connection.Api!;
        var cancel = new CancellationTokenSource();
        // Storing the token source on the connection lets code holding it cancel this loop.
        connection.Watch = cancel;

        _ = Task.Run(async () =>
        {
            while (!cancel.IsCancellationRequested)
            {
                var result = await api.WatchAsync(cancel.Token);
                // The poll may return after cancellation, so its result is ignored then.
                if (cancel.IsCancellationRequested) break;

                if (result == ApiClient.WatchResult.Changed)
                {
                    try
                    {
                        // InvokeAsync yields a task wrapping the lambda's task, so both awaits
                        // make the next poll wait until the refresh has finished.
                        await await Dispatcher.InvokeAsync(async () =>
                        {
                            // The connection may have been removed while the poll was pending, so
                            // membership is rechecked on the UI thread.
                            if (!_connections.Contains(connection)) return;
                            await RefreshOneAsync(connection);
                        });
                    }
                    catch (TaskCanceledException) { break; }
                    continue;
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    if (!_connections.Contains(connection)) return;

                    bool stoppedSharing = result == ApiClient.WatchResult.HostStopped;
                    string note = result switch
                    {
                        ApiClient.WatchResult.HostStopped => $"{connection.Name} stopped sharing",
                        ApiClient.WatchResult.HostClosed => $"{connection.Name} closed FastShare",
                        _ => $"{connection.Name} disconnected you",
                    };

                    ActivityLog.Note(TransferDirection.Download, note, kind: LogKind.Network);
                    Diagnostics.Log("connect", $"watch on {connection.Name} ended: {result}");
                    FlashStatus(note);
                    var name = connection.Name;
                    CloseConnection(connection);

                    if (stoppedSharing)
                        MessageBox.Show(this, $"{name} has stopped sharing.\n\nTheir folders are no longer available. You can reconnect once they start sharing again.",
                            "Sharing stopped", MessageBoxButton.OK, MessageBoxImage.Information);
                });

                // Every non-Changed result ends the watch, even when the dispatcher callback
                // returned early.
                break;
            }
        });
    }

    #endregion
}
