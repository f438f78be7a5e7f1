/*
 * Builds the main window's whole visual tree in code: every control is a field created during
 * construction, and InitializeComponent later gives them content, children, context menus and
 * event handlers. It then sets the window Content to a DockPanel with the status bar docked on top
 * and a three-tab TabControl filling the rest. The Stack and Menu helpers pack controls in
 * argument order, so on-screen and in-menu order follows the order of the arguments. The handlers
 * are defined in other parts of this partial class. The aliases below bind each short name to the
 * WPF type.
 */
using WinButton = System.Windows.Controls.Button;
using WinCheckBox = System.Windows.Controls.CheckBox;
using WinComboBox = System.Windows.Controls.ComboBox;
using WinContextMenu = System.Windows.Controls.ContextMenu;
using WinListBox = System.Windows.Controls.ListBox;
using WinListView = System.Windows.Controls.ListView;
using WinMenuItem = System.Windows.Controls.MenuItem;
using WinProgressBar = System.Windows.Controls.ProgressBar;
using WinRectangle = System.Windows.Shapes.Rectangle;
using WinTabControl = System.Windows.Controls.TabControl;
using WinTextBox = System.Windows.Controls.TextBox;

namespace FastShare;

/// <summary>
/// The main window: a status bar over tabs for connecting to peers, browsing a connected share,
/// and serving local folders to peers with their permissions, transfer logs and statistics.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Its child is a single StackPanel holding all thirteen status controls, and its
    /// ContextMenuOpening is routed to OnStatusMenuOpening.
    /// </summary>
    internal Border StatusBar = new();
    internal TextBlock StateDot = new();
    internal TextBlock StateText = new();
    /// <summary>
    /// Its Content is StateButtonText, so the button label changes by editing that TextBlock rather
    /// than the button.
    /// </summary>
    internal WinButton StateButton = new();
    internal TextBlock StateButtonText = new();
    internal TextBlock PingText = new();
    internal WinProgressBar UpProgress = new();
    internal TextBlock UpSpeedText = new();
    internal WinProgressBar DownProgress = new();
    internal TextBlock DownSpeedText = new();
    internal WinButton CancelButton = new();
    internal TextBlock TransferText = new();
    internal WinButton UpdateAvailableButton = new();
    internal TextBlock UpdateAvailableText = new();
    internal WinButton ThemeButton = new();
    internal TextBlock ThemeGlyph = new();
    internal WinButton SettingsButton = new();
    /// <summary>
    /// Tabs are added in the order Connections, Browse, Share, which gives them indexes 0, 1 and 2.
    /// </summary>
    internal WinTabControl Tabs = new();

    internal TabItem ConnectionsTab = new();
    internal WinButton ConnectButton = new();
    internal WinTextBox CodeBox = new();
    internal WinButton RefreshButton = new();
    internal WinListBox RecentList = new();
    internal WinMenuItem RecentMenuConnect = new();
    internal WinMenuItem RecentMenuFavorite = new();
    internal WinMenuItem RecentMenuRename = new();
    /// <summary>
    /// This menu item and ForgetButton are both wired to OnForgetClick, so the menu and the button
    /// perform the same action.
    /// </summary>
    internal WinMenuItem RecentMenuForget = new();
    internal WinButton ForgetButton = new();
    internal WinTextBox SearchBox = new();
    internal TextBlock FavoritesEmpty = new();
    internal WinListBox FavoritesList = new();
    internal WinMenuItem FavoriteMenuConnect = new();
    internal WinMenuItem FavoriteMenuRemove = new();
    internal TextBlock LanEmpty = new();
    internal WinListBox LanList = new();
    internal TextBlock BlockedEmpty = new();
    internal WinListBox BlockedPeersList = new();
    internal WinButton UnblockPeerButton = new();

    internal TabItem BrowseTab = new();
    internal WinListBox ShareSidebar = new();
    internal WinMenuItem SidebarMenuClose = new();
    internal WinMenuItem SidebarMenuOpen = new();
    internal WinMenuItem SidebarMenuDownload = new();
    internal WinMenuItem SidebarMenuRename = new();
    /// <summary>
    /// In the sidebar menu it sits between Rename and Reject.
    /// </summary>
    internal Separator SidebarMenuSeparator = new();
    internal WinMenuItem SidebarMenuReject = new();
    internal WinMenuItem SidebarMenuBlock = new();
    internal WinButton BackButton = new();
    internal WinButton ForwardButton = new();
    internal WinButton UpButton = new();
    internal WinButton DisconnectButton = new();
    internal WinButton DeleteButton = new();
    internal WinButton UploadButton = new();
    internal WinButton DownloadButton = new();
    internal ScrollViewer CrumbScroller = new();
    internal ItemsControl Crumbs = new();
    internal TextBlock EmptyHint = new();
    /// <summary>
    /// MarqueeLayer shares one Grid cell with EmptyHint and FileList and is added after them, so it
    /// draws over the list. EmptyHint is added first and lies beneath the list.
    /// </summary>
    internal Canvas MarqueeLayer = new();
    internal WinRectangle Marquee = new();
    internal WinListView FileList = new();
    /// <summary>
    /// It is filled with a loop rather than Menu because the menu object is this field itself.
    /// MenuDownload, MenuUpload and MenuDelete reuse the toolbar buttons' click handlers.
    /// </summary>
    internal WinContextMenu FileMenu = new();
    internal WinMenuItem MenuDownload = new();
    internal WinMenuItem MenuUpload = new();
    internal WinMenuItem MenuCompress = new();
    internal WinMenuItem MenuExtract = new();
    internal Separator MenuArchiveSeparator = new();
    internal WinMenuItem MenuNewFolder = new();
    internal WinMenuItem MenuNewFile = new();
    internal WinMenuItem MenuCopy = new();
    internal WinMenuItem MenuCut = new();
    internal WinMenuItem MenuPaste = new();
    internal WinMenuItem MenuRename = new();
    internal WinMenuItem MenuDelete = new();
    /// <summary>
    /// At build time it holds only NameColumn, and it becomes FileList's View.
    /// </summary>
    internal GridView DetailsView = new();
    internal GridViewColumn NameColumn = new();

    internal TabItem ShareTab = new();
    internal WinButton ShareToggleButton = new();
    internal TextBlock ShareSpinner = new();
    /// <summary>
    /// It is set as ShareSpinner's RenderTransform, so changing its angle rotates the spinner glyph
    /// inside ShareToggleButton.
    /// </summary>
    internal RotateTransform ShareSpin = new();
    internal TextBlock ShareOnOffText = new();
    internal TextBlock ShareStatusText = new();
    internal TextBlock SharePortText = new();
    internal WinButton NewCodeButton = new();
    internal WinButton CopyCodeButton = new();
    internal WinTextBox ShareCodeBox = new();
    internal WinListBox ShareList = new();
    internal WinMenuItem ShareMenuOpen = new();
    internal WinMenuItem ShareMenuRemove = new();
    internal WinButton AddFolderButton = new();
    internal WinButton RemoveFolderButton = new();
    internal TextBlock SessionEmptyText = new();
    internal WinListBox SessionList = new();
    internal WinMenuItem SessionMenuConnect = new();
    internal WinMenuItem SessionMenuFavorite = new();
    internal WinMenuItem SessionMenuRename = new();
    internal WinMenuItem SessionMenuDisconnect = new();
    internal Border SessionEditor = new();
    internal TextBlock SessionEditorName = new();
    /// <summary>
    /// The four permission boxes share OnPeerPermissionChanged, while PeerAutoApprove has its own
    /// handler. They hook Click, which WPF raises on user clicks and not when IsChecked is set in
    /// code.
    /// </summary>
    internal WinCheckBox PeerDownload = new();
    internal WinCheckBox PeerSend = new();
    internal WinCheckBox PeerModify = new();
    internal WinCheckBox PeerDelete = new();
    internal WinCheckBox PeerAutoApprove = new();
    internal ItemsControl PeerFolders = new();
    internal TextBlock SessionEditorStatus = new();
    internal WinListBox FolderRuleList = new();
    internal WinButton RemoveFolderRuleButton = new();
    internal Border FolderRuleEditor = new();
    internal TextBlock FolderRuleName = new();
    /// <summary>
    /// The four rule boxes all go to OnFolderRuleChanged through Click, matching the peer boxes
    /// above.
    /// </summary>
    internal WinCheckBox RuleDownload = new();
    internal WinCheckBox RuleSend = new();
    internal WinCheckBox RuleModify = new();
    internal WinCheckBox RuleDelete = new();
    internal TextBlock FolderRuleStatus = new();

    /// <summary>
    /// Its SelectionChanged event drives OnLogViewChanged, and all the log and statistics controls
    /// below sit in the same scrolling Share tab stack.
    /// </summary>
    internal WinComboBox LogViewPicker = new();
    internal WrapPanel StatsPanel = new();
    internal TextBlock StatDown = new();
    internal TextBlock StatUp = new();
    internal TextBlock StatDownItems = new();
    internal TextBlock StatUpItems = new();
    internal TextBlock StatPeak = new();
    internal TextBlock StatUptime = new();
    internal TextBlock StatErrors = new();
    internal TextBlock StatPort = new();
    internal Border QueuePanel = new();
    internal WinButton QueueUpButton = new();
    internal WinButton QueueDownButton = new();
    internal WinButton QueueCancelButton = new();
    internal WinListBox QueueList = new();
    /// <summary>
    /// It has handlers for resize, context menu opening, double-click, key presses and preview left
    /// clicks. FailedLog has only a double-click handler.
    /// </summary>
    internal WinListView TransferLog = new();
    internal WinListView FailedLog = new();
    internal TextBlock TransferLogEmpty = new();
    internal WinListBox LogList = new();
    internal WinButton ClearStatsButton = new();
    internal TextBlock LifetimeSince = new();
    internal TextBlock LifeDownBytes = new();
    internal TextBlock LifeDownFiles = new();
    internal TextBlock LifeUpBytes = new();
    internal TextBlock LifeUpFiles = new();
    internal TextBlock LifeTotalBytes = new();
    internal TextBlock LifeTotalFiles = new();
    internal TextBlock LifeRuns = new();
    internal TextBlock LifePeak = new();
    internal TextBlock LifeBiggest = new();
    internal WinButton ClearBiggestButton = new();
    internal ItemsControl BiggestList = new();
    internal TextBlock BiggestEmpty = new();
    internal WinButton ClearHistoryButton = new();
    internal TextBlock HistorySummary = new();
    internal TextBlock HistoryEmpty = new();
    internal WinListView HistoryList = new();

    /// <summary>
    /// The panel uses StackPanel's default vertical orientation and adds children in argument
    /// order. WPF allows a control only one parent, so each control can be passed once across all
    /// calls.
    /// </summary>
    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// It takes Control rather than MenuItem so that Separators can be mixed in, and items appear
    /// in argument order.
    /// </summary>
    private static WinContextMenu Menu(params Control[] items)
    {
        var menu = new WinContextMenu();
        foreach (var item in items)
            menu.Items.Add(item);
        return menu;
    }

    /// <summary>Builds the window's controls and wires their handlers.</summary>
    private void InitializeComponent()
    {
        // Status bar
        StateButton.Content = StateButtonText;
        UpdateAvailableButton.Content = UpdateAvailableText;
        ThemeButton.Content = ThemeGlyph;
        StatusBar.Child = Stack(StateDot, StateText, StateButton, PingText, UpProgress, UpSpeedText,
            DownProgress, DownSpeedText, CancelButton, TransferText, UpdateAvailableButton, ThemeButton, SettingsButton);
        StatusBar.ContextMenuOpening += OnStatusMenuOpening;
        StateButton.Click += OnConnectedToClick;
        CancelButton.Click += OnCancelClick;
        UpdateAvailableButton.Click += OnUpdateAvailableClick;
        ThemeButton.Click += OnThemeClick;
        SettingsButton.Click += OnSettingsClick;

        // Connections tab
        ConnectButton.Click += OnConnectClick;
        CodeBox.KeyDown += OnCodeBoxKeyDown;
        RefreshButton.Click += OnRefreshClick;
        RecentList.PreviewMouseRightButtonDown += OnRecentRightDown;
        RecentList.PreviewMouseLeftButtonDown += OnRecentMouseDown;
        RecentList.SelectionChanged += OnRecentSelectionChanged;
        RecentList.MouseDoubleClick += OnRecentDoubleClick;
        var recentMenu = Menu(RecentMenuConnect, RecentMenuFavorite, RecentMenuRename, RecentMenuForget);
        recentMenu.Opened += OnRecentMenuOpened;
        RecentList.ContextMenu = recentMenu;
        RecentMenuConnect.Click += OnRecentConnectClick;
        RecentMenuFavorite.Click += OnRecentFavoriteClick;
        RecentMenuRename.Click += OnRecentRenameClick;
        RecentMenuForget.Click += OnForgetClick;
        ForgetButton.Click += OnForgetClick;
        SearchBox.TextChanged += OnSearchChanged;

        FavoritesList.MouseDoubleClick += OnFavoriteDoubleClick;
        var favoriteMenu = Menu(FavoriteMenuConnect, FavoriteMenuRemove);
        favoriteMenu.Opened += OnFavoriteMenuOpened;
        FavoritesList.ContextMenu = favoriteMenu;
        FavoriteMenuConnect.Click += OnFavoriteConnectClick;
        FavoriteMenuRemove.Click += OnFavoriteRemoveClick;

        LanList.MouseDoubleClick += OnLanDoubleClick;
        var lanConnect = new WinMenuItem();
        lanConnect.Click += OnLanConnectClick;
        LanList.ContextMenu = Menu(lanConnect);

        BlockedPeersList.SelectionChanged += OnBlockedSelectionChanged;
        var unblockItem = new WinMenuItem();
        unblockItem.Click += OnUnblockPeerClick;
        BlockedPeersList.ContextMenu = Menu(unblockItem);
        UnblockPeerButton.Click += OnUnblockPeerClick;

        ConnectionsTab.Content = Stack(ConnectButton, CodeBox, RefreshButton, RecentList, ForgetButton, SearchBox,
            FavoritesEmpty, FavoritesList, LanEmpty, LanList, BlockedEmpty, BlockedPeersList, UnblockPeerButton);

        // Browse tab
        ShareSidebar.PreviewMouseRightButtonDown += OnSidebarRightDown;
        ShareSidebar.SelectionChanged += OnSidebarShareSelected;
        var sidebarMenu = Menu(SidebarMenuClose, SidebarMenuOpen, SidebarMenuDownload, SidebarMenuRename,
            SidebarMenuSeparator, SidebarMenuReject, SidebarMenuBlock);
        sidebarMenu.Opened += OnSidebarMenuOpened;
        ShareSidebar.ContextMenu = sidebarMenu;
        SidebarMenuClose.Click += OnSidebarDisconnectClick;
        SidebarMenuOpen.Click += OnSidebarOpenClick;
        SidebarMenuDownload.Click += OnSidebarDownloadClick;
        SidebarMenuRename.Click += OnSidebarRenameClick;
        SidebarMenuReject.Click += OnSidebarRejectClick;
        SidebarMenuBlock.Click += OnSidebarBlockClick;

        BackButton.Click += OnBackClick;
        ForwardButton.Click += OnForwardClick;
        UpButton.Click += OnUpClick;
        DisconnectButton.Click += OnDisconnectAllClick;
        DeleteButton.Click += OnDeleteClick;
        UploadButton.Click += OnUploadClick;
        DownloadButton.Click += OnDownloadClick;

        var copyAddress = new WinMenuItem();
        copyAddress.Click += OnCopyAddressClick;
        var copyFolderName = new WinMenuItem();
        copyFolderName.Click += OnCopyFolderNameClick;
        CrumbScroller.Content = Crumbs;
        CrumbScroller.ContextMenu = Menu(copyAddress, copyFolderName);

        var fileArea = new Grid();
        fileArea.DragOver += OnFileListDragOver;
        fileArea.Drop += OnFileListDrop;
        MarqueeLayer.Children.Add(Marquee);
        DetailsView.Columns.Add(NameColumn);
        FileList.View = DetailsView;
        FileList.SizeChanged += OnFileListSizeChanged;
        FileList.PreviewMouseWheel += OnFileListMouseWheel;
        FileList.MouseDoubleClick += OnItemDoubleClick;
        FileList.SelectionChanged += OnSelectionChanged;
        FileList.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(OnHeaderClick));
        FileList.KeyDown += OnFileListKeyDown;
        FileList.PreviewMouseLeftButtonDown += OnFileListMouseDown;
        FileList.PreviewMouseMove += OnFileListMouseMove;
        FileList.PreviewMouseLeftButtonUp += OnFileListMouseUp;
        FileList.DragOver += OnFileListDragOver;
        FileList.Drop += OnFileListDrop;
        foreach (Control item in new Control[] { MenuDownload, MenuUpload, MenuCompress, MenuExtract, MenuArchiveSeparator,
                     MenuNewFolder, MenuNewFile, MenuCopy, MenuCut, MenuPaste, MenuRename, MenuDelete })
            FileMenu.Items.Add(item);
        FileMenu.Opened += OnContextMenuOpened;
        FileList.ContextMenu = FileMenu;
        MenuDownload.Click += OnDownloadClick;
        MenuUpload.Click += OnUploadClick;
        MenuCompress.Click += OnCompressClick;
        MenuExtract.Click += OnExtractClick;
        MenuNewFolder.Click += OnNewFolderClick;
        MenuNewFile.Click += OnNewFileClick;
        MenuCopy.Click += OnCopyClick;
        MenuCut.Click += OnCutClick;
        MenuPaste.Click += OnPasteClick;
        MenuRename.Click += OnRenameItemClick;
        MenuDelete.Click += OnDeleteClick;
        fileArea.Children.Add(EmptyHint);
        fileArea.Children.Add(FileList);
        fileArea.Children.Add(MarqueeLayer);

        var browseRoot = new DockPanel();
        DockPanel.SetDock(ShareSidebar, Dock.Left);
        browseRoot.Children.Add(ShareSidebar);
        var toolbar = Stack(BackButton, ForwardButton, UpButton, DisconnectButton, DeleteButton, UploadButton,
            DownloadButton, CrumbScroller);
        DockPanel.SetDock(toolbar, Dock.Top);
        browseRoot.Children.Add(toolbar);
        browseRoot.Children.Add(fileArea);
        BrowseTab.Content = browseRoot;

        // Share tab
        ShareSpinner.RenderTransform = ShareSpin;
        ShareToggleButton.Content = Stack(ShareSpinner, ShareOnOffText);
        ShareToggleButton.Click += OnShareToggleClick;
        NewCodeButton.Click += OnNewCodeClick;
        CopyCodeButton.Click += OnCopyCodeClick;

        ShareList.SelectionChanged += OnShareSelectionChanged;
        var shareMenu = Menu(ShareMenuOpen, ShareMenuRemove);
        shareMenu.Opened += OnShareMenuOpened;
        ShareList.ContextMenu = shareMenu;
        ShareMenuOpen.Click += OnOpenShareInExplorerClick;
        ShareMenuRemove.Click += OnRemoveFolderClick;
        AddFolderButton.Click += OnAddFolderClick;
        RemoveFolderButton.Click += OnRemoveFolderClick;

        SessionList.PreviewMouseLeftButtonDown += OnSessionListClick;
        SessionList.PreviewMouseRightButtonDown += OnSessionRightDown;
        SessionList.SelectionChanged += OnSessionSelectionChanged;
        var sessionMenu = Menu(SessionMenuConnect, SessionMenuFavorite, SessionMenuRename, SessionMenuDisconnect);
        sessionMenu.Opened += OnSessionMenuOpened;
        SessionList.ContextMenu = sessionMenu;
        SessionMenuConnect.Click += OnSessionConnectClick;
        SessionMenuFavorite.Click += OnSessionFavoriteClick;
        SessionMenuRename.Click += OnSessionRenameClick;
        SessionMenuDisconnect.Click += OnDisconnectSessionClick;

        SessionEditor.Child = Stack(SessionEditorName, PeerDownload, PeerSend, PeerModify, PeerDelete,
            PeerAutoApprove, PeerFolders, SessionEditorStatus);
        PeerDownload.Click += OnPeerPermissionChanged;
        PeerSend.Click += OnPeerPermissionChanged;
        PeerModify.Click += OnPeerPermissionChanged;
        PeerDelete.Click += OnPeerPermissionChanged;
        PeerAutoApprove.Click += OnPeerAutoApproveChanged;

        FolderRuleList.PreviewMouseLeftButtonDown += OnFolderRuleListClick;
        FolderRuleList.PreviewMouseRightButtonDown += OnFolderRuleRightDown;
        FolderRuleList.SelectionChanged += OnFolderRuleSelected;
        var addFolderRuleButton = new WinButton { Content = "Add rule…" };
        addFolderRuleButton.Click += OnAddFolderRuleClick;
        RemoveFolderRuleButton.Click += OnRemoveFolderRuleClick;
        FolderRuleEditor.Child = Stack(FolderRuleName, RuleDownload, RuleSend, RuleModify, RuleDelete, FolderRuleStatus);
        RuleDownload.Click += OnFolderRuleChanged;
        RuleSend.Click += OnFolderRuleChanged;
        RuleModify.Click += OnFolderRuleChanged;
        RuleDelete.Click += OnFolderRuleChanged;

        // Logs and statistics
        LogViewPicker.SelectionChanged += OnLogViewChanged;
        foreach (var stat in new[] { StatDown, StatUp, StatDownItems, StatUpItems, StatPeak, StatUptime, StatErrors, StatPort })
            StatsPanel.Children.Add(stat);
        QueuePanel.Child = Stack(QueueUpButton, QueueDownButton, QueueCancelButton, QueueList);
        QueueUpButton.Click += OnQueueUpClick;
        QueueDownButton.Click += OnQueueDownClick;
        QueueCancelButton.Click += OnQueueCancelClick;
        QueueList.SelectionChanged += OnQueueSelectionChanged;
        TransferLog.SizeChanged += OnTransferLogSizeChanged;
        TransferLog.ContextMenuOpening += OnTransferMenuOpening;
        TransferLog.MouseDoubleClick += OnTransferRowActivated;
        TransferLog.KeyDown += OnTransferLogKeyDown;
        TransferLog.PreviewMouseLeftButtonDown += OnTransferLogClick;
        FailedLog.MouseDoubleClick += OnFailedRowActivated;
        ClearStatsButton.Click += OnClearStatsClick;
        ClearBiggestButton.Click += OnClearBiggestClick;
        ClearHistoryButton.Click += OnClearHistoryClick;
        HistoryList.MouseDoubleClick += OnHistoryRowActivated;
        HistoryList.PreviewMouseLeftButtonDown += OnHistoryListClick;

        ShareTab.Content = new ScrollViewer
        {
            Content = Stack(ShareToggleButton, ShareStatusText, SharePortText, NewCodeButton, CopyCodeButton, ShareCodeBox,
                ShareList, AddFolderButton, RemoveFolderButton, SessionEmptyText, SessionList, SessionEditor,
                FolderRuleList, addFolderRuleButton, RemoveFolderRuleButton, FolderRuleEditor,
                LogViewPicker, StatsPanel, QueuePanel, TransferLog, FailedLog, TransferLogEmpty, LogList,
                ClearStatsButton, LifetimeSince, LifeDownBytes, LifeDownFiles, LifeUpBytes, LifeUpFiles,
                LifeTotalBytes, LifeTotalFiles, LifeRuns, LifePeak, LifeBiggest, ClearBiggestButton,
                BiggestList, BiggestEmpty, ClearHistoryButton, HistorySummary, HistoryEmpty, HistoryList)
        };

        Tabs.Items.Add(ConnectionsTab);
        Tabs.Items.Add(BrowseTab);
        Tabs.Items.Add(ShareTab);

        var root = new DockPanel();
        DockPanel.SetDock(StatusBar, Dock.Top);
        root.Children.Add(StatusBar);
        root.Children.Add(Tabs);
        Content = root;
    }
}
