namespace FastShare;

public partial class MainWindow
{
    private LogKind _logView = LogKind.Transfers;

    // While a background task is reporting through the app's own dialog nothing else opens over
    // it, or the two argue about which problem comes first.
    private bool _errorDialogOpen;

    private double[] _transferColumnDesign;

    // The most complete transfer log a sitting keeps: after this everything carries on, it is just
    // not remembered.
    private const int MaxHistory = 2000;

    // The complete, per-file record of a transfer is what makes it expandable, so it is only kept
    // for the newest transfers. Past that the counters remain and the expander says so.
    private const int HistoryDetailKept = 100;

    private const int HistoryNameCap = 2000;

    private DispatcherTimer _flashTimer;

    // The sidebar and the tab bar tell the same story, so one writes the other rather than two
    // pieces of code holding a copy each. Nested move handling would be taken over by every
    // programmatic selection made while answering the first one.
    private bool _syncingSidebar;

    // Cut or copy. Only one is remembered, and only until it is pasted.
    private bool _clipboardIsCut;

    private volatile ShareServer _tunnelHost;
    private Task _tunnelHostStarting;

    // One answer at a time, and a dead peer is a dead peer only after several unanswered questions.
    private bool _pinging;

    // Roughly how long a dead peer is waited out before the session admits it is gone.
    private const int PingsBeforeGivingUp = 4;

    private bool _defenderDeclined;

    // Read from the same counters the tracker already uses once a second, and only while the panel
    // is open to be looked at.
    private DispatcherTimer _devTimer;
    private TimeSpan _devLastCpu;
    private long _sysIdle, _sysBusyTotal, _tcpSent, _tcpResent;
    private bool _devPushing;

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    // The rule panel writes a folder's permissions into the text boxes as it moves between
    // folders; those writes are answering the selection, not changing anything, and must not be
    // written to disk or counted as the person's first answer.
    private bool _suppressRuleWrite;

    // What is found on the network, per seeking window.
    private DispatcherTimer _lanTimer;
    private bool _lanLooking;

    private IDisposable _lanResponder;
    private int _lanResponderPort;

    private bool _pausingForClose;

    private DateTime _pendingSavedUtc;

    private bool _selectingForMenu;

    // The peer editor writes a session's permissions into its boxes as the selection moves
    // between peers; those writes answer the selection and must not be granted or saved.
    private bool _suppressPeerWrite;

    // One check at a time; the interval does not make a finishing one overlap the next.
    private bool _checkingPort;

    private bool _approvalShowing;

    // How long a transfer has sat with nothing carrying it, and for how long that is waited.
    private int _pendingRetries;
    private DateTime? _idleSinceUtc;

    // Marked at the end of the list when the outcome is to be a shutdown. The list itself says
    // nothing about that, and a finished copy looks no different from an earlier one.
    private const string ShutdownSuffix = "  · PC shuts down when done";

    private bool _speedTesting;

    // Where a press started and what it was on, for what a drag does with it.
    private Point _dragOrigin;
    private bool _dragArmed;

    // A drag in progress, and the drop target it is currently resolved to.
    private DragGhost _ghost;
    private ShellDrop.Target _dropTarget;

    // The pointer's end of the selection, and whether that selection is a marquee to keep up with.
    private Point? _marqueeFrom;

    private string _planSourceDrive;

    private bool _deleting;

    private const int AutoAttempts = 3;

    // Checked once a second, only while an update is actually being offered.
    private DispatcherTimer _updateTimer;
    private string _updateOffered;

    // This install's identity, read at startup.
    private ECDsa _identity;

    // The live connection, assigned the moment it is created: a connection that fails, or that is
    // replaced, is still the one to close.
    private Connection _active;

    // What was granted here. Forgotten when the session goes.
    private TunnelService _tunnel;

    // The standing invitation for this PC and what it established, while it is needed.
    private string _grantToken;
    private string _reversePeerId;
    private Connection _reverseConnection;

