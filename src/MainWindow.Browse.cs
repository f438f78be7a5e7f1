using System.Collections.ObjectModel;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;

namespace FastShare;

/// <summary>
/// The Browse tab's state and the rest of its controls: what is open and where, the columns, tiles
/// and templates, and the buttons that download, upload, delete and disconnect. Rows dragged out
/// to an Explorer folder are downloaded there; files dropped in from Explorer are uploaded.
/// </summary>
public partial class MainWindow
{
    // The left tree: each connection's root row followed by its shares.
    private ObservableCollection<SidebarRow> _sidebar = new();

    // The folder on screen as its source listed it, before sorting; "" is the top level.
    private List<ListRow> _rows = new();
    private string _currentPath = "";

    // Where the list comes from: the active connection's source, or null with nothing open.
    private IFileSource? _source;

    // Back and Forward.
    private Stack<string> _history = new();
    private Stack<string> _forward = new();

    private string _sortKey = "Name";

    // What Copy address puts on the clipboard; RebuildCrumbs keeps it current.
    private string _addressText = "";

    // The remote paths copied or cut, waiting for a paste.
    private List<string> _clipboard = new();

    /// <summary>What the active connection may do; null before anything is known.</summary>
    private Permissions? _granted => _active?.Granted;

    /// <summary>The client the active connection's changes go through.</summary>
    private ApiClient? _api => _active?.Writer;

    /// <summary>This PC's own shares are on screen, so changes go straight to the disk.</summary>
    private bool _browsingLocal => _active?.Kind == ConnectionKind.Local;