    // This session's share activity, for the Transfers tab.
    private TransferStats _downStats;
    private TransferStats _upStats;
    private double _servedInRate;
    private double _servedOutRate;

    // What the other PC is doing, as it reports it.
    private string _peerActivity;

    // The state of the label, so it is redrawn only when it says something new.
    private bool _peerTextShown;

    // The fastest this session has moved anything, per wall-clock second.
    private double _peakRate;

    // How often the rates shown are recomputed; between ticks they only count down.
    private DispatcherTimer _uiTimer;
    private DispatcherTimer _pingTimer;

    private DispatcherTimer _statusTimer;
    private DispatcherTimer _refreshTimer;
    private bool _refreshing;

    // What this PC has carried across sittings, as it stood when the session began. The totals on
    // screen are this plus what has moved since, so they only ever grow while the window is open.
    private long _baseDownBytes, _baseUpBytes;
    private long _baseDownFiles, _baseUpFiles;
    private bool _sortDescending;

    private const int MaxLogEntries = 2000;

    // ---- System tray ----
    private TrayIcon _tray;
    private bool _toldAboutTray;
    private int _notificationsShowing;
    private DispatcherTimer _trayFallback;
    private bool _quitRequested;
    private bool _shutdownDone;
    private bool _shuttingDown;