    /// <summary>Captions, columns, views and templates of the Browse tab; the constructor calls it
    /// once, after InitializeComponent.</summary>
    private void BuildBrowseView()
    {
        BackButton.Content = "Back";
        ForwardButton.Content = "Forward";
        UpButton.Content = "Up";
        // Nothing is open yet; NavigateAsync enables them.
        BackButton.IsEnabled = ForwardButton.IsEnabled = UpButton.IsEnabled = false;
        DisconnectButton.Content = "Disconnect all";
        DeleteButton.Content = "Delete";
        UploadButton.Content = "Upload";
        DownloadButton.Content = "Download";
        SidebarMenuClose.Header = "Close";
        // Offered on a connection whose person is also connected to us, so they can be asked to share back.
        var askShareBack = new MenuItem { Header = "Ask to share back" };
        askShareBack.Click += OnSidebarAskShareBackClick;
        ShareSidebar.ContextMenu.Items.Add(askShareBack);
        ShareSidebar.ContextMenu.Opened += (_, _) => askShareBack.Visibility =
            ShareSidebar.SelectedItem is SidebarRow { IsRoot: true } root && CanAskForShareBack(root.Owner, out _) ? Visibility.Visible : Visibility.Collapsed;
        SidebarMenuRename.Header = "Rename…";
        SidebarMenuReject.Header = "Kick";
        SidebarMenuBlock.Header = "Block";
        MenuExtract.Header = "Extract";
        MenuNewFolder.Header = "New folder";
        MenuNewFile.Header = "New file";
        MenuCopy.Header = "Copy";
        MenuCut.Header = "Cut";
        MenuPaste.Header = "Paste";
        MenuRename.Header = "Rename";
        MenuDelete.Header = "Delete";
        // The address menu's two entries have no field of their own.
        ((MenuItem)CrumbScroller.ContextMenu.Items[0]).Header = "Copy address";
        ((MenuItem)CrumbScroller.ContextMenu.Items[1]).Header = "Copy folder name";

        // The sidebar. A connection's row is bold, with a ✕ that closes it; a share sits indented
        // under it. Clicking a row selects it, which opens it. A root that is already selected
        // (a right-click selects without opening) takes the click on its name instead, and goes
        // back to its top level; any other row lets clicks through its name to the row.
        var close = new FrameworkElementFactory(typeof(Button));
        close.SetValue(ContentControl.ContentProperty, "✕");
        close.SetValue(DockPanel.DockProperty, Dock.Right);
        close.SetBinding(TagProperty, new Binding());
        close.SetBinding(VisibilityProperty, new Binding(nameof(SidebarRow.IsRoot)) { Converter = new BooleanToVisibilityConverter() });
        close.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnSidebarRowCloseClick));
        var label = Text(nameof(SidebarRow.Label));
        label.Name = "label";
        label.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        label.SetValue(IsHitTestVisibleProperty, false);
        label.AddHandler(PreviewMouseLeftButtonDownEvent, new RoutedEventHandler(OnSidebarRootClick));
        var sidebarRow = new FrameworkElementFactory(typeof(DockPanel));
        sidebarRow.AppendChild(close);
        sidebarRow.AppendChild(label);
        var sidebarTemplate = new DataTemplate { VisualTree = sidebarRow };
        sidebarTemplate.Triggers.Add(new DataTrigger
        {
            Binding = new Binding(nameof(SidebarRow.IsRoot)),
            Value = false,
            Setters =
            {
                new Setter(MarginProperty, new Thickness(16, 0, 0, 0), "label"),
                new Setter(TextBlock.FontWeightProperty, FontWeights.Normal, "label"),
            },
        });
        sidebarTemplate.Triggers.Add(new MultiDataTrigger
        {
            Conditions =
            {
                new Condition(new Binding(nameof(SidebarRow.IsRoot)), true),
                new Condition(new Binding(nameof(ListBoxItem.IsSelected))
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1),
                }, true),
            },
            Setters = { new Setter(IsHitTestVisibleProperty, true, "label") },
        });
        ShareSidebar.ItemTemplate = sidebarTemplate;
        ShareSidebar.ItemsSource = _sidebar;
        ShareSidebar.MinWidth = 180;
        ShareSidebar.HorizontalContentAlignment = HorizontalAlignment.Stretch;

        // The breadcrumbs: one button per folder, each but the last followed by a chevron.
        var crumb = new FrameworkElementFactory(typeof(Button));
        crumb.SetBinding(ContentControl.ContentProperty, new Binding(nameof(Crumb.Name)));
        crumb.SetBinding(TagProperty, new Binding(nameof(Crumb.Path)));
        crumb.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnCrumbClick));
        var chevron = new FrameworkElementFactory(typeof(TextBlock));
        chevron.SetValue(TextBlock.TextProperty, "›");
        chevron.SetValue(MarginProperty, new Thickness(4, 0, 4, 0));
        chevron.SetBinding(VisibilityProperty, new Binding(nameof(Crumb.ChevronVisibility)));
        var crumbRow = Row();
        crumbRow.AppendChild(crumb);
        crumbRow.AppendChild(chevron);
        Crumbs.ItemTemplate = new DataTemplate { VisualTree = crumbRow };
        Crumbs.ItemsPanel = new ItemsPanelTemplate(Row());
        CrumbScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        CrumbScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;

        // The details view: five columns, each header tagged with its sort key for OnHeaderClick.
        NameColumn.Header = new GridViewColumnHeader { Content = "Name", Tag = "Name" };
        var nameCell = Row();
        var rowGlyph = Glyph("RowGlyphSize");
        rowGlyph.SetValue(MarginProperty, new Thickness(0, 0, 6, 0));
        nameCell.AppendChild(rowGlyph);
        nameCell.AppendChild(Text(nameof(ListRow.Name)));
        NameColumn.CellTemplate = GlyphTemplate(nameCell);
        foreach (var (caption, key, text) in new[]
                 {
                     ("Date modified", "Modified", nameof(ListRow.ModifiedText)),
                     ("Date created", "Created", nameof(ListRow.CreatedText)),
                     ("Type", "Type", nameof(ListRow.TypeText)),
                     ("Size", "Size", nameof(ListRow.SizeText)),
                 })
            DetailsView.Columns.Add(new GridViewColumn
            {
                Header = new GridViewColumnHeader { Content = caption, Tag = key },
                DisplayMemberBinding = new Binding(text),
            });

        // What ApplyViewScale switches between; the sizes are the resources it sets.
        Resources["DetailsItemStyle"] = new Style(typeof(ListViewItem))
        {
            Setters =
            {
                new Setter(HeightProperty, new DynamicResourceExtension("RowHeight")),
                new Setter(FontSizeProperty, new DynamicResourceExtension("RowFontSize")),
            },
        };
        Resources["DetailsPanel"] = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
        Resources["TileItemStyle"] = new Style(typeof(ListViewItem))
        {
            Setters =
            {
                new Setter(WidthProperty, new DynamicResourceExtension("TileWidth")),
                new Setter(MarginProperty, new Thickness(2)),
                new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Top),
                new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            },
        };
        // Held to the width on screen, or the list would give the tiles all the room they ask for
        // and lay them out in one long line.
        var tilePanel = new FrameworkElementFactory(typeof(WrapPanel));
        tilePanel.SetBinding(WidthProperty, new Binding(nameof(ActualWidth))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ScrollContentPresenter), 1),
        });
        Resources["TilePanel"] = new ItemsPanelTemplate(tilePanel);
        var tile = new FrameworkElementFactory(typeof(StackPanel));
        var tileGlyph = Glyph("TileGlyphSize");
        tileGlyph.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        var tileName = Text(nameof(ListRow.Name));
        tileName.SetResourceReference(TextBlock.FontSizeProperty, "TileFontSize");
        tileName.SetResourceReference(HeightProperty, "TileNameHeight");
        tileName.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        tileName.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        tileName.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        tile.AppendChild(tileGlyph);
        tile.AppendChild(tileName);
        Resources["TileTemplate"] = GlyphTemplate(tile);

        // The list is see-through so the empty-folder hint beneath it shows; it still takes the
        // clicks and the drops.
        FileList.Background = Brushes.Transparent;
        FileList.AllowDrop = true;
        // Several rows at once, as Ctrl, Shift, the marquee and a kept selection need.
        FileList.SelectionMode = SelectionMode.Extended;
        EmptyHint.TextWrapping = TextWrapping.Wrap;
        EmptyHint.TextAlignment = TextAlignment.Center;
        EmptyHint.HorizontalAlignment = HorizontalAlignment.Center;
        EmptyHint.VerticalAlignment = VerticalAlignment.Center;
        EmptyHint.SetResourceReference(TextBlock.ForegroundProperty, "Subtle");
        // The marquee is only drawn; the list underneath keeps every click.
        MarqueeLayer.IsHitTestVisible = false;
        Marquee.Visibility = Visibility.Collapsed;
        Marquee.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Accent");
        Marquee.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "RowSelected");
        Marquee.Opacity = 0.6;

        static FrameworkElementFactory Row()
        {
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            return row;
        }

        static FrameworkElementFactory Text(string path)
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(path));
            return text;
        }

        // A row's folder or file glyph, sized by the named resource.
        static FrameworkElementFactory Glyph(string size)
        {
            var glyph = Text(nameof(ListRow.Glyph));
            glyph.Name = "glyph";
            glyph.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
            glyph.SetResourceReference(TextBlock.FontSizeProperty, size);
            glyph.SetResourceReference(TextBlock.ForegroundProperty, "FileGlyph");
            return glyph;
        }

        // Folders take the theme's folder colour.
        static DataTemplate GlyphTemplate(FrameworkElementFactory tree)
        {
            var template = new DataTemplate { VisualTree = tree };
            template.Triggers.Add(new DataTrigger
            {
                Binding = new Binding(nameof(ListRow.IsDirectory)),
                Value = true,
                Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("FolderGlyph"), "glyph") },
            });
            return template;
        }
    }

    /// <summary>The refresh timer: re-lists the folder on screen.</summary>
    private async void OnRefreshTick() => await AutoRefreshAsync();

    /// <summary>Whether a mouse event happened on a row of a list rather than on empty space, a
    /// header or a scroll bar.</summary>
    private static bool IsOverRow(DependencyObject? source) => WpfHelpers.FindListBoxItem(source) is not null;

    /// <summary>Runs on the UI thread, from wherever it is called.</summary>
    private void UiCall(Action action) => Dispatcher.BeginInvoke(action);

    // ──────────────────────────── toolbar and menu ────────────────────────────

    /// <summary>Ends everything in both directions: every connection is closed (each host is told
    /// we left), every session of people connected here ended and every tunnel dropped.</summary>
    private void OnDisconnectAllClick(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Disconnect from everyone?\r\n\r\nEvery connection closes, and everyone connected to you is disconnected.",
                "Disconnect all", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        foreach (var connection in _connections.ToList())
            CloseConnection(connection, remember: true);
        // No reason given, so their side reads it as being disconnected.
        _server.Sessions.RevokeAll();
        _server.Tunnels.DropAll();
        ActivityLog.Note(TransferDirection.Upload, "Disconnected from everyone", LogKind.Network);
        UpdateConnectionSummary();
        UpdateButtons();
    }

    /// <summary>Downloads the selection or, with nothing selected, the folder on screen, into a
    /// folder picked here. The peer is told that a location is being chosen meanwhile.</summary>
    private async void OnDownloadClick(object sender, RoutedEventArgs e)
    {
        if (_source is null) return;
        var rows = FileList.SelectedItems.Cast<ListRow>().ToList();
        if (rows.Count == 0)
        {
            // The top level is a list of shares, not a folder to download.
            if (_currentPath.Length == 0) return;
            rows = [new ListRow { Name = CurrentFolderName(), RemotePath = _currentPath, IsDirectory = true }];
        }

        await DownloadToChosenFolderAsync(rows, rows.Count == 1 ? $"Save \"{rows[0].Name}\" to" : $"Save {rows.Count:N0} items to");
    }

    /// <summary>Uploads files and folders picked here into the one selected folder, as the menu's
    /// header says, or else into the folder on screen. The peer is told files are being chosen.</summary>
    private async void OnUploadClick(object sender, RoutedEventArgs e)
    {
        if (!CanSendHere || _currentPath.Length == 0) return;
        var target = FileList.SelectedItems.Cast<ListRow>().ToList() is [{ IsDirectory: true } folder]
            ? folder.RemotePath
            : _currentPath;
        // Captured before the dialog, which can stay open while the view moves on.
        var connection = _active;

        var preparing = new Preparing(_api, false);
        preparing.Say("picking");
        var picker = new PickerDialog(this, "");
        // Picking is over either way; SendAsync announces its own stages from here.
        var picked = picker.ShowDialog() == true;
        preparing.Clear();
        if (!picked) return;

        await SendChosenAsync(picker.Chosen, target, connection);
    }

    /// <summary>Sends what was picked or dropped into a folder: on this PC's own shares it is copied
    /// there from the disk, as a paste is; anywhere else it is uploaded.</summary>
    private async Task SendChosenAsync(IReadOnlyList<string> chosen, string target, Connection connection)
    {
        if (connection.Kind == ConnectionKind.Local)
        {
            bool found = new ShareSet(_config.Folders, null).TryResolve(target, out string destination);
            // Asked as a paste asks: Cancel sends nothing, No leaves what is there as it is.
            string NameOf(string path) => Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            var clashing = found ? chosen.Where(c => Path.Exists(Path.Combine(destination, NameOf(c)))).ToList() : [];
            if (clashing.Count > 0)
                switch (AskOverwrite(clashing.Select(NameOf).ToList(), "in that folder", "copy"))
                {
                    case MessageBoxResult.Cancel:
                        return;
                    case MessageBoxResult.No:
                        chosen = chosen.Except(clashing).ToList();
                        break;
                }
            var failures = found
                ? await Task.Run(() => LocalFs.TransplantEach([.. chosen], destination, move: false))
                : [target + ": not found"];
            foreach (var failure in failures) ActivityLog.Error(failure);
            await NavigateAsync(_currentPath, pushHistory: false);
            return;
        }
        // A big folder takes a while to walk, so not on the UI thread.
        var items = await Task.Run(() => ItemsToSend(chosen));
        await SendAsync(items, target, connection.Id, 1, null, AskForSpace(connection, false));
    }

    /// <summary>Deletes the selection after asking: on this PC's own shares straight from the disk,
    /// elsewhere through the host, which refuses what its rules do not allow.</summary>
    private async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        var rows = FileList.SelectedItems.Cast<ListRow>().ToList();
        if (rows.Count == 0 || !CanDeleteHere || _deleting) return;

        var what = rows.Count == 1 ? "\"" + rows[0].Name + "\"" : $"{rows.Count:N0} items";
        var where = _browsingLocal ? "from this PC" : "on " + _active.Name + "'s PC";
        // No is the default button, so pressing Enter deletes nothing.
        if (MessageBox.Show(this, $"Delete {what} {where}?\r\n\r\nThis cannot be undone.", "Delete",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        _deleting = true;
        UpdateButtons();
        try
        {
            var paths = rows.Select(r => r.RemotePath).ToList();
            // Built on the UI thread, before a local delete moves to the thread pool.
            var shares = LocalShares;
            string? error = _browsingLocal
                ? await Task.Run(() => DeleteLocal(shares, paths))
                : _api != null
                    ? await _api.DeleteAsync(paths, CancellationToken.None)
                    : "Not connected.";

            if (error != null)
            {
                MessageBox.Show(this, error, "Delete failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                TransferText.Text = $"Deleted {what}.";
                ActivityLog.Note(TransferDirection.Upload, $"Deleted {what} in {_currentPath}", LogKind.Transfer);
            }

            // Re-read after a failure too, so whatever did go shows as gone.
            await NavigateAsync(_currentPath, pushHistory: false);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Delete failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _deleting = false;
            UpdateButtons();
        }
    }

    /// <summary>The twin of /api/delete for this PC's own shares: every path must lie in a share and
    /// none may be a share itself, then each is deleted on its own. Null, or what failed.</summary>
    private static string? DeleteLocal(ShareSet shares, List<string> paths)
    {
        var targets = new List<string>(paths.Count);
        foreach (var remote in paths)
        {
            if (!shares.TryResolve(remote, out var full) || shares.IsShareRoot(full))
                return "That delete was refused as invalid.";
            targets.Add(full);
        }

        var failures = new List<string>();
        foreach (var full in targets)
            LocalFs.DeleteTree(full, failures);
        return failures.Count == 0 ? null : string.Join(Environment.NewLine, failures);
    }

    /// <summary>What picking or dropping these files and folders sends: a file under its own name,
    /// a folder with everything visible in it ("Folder/sub/file"), and an empty folder as a mark of
    /// its own so it is made on their side too.</summary>
    private static List<UploadItem> ItemsToSend(IEnumerable<string> paths)
    {
        var items = new List<UploadItem>();
        foreach (var path in paths)
        {
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            if (info.Exists) Add(info, info.Name);
        }
        return items;

        void Add(FileSystemInfo info, string relative)
        {
            if (info is FileInfo file)
            {
                items.Add(new UploadItem(file.FullName, relative, file.Length,
                    new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeMilliseconds()));
                return;
            }
            // Hidden items and links are skipped, as the host would never show them.
            var children = ((DirectoryInfo)info).EnumerateFileSystemInfos().Where(ShareSet.IsVisible).ToList();
            if (children.Count == 0) items.Add(new UploadItem(info.FullName, relative, -1));
            foreach (var child in children)
                Add(child, relative + "/" + child.Name);
        }
    }

    // ──────────────────────────── mouse on the list ───────────────────────────

    /// <summary>A press on a row may become a drag out to Explorer; a press on empty space starts a
    /// marquee. A press on one of several selected rows keeps them all, so they can all be dragged.</summary>
    private void OnFileListMouseDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        if (WpfHelpers.FindListBoxItem(source) is { } item)
        {
            _dragOrigin = e.GetPosition(FileList);
            _dragArmed = true;
            if (item.IsSelected && FileList.SelectedItems.Count > 1 && e.ClickCount == 1 && Keyboard.Modifiers == ModifierKeys.None)
                e.Handled = true;
            return;
        }

        _dragArmed = false;
        // The column headers and the scroll bars keep their own clicks.
        if (WpfHelpers.FindAncestor<GridViewColumnHeader>(source) is not null || WpfHelpers.FindAncestor<ScrollBar>(source) is not null)
            return;
        _marqueeFrom = e.GetPosition(MarqueeLayer);
        FileList.UnselectAll();
        // Captured so the rectangle follows the pointer past the list's edge until the release.
        FileList.CaptureMouse();
    }

    /// <summary>Keeps a marquee up with the pointer, selecting the rows it touches, or starts a
    /// drag of the selection once the pointer has moved far enough from the press.</summary>
    private async void OnFileListMouseMove(object sender, MouseEventArgs e)
    {
        if (_marqueeFrom is { } from)
        {
            // A release the list never saw (the capture was taken away) ends it too.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndMarquee();
                return;
            }
            var area = new Rect(from, e.GetPosition(MarqueeLayer));
            Canvas.SetLeft(Marquee, area.X);
            Canvas.SetTop(Marquee, area.Y);
            Marquee.Width = area.Width;
            Marquee.Height = area.Height;
            Marquee.Visibility = Visibility.Visible;
            // Only rows that have been drawn can be under it.
            foreach (var row in FileList.Items)
                if (FileList.ItemContainerGenerator.ContainerFromItem(row) is ListViewItem item)
                    item.IsSelected = area.IntersectsWith(item.TransformToVisual(MarqueeLayer).TransformBounds(new Rect(item.RenderSize)));
            return;
        }

        // While a drag is out the list must not drag-select under it.
        if (_ghost != null)
        {
            e.Handled = true;
            return;
        }
        if (!_dragArmed || e.LeftButton != MouseButtonState.Pressed) return;
        var moved = e.GetPosition(FileList) - _dragOrigin;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        _dragArmed = false;
        var rows = FileList.SelectedItems.Cast<ListRow>().ToList();
        if (rows.Count == 0 || _source is null) return;
        e.Handled = true;
        await DragOutAsync(rows);
    }

    /// <summary>Follows a drag out of the window with the ghost chip. Nothing is handed to
    /// Explorer: released over a folder ShellDrop can name, the rows are downloaded into it.</summary>
    private async Task DragOutAsync(List<ListRow> rows)
    {
        var ownWindow = new WindowInteropHelper(this).Handle;
        _ghost = new DragGhost();
        _ghost.Describe(rows.Count, null);
        _ghost.Show();
        FileList.CaptureMouse();
        try
        {
            // Polled, because over another program's window nothing tells this one where the
            // pointer is. Losing the capture (Alt+Tab, say) ends the drag without a drop.
            while (Mouse.LeftButton == MouseButtonState.Pressed && FileList.IsMouseCaptured)
            {
                var (x, y) = ShellDrop.CursorPosition;
                _dropTarget = ShellDrop.Resolve(x, y, ownWindow);
                _ghost.MoveTo(x, y);
                _ghost.Describe(rows.Count, _dropTarget?.Label);
                await Task.Delay(50);
            }
        }
        finally
        {
            FileList.ReleaseMouseCapture();
            _ghost.Close();
            _ghost = null;
        }

        var target = Mouse.LeftButton == MouseButtonState.Released ? _dropTarget : null;
        _dropTarget = null;
        if (target != null) await DownloadToAsync(rows, target.Path, null, 1);
    }

    private void EndMarquee()
    {
        Marquee.Visibility = Visibility.Collapsed;
        _marqueeFrom = null;
        FileList.ReleaseMouseCapture();
    }

    /// <summary>Files dragged in from Explorer may be dropped wherever uploading is allowed.</summary>
    private void OnFileListDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && CanSendHere && _currentPath.Length > 0
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        // Handled, so the grid around the list does not answer a second time.
        e.Handled = true;
    }

    /// <summary>A drop from Explorer uploads: onto a folder row into that folder, anywhere else into
    /// the folder on screen.</summary>
    private async void OnFileListDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || !CanSendHere || _currentPath.Length == 0) return;
        var target = WpfHelpers.FindListBoxItem(e.OriginalSource as DependencyObject)?.DataContext is ListRow { IsDirectory: true } folder
            ? folder.RemotePath
            : _currentPath;
        await SendChosenAsync(paths, target, _active);
    }
}