    private void OnActivityAppended(LogEntry entry)
    {
        // Entries can arrive from background work, so both lists are only touched on the
        // dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            _allLog.Add(entry);
            // The full list keeps errors too and drops its oldest entries past the cap.
            while (_allLog.Count > MaxLogEntries)
                _allLog.RemoveAt(0);
            // An error goes to the dialog, never into the visible activity list, and does not
            // scroll it.
            if (entry.IsError) { ShowError(entry.Text); return; }
            _log.Add(entry);
            while (_log.Count > MaxLogEntries)
                _log.RemoveAt(0);
            if (LogList.IsVisible) LogList.ScrollIntoView(entry);
        });
    }

    /// <summary>
    /// While a shutdown is waiting on the transfer, errors are dropped rather than queued, so no
    /// dialog can hold the PC up. Otherwise every message is queued, and only the call that finds
    /// no dialog open schedules one.
    /// </summary>
    private void ShowError(string message)
    {
        if (ShutdownWhenDone)
            return;
        _pendingErrors.Add(message);
        if (_errorDialogOpen)
            return;
        _errorDialogOpen = true;
        // Idle priority lets a burst of errors arriving together gather into one dialog instead of
        // one each.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            var distinct = _pendingErrors.Distinct().ToList();
            _pendingErrors.Clear();
            // Duplicates are shown once and at most 12 are listed. For example, 15 distinct
            // problems give 12 bullets and "…and 3 more".
            string detail = string.Join(Environment.NewLine, distinct.Take(12).Select(t => "  • " + t));
            if (distinct.Count > 12)
                detail += $"{Environment.NewLine}  …and {distinct.Count - 12:N0} more";
            string title = distinct.Count == 1 ? "Something went wrong" : $"{distinct.Count:N0} problems";
            MessageBox.Show(this, detail, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            // This has to be cleared before the re-call below, or ShowError would only queue and
            // return.
            _errorDialogOpen = false;
            // These errors arrived while the dialog was up. All but the last go back in the queue
            // in order, and the last goes through ShowError so one more dialog opens for the lot.
            if (_pendingErrors.Count > 0)
            {
                var repeats = _pendingErrors.ToList();
                _pendingErrors.Clear();
                for (int i = 0; i < repeats.Count - 1; i++) _pendingErrors.Add(repeats[i]);
                ShowError(repeats[^1]);
            }
        });
    }

    private void OnLogViewChanged(object sender, SelectionChangedEventArgs e)
    {
        // A change raised while the controls are still being built belongs to nothing yet.
        if (LogViewPicker == null || TransferLog == null || FailedLog == null) return;

        int index = LogViewPicker.SelectedIndex;
        // The failed-files view counts as the transfers kind, and only index 1 is activity.
        _logView = index == 1 ? LogKind.Activity : LogKind.Transfers;
        TransferLog.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
        LogList.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
        FailedLog.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;
        // Attached on the first visit to the failed view.
        if (FailedLog.ItemsSource == null) FailedLog.ItemsSource = _failedFiles;
        UpdateTransferEmpty();
        RefilterLog();
    }

    /// <summary>
    /// Keeps every file that could not move, newest first, each remembering its transfer so a
    /// double-click opens that transfer's full report worded for what failed.
    /// </summary>
    private void AddFailedFiles(SessionRow row, IReadOnlyList<string> errors)
    {
        // Walked backwards because each row is inserted at the top. The errors then end up
        // newest-first in their original order.
        foreach (var error in errors.Reverse())
        {
            // The last ": " splits file from reason, so a name that itself contains ": " stays
            // whole. With no separator, or one at the very start, the whole text is the name and
            // the reason is empty.
            int separator = error.LastIndexOf(": ", StringComparison.Ordinal);
            _failedFiles.Insert(0, new FailedFileRow(
                DateTime.UtcNow, row.Peer, TransferWording.Direction(row.Entry.Sent, row.Entry.PeerDriven),
                separator > 0 ? error[..separator] : error, separator > 0 ? error[(separator + 2)..] : "", row));
        }
        // Trimmed from the end, which holds the oldest failures.
        while (_failedFiles.Count > MaxLogEntries)
            _failedFiles.RemoveAt(_failedFiles.Count - 1);
    }

    private void OnFailedRowActivated(object sender, MouseButtonEventArgs e)
    {
        if (FailedLog.SelectedItem is FailedFileRow row)
            OpenTransferDetails(row.Row, failedOnly: true);
    }
    private void RefilterLog()
    {
        // Rebuilt from the full list without errors, which are only ever shown through the dialog.
        _log.Clear();
        foreach (var entry in _allLog)
        {
            if (entry.IsError) continue;
            _log.Add(entry);
        }
    }

    /// <summary>
    /// Shows or hides the empty message for whichever transfer view is in front: the friendlier
    /// message applies whenever there is nothing to list, not only to the plain transfers view.
    /// </summary>
    private void UpdateTransferEmpty()
    {
        int view = LogViewPicker?.SelectedIndex ?? 0;
        TransferLogEmpty.Text = view == 2
            ? "No files have failed this session."
            : "Nothing has moved yet this session.";
        // && binds before ||. The activity view (index 1) never shows the empty message.
        bool empty = view == 0 && _transfers.Count == 0 || view == 2 && _failedFiles.Count == 0;
        TransferLogEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Adds a transfer's running row.</summary>
    private SessionRow AddTransferRow(HistoryEntry entry)
    {
        var row = new SessionRow { Entry = entry };
        _transfers.Insert(0, row);
        // Running rows are capped at 400, with the oldest dropped from the bottom.
        while (_transfers.Count > 400)
            _transfers.RemoveAt(_transfers.Count - 1);
        UpdateTransferEmpty();
        return row;
    }

    /// <summary>A row's numbers, for the running sample and for its end.</summary>
    private static void UpdateRow(SessionRow row, long bytes, long files, long folders, double seconds, double rate, long total = 0)
    {
        row.Entry.Bytes = bytes;
        row.Entry.Files = files;
        row.Entry.Folders = folders;
        row.Entry.Seconds = seconds;
        row.LiveRate = rate;
        // A zero total means not known in this sample and leaves an earlier total in place.
        if (total > 0) row.Total = total;
        row.Sample(seconds, bytes);
        row.Refresh();
    }

    /// <summary>
    /// Keeps the columns fitted as the window is resized, and the progress bars keep the width
    /// they should have.
    /// </summary>
    private void OnTransferLogSizeChanged(object sender, SizeChangedEventArgs e)
    {
        FitTransferColumns();
    }

    private void FitTransferColumns()
    {
        if (TransferLog.View is not GridView grid || TransferLog.ActualWidth <= 0) return;
        // Design widths are taken once, from the first layout, with auto widths counted as 100.
        // Later fits scale from these, never from the last fitted widths, so resizing does not
        // compound.
        _transferColumnDesign ??= grid.Columns.Select(c => double.IsNaN(c.Width) ? 100 : c.Width).ToArray();
        // Room is left for the vertical scrollbar plus a small margin.
        double width = TransferLog.ActualWidth - SystemParameters.VerticalScrollBarWidth - 8;
        int fixedIndex = grid.Columns.ToList().FindIndex(c => Equals(c.Header, "Progress"));
        double fixedWidth = fixedIndex >= 0 ? _transferColumnDesign[fixedIndex] : 0;
        double designTotal = _transferColumnDesign.Where((_, i) => i != fixedIndex).Sum();
        // The Progress column keeps its design width and the rest share what is left. For example,
        // with designs of 200, 100 and Progress 150 in 600: (600−150)/300 = 1.5, giving 300, 150
        // and 150. The ratio never drops below 0.4, so narrow windows scroll rather than crush the
        // columns.
        double ratio = Math.Max(0.4, (width - fixedWidth) / designTotal);
        for (int i = 0; i < grid.Columns.Count; i++)
            grid.Columns[i].Width = i == fixedIndex ? fixedWidth : Math.Floor(_transferColumnDesign[i] * ratio);
    }

    /// <summary>Stops a row drawing, keeping what it moved.</summary>
    private static void FinishRow(SessionRow row, string problem)
    {
        // Only the live drawing stops, and the moved counts on the entry stay as they were.
        row.Live = false;
        row.Entry.Problem = problem;
        row.Refresh();
    }

    private void OnTransferRowActivated(object sender, MouseButtonEventArgs e)
    {
        // A double-click on a header or empty space opens nothing.
        if (!IsOverRow(e.OriginalSource as DependencyObject)) return;
        // A row with neither a file list nor failures has no report to open.
        if (TransferLog.SelectedItem is not SessionRow row || (row.Details == null && row.Entry.Failed == null))
            return;
        OpenTransferDetails(row);
    }

    private void OnTransferLogKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || TransferLog.SelectedItem is not SessionRow row)
            return;
        // Enter is consumed even when OpenTransferDetails finds nothing to show.
        e.Handled = true;
        OpenTransferDetails(row);
    }

    private void OnTransferLogClick(object sender, MouseButtonEventArgs e)
    {
        // Empty space below the rows is not a row: the selection goes, so Enter has nothing to
        // report on and expanding does not affect anything.
        if (!IsOverRow(e.OriginalSource as DependencyObject))
            TransferLog.SelectedItem = null;
    }

    private void OpenTransferDetails(SessionRow row, bool failedOnly = false)
    {
        if (row.Details == null && row.Entry.Failed == null) return;
        // Without a file list only the failures exist, so the dialog is forced to the failed-only
        // wording.
        new DetailsDialog(this, row.Arrow + " · " + row.Peer, row.Details ?? Array.Empty<string>(), row.Entry.Failed, failedOnly || row.Details == null).ShowDialog();
    }

    private void OnHistoryRowActivated(object sender, MouseButtonEventArgs e)
    {
        if (!IsOverRow(e.OriginalSource as DependencyObject)) return;
        if (HistoryList.SelectedItem is not HistoryRow row)
            return;
        // A row without its file list gets a status line rather than an empty dialog.
        if (!row.HasDetails)
        {
            TransferText.Text = "The file list for that transfer is no longer kept.";
            return;
        }
        new DetailsDialog(this, row.Arrow + " · " + row.Peer, row.Details!).ShowDialog();
    }

    // The same "empty space is not a row" rule as the other two lists.
    private void OnHistoryListClick(object sender, MouseButtonEventArgs e)
    {
        if (!IsOverRow(e.OriginalSource as DependencyObject))
            HistoryList.SelectedItem = null;
    }
}
