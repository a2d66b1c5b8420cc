/*
 * Hosts the tab strip, toolbar, bookmark bar and status bar around one BrowserTabView per tab,
 * sends user input to the active view and mirrors each view's reported navigation state back into
 * the window. Each tab is a BrowserTabItem paired with a view that is added collapsed to
 * TabContentRoot, and SelectTabAsync shows one view and performs its first navigation only when it
 * is first selected. Views raise StateChanged, which updates the tab, records history when a load
 * finishes, refreshes the window for the active tab and schedules a debounced session save. The
 * session (URLs, engines, active index and clean-close flag) is written two seconds after the last
 * change and again on closing, and is read back at load to restore tabs, including after an
 * unclean exit. Settings, favorites and update events are subscribed in the constructor and
 * unsubscribed on closing.
 */
using JalviNex.Controls;
using JalviNex.Models;
using JalviNex.Services;
using JalviNex.Windows;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Diagnostics;

namespace JalviNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Backing list for the tab strip; its order is the tab order, the index saved as
    /// ActiveTabIndex and the basis for choosing which neighbour becomes active after a close.
    /// </summary>
    private readonly ObservableCollection<BrowserTabItem> _tabs = new();
    /// <summary>
    /// Bookmark bar items, rebuilt wholesale by RefreshFavoriteBar with folders first and bookmarks
    /// after them.
    /// </summary>
    private readonly ObservableCollection<FavoriteBarEntry> _favoriteBarEntries = new();
    private readonly BrowserServices _services;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Debounce timer: each ScheduleSessionSave restarts it, so the session is written only once
    /// two seconds pass without a further change.
    /// </summary>
    private readonly DispatcherTimer _sessionSaveTimer;
    /// <summary>
    /// The tab whose view is visible; only its state drives the toolbar and status bar. It stays
    /// null until the first SelectTabAsync.
    /// </summary>
    private BrowserTabItem? _activeTab;
    /// <summary>
    /// Set at the start of closing so later state changes cannot restart the timer and overwrite
    /// the clean-close save with a non-clean one.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Guards MainWindow_Loaded against running twice, which would create a second set of startup
    /// tabs.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// True while the address box has keyboard focus, so incoming navigation states do not
    /// overwrite text the user is typing.
    /// </summary>
    private bool _isAddressEditing;
    private bool _isFullScreen;
    /// <summary>
    /// Set once closing is approved (the confirmation was accepted or an update shutdown began), so
    /// the multi-tab confirmation is skipped.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Saved on entering full screen so leaving it returns to the earlier state instead of always
    /// staying maximized.
    /// </summary>
    private WindowState _windowStateBeforeFullScreen;
    /// <summary>
    /// Tabs and FavoriteBarEntries are the binding sources for the XAML ItemsControls, which
    /// resolve against this window as DataContext.
    /// </summary>
    public ObservableCollection<BrowserTabItem> Tabs => _tabs;
    public ObservableCollection<FavoriteBarEntry> FavoriteBarEntries => _favoriteBarEntries;
    /// <summary>
    /// The timer is created here but only started by ScheduleSessionSave; the three service
    /// subscriptions made here are removed in MainWindow_Closing.
    /// </summary>
    public MainWindow(BrowserServices services)
    {
        _services = services;
        _settingsService = services.SettingsService;
        InitializeComponent();
        DataContext = this;
        _sessionSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _sessionSaveTimer.Tick += SessionSaveTimer_Tick;
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        StateChanged += MainWindow_StateChanged;
        PreviewKeyDown += MainWindow_PreviewKeyDown;
        _settingsService.Changed += SettingsService_Changed;
        _services.Favorites.Changed += Favorites_Changed;
        _services.Updates.StatusChanged += Updates_StatusChanged;
    }

    private AppSettings Settings => _settingsService.Settings;

    /// <summary>
    /// Builds the first tabs. A saved session is restored when the startup setting asks for it and
    /// one exists, or when the previous run ended uncleanly and the user accepts the prompt.
    /// Example: startup set to NewTab, unclean exit and 3 saved tabs; accepting the prompt restores
    /// all 3.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_isInitialized)
        {
            return;
        }
        _isInitialized = true;
        ApplyBookmarkBarVisibility();
        RefreshFavoriteBar();

        StartupBehavior startupBehavior = Settings.StartupBehavior;
        bool hasLastSession = Settings.LastSession.Count > 0;
        bool restoreSession = startupBehavior == StartupBehavior.RestoreLastSession && hasLastSession;
        // The crash prompt appears only if a saved session exists. Declining while startup is set
        // to restore switches this launch to the new-tab path, so the declined tabs are not
        // restored anyway.
        if (App.Current is App app && !app.PreviousSessionClosedCleanly && hasLastSession)
        {
            if (AppDialog.Confirm(this, "恢复上次标签页", $"检测到浏览器上次没有正常关闭，共有 {Settings.LastSession.Count} 个标签页记录。是否恢复这些标签页？", "恢复", "不恢复", AppDialogKind.Warning))
            {
                restoreSession = true;
            }
            else if (startupBehavior == StartupBehavior.RestoreLastSession)
            {
                startupBehavior = StartupBehavior.NewTab;
            }
        }

        BrowserTabItem firstTab;
        if (restoreSession)
        {
            // Blank URLs are skipped and at most 20 tabs are created; every created view stays
            // collapsed and unnavigated until it is selected.
            List<BrowserTabItem> restored = Settings.LastSession
                .Where(item => !string.IsNullOrWhiteSpace(item.Url))
                .Take(20)
                .Select(item => CreateTab(item.Url, item.Engine))
                .ToList();
            // Every saved entry was blank, so the start page opens in the default engine instead.
            if (restored.Count == 0)
            {
                firstTab = CreateTab(AppPaths.StartPageUri, Settings.DefaultEngine);
            }
            else
            {
                // The clamp keeps a stale saved index in range: with 3 restored tabs and a saved
                // index of 7, index 2, the last tab, is selected.
                int activeIndex = Math.Clamp(Settings.ActiveTabIndex, 0, restored.Count - 1);
                firstTab = restored[activeIndex];
            }
        }
        else
        {
            // HomePage startup with a blank home URL falls back to the start page.
            string firstUrl = startupBehavior == StartupBehavior.HomePage && !string.IsNullOrWhiteSpace(Settings.HomePageUrl)
                ? Settings.HomePageUrl
                : AppPaths.StartPageUri;
            firstTab = CreateTab(firstUrl, Settings.DefaultEngine);
        }

        // Only this tab navigates now; other restored tabs load when first selected.
        await SelectTabAsync(firstTab);
        // Not awaited, so startup does not wait on the update check; its outcome arrives through
        // Updates_StatusChanged.
        _ = CheckUpdatesSilentlyAsync();
    }

    private async Task CheckUpdatesSilentlyAsync()
    {
        await _services.Updates.CheckForUpdatesAsync(true);
    }

    /// <summary>
    /// Shows the red menu dot and a tooltip naming the latest version while the update service
    /// reports an available update; otherwise restores the plain tooltip.
    /// </summary>
    private void Updates_StatusChanged(object? sender, UpdateCheckResult result)
    {
        MenuUpdateDot.Visibility = _services.Updates.HasAvailableUpdate ? Visibility.Visible : Visibility.Collapsed;
        MenuButton.ToolTip = _services.Updates.HasAvailableUpdate ? "发现新版本 " + result.LatestVersion : "更多";
    }

    /// <summary>
    /// The URL is stored as the tab's pending URL and not loaded here; navigation happens on first
    /// selection. The tab is appended to the end, and its view is added hidden to the content grid.
    /// The event handlers attached here are detached in CloseTabAsync.
    /// </summary>
    private BrowserTabItem CreateTab(string url, BrowserEngineKind engine)
    {
        var view = new BrowserTabView(_services);
        view.SetIeNoticeEnabled(Settings.ShowIeSecurityNotice);
        view.StateChanged += BrowserView_StateChanged;
        view.NewTabRequested += BrowserView_NewTabRequested;
        var tab = new BrowserTabItem(view, engine, url);
        _tabs.Add(tab);
        view.Visibility = Visibility.Collapsed;
        TabContentRoot.Children.Add(view);
        return tab;
    }

    /// <summary>
    /// Ignores tabs that have already been closed. Exactly one tab ends up active and visible, and
    /// the window chrome is updated from its last reported state or, before any report, from a
    /// placeholder built from its pending URL. The first selection of a tab then navigates to its
    /// pending URL with the tab's engine.
    /// </summary>
    private async Task SelectTabAsync(BrowserTabItem tab)
    {
        if (!_tabs.Contains(tab))
        {
            return;
        }
        foreach (BrowserTabItem item in _tabs)
        {
            item.IsActive = item == tab;
            item.View.Visibility = item == tab ? Visibility.Visible : Visibility.Collapsed;
        }
        _activeTab = tab;
        UpdateChrome(tab.LastState ?? CreatePlaceholderState(tab));
        ScheduleSessionSave();

        if (tab.HasNavigated)
        {
            return;
        }

        // Set before awaiting so another selection during this navigation does not start it a
        // second time.
        tab.HasNavigated = true;
        try
        {
            await tab.View.NavigateAsync(tab.PendingUrl, tab.Engine);
        }
        catch (Exception exception)
        {
            // A failed first navigation is shown in the status bar; the tab remains marked as
            // navigated.
            StatusText.Text = "内核初始化失败：" + exception.Message;
        }
    }

    /// <summary>
    /// Finds the tab that owns the sending view; states from views no longer in the list are
    /// dropped.
    /// </summary>
    private void BrowserView_StateChanged(object? sender, BrowserStateChangedEventArgs e)
    {
        if (sender is not BrowserTabView view)
        {
            return;
        }
        BrowserTabItem? tab = _tabs.FirstOrDefault(item => item.View == view);
        if (tab == null)
        {
            return;
        }
        // The old loading flag is read before ApplyState replaces LastState, so a finished load
        // shows up as a change from loading to not loading.
        bool wasLoading = tab.LastState?.IsLoading ?? false;
        tab.ApplyState(e.State);

        // History gets one entry per completed, error-free load of an ordinary page. Example: a
        // state with IsLoading false after one with IsLoading true is recorded; a second
        // non-loading update for the same page is not.
        if (!e.State.IsLoading && !e.State.HasError && !e.State.IsInternalPage && !e.State.IsStartPage && wasLoading)
        {
            _services.History.Record(e.State.Title, e.State.Url, e.State.Engine);
        }
        SyncTitle();
        // Background tabs update only their own item and strip title; the shared toolbar follows
        // the active tab alone.
        if (tab == _activeTab)
        {
            UpdateChrome(e.State);
        }
        // Any state change, from any tab, restarts the session save delay.
        ScheduleSessionSave();
    }

    /// <summary>
    /// A page asking for a new tab gets it in the same engine as the requesting page, and the new
    /// tab is selected at once.
    /// </summary>
    private void BrowserView_NewTabRequested(object? sender, NewTabRequestedEventArgs e)
    {
        BrowserTabItem tab = CreateTab(e.Url, e.SourceEngine);
        _ = SelectTabAsync(tab);
    }

    /// <summary>
    /// Writes one navigation state into every toolbar and status bar element. The address box is
    /// left alone while the user edits it, and on the start page it is emptied so the watermark
    /// shows.
    /// </summary>
    private void UpdateChrome(BrowserNavigationState state)
    {
        if (!_isAddressEditing)
        {
            AddressBox.Text = state.IsStartPage ? string.Empty : state.Url;
        }
        BackButton.IsEnabled = state.CanGoBack;
        ForwardButton.IsEnabled = state.CanGoForward;
        LoadingLine.Visibility = state.IsLoading ? Visibility.Visible : Visibility.Collapsed;
        // While loading, the reload button turns into a stop button; Reload_Click reads the same
        // IsLoading flag to choose Stop or Reload.
        ReloadButton.Content = state.IsLoading ? "\uE711" : "\uE72C";
        ReloadButton.ToolTip = state.IsLoading ? "停止加载" : "刷新";
        // Internal pages cannot change engine, so the engine button is disabled and drawn with
        // muted brushes.
        if (state.IsInternalPage)
        {
            EngineButton.IsEnabled = false;
            EngineButtonText.Text = "内部";
            EngineButton.ToolTip = "浏览器内部页面";
            EngineButton.Background = (Brush)FindResource("SurfaceMutedBrush");
            EngineButton.Foreground = (Brush)FindResource("TextTertiaryBrush");
            EngineDot.Fill = (Brush)FindResource("TextTertiaryBrush");
        }
        else
        {
            EngineButton.IsEnabled = true;
            EngineButtonText.Text = state.Engine.GetDisplayName();
            EngineButton.ToolTip = state.Engine == BrowserEngineKind.Chromium ? "点击切换到兼容模式" : "点击切换到极速模式";
            EngineDot.Fill = state.Engine == BrowserEngineKind.InternetExplorer ? new SolidColorBrush(Color.FromRgb(217, 130, 43)) : (Brush)FindResource("PrimaryBrush");
            EngineButton.Background = state.Engine == BrowserEngineKind.InternetExplorer ? (Brush)FindResource("WarningSoftBrush") : (Brush)FindResource("PrimarySoftBrush");
            EngineButton.Foreground = state.Engine == BrowserEngineKind.InternetExplorer ? (Brush)FindResource("WarningBrush") : (Brush)FindResource("PrimaryBrush");
            // Only the in-memory settings change here; the value is written on the next settings
            // save.
            Settings.LastEngine = state.Engine;
        }
        // The IE badge shows only for an ordinary page running in the InternetExplorer engine.
        IeStatusBadge.Visibility = state.IsInternalPage || state.Engine != BrowserEngineKind.InternetExplorer
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Dot priority: an error gets the danger brush; otherwise an ordinary page in the
        // InternetExplorer engine gets the fixed RGB brush also used for the engine dot, and
        // everything else the primary brush.
        StatusDot.Fill = state.HasError
            ? (Brush)FindResource("DangerBrush")
            : state.IsInternalPage || state.Engine != BrowserEngineKind.InternetExplorer
                ? (Brush)FindResource("PrimaryBrush")
                : new SolidColorBrush(Color.FromRgb(217, 130, 43));
        string versionText = string.IsNullOrWhiteSpace(state.EngineVersion) ? string.Empty : " · " + state.EngineVersion;
        EngineStatusText.Text = state.IsInternalPage ? "浏览器内部页面" : state.Engine.GetLongDisplayName() + versionText;
        // Status text priority: error, loading, start page, internal page title, then the page
        // title, falling back to the URL when the title is blank.
        StatusText.Text = state.HasError
            ? "页面加载失败"
            : state.IsLoading
                ? "正在加载页面…"
                : state.IsStartPage
                    ? "新标签页"
                    : state.IsInternalPage
                        ? state.Title
                        : string.IsNullOrWhiteSpace(state.Title) ? state.Url : state.Title;
        UpdateFavoriteButton(state);
        SyncTitle();
    }

    /// <summary>
    /// Used for a tab that has not reported a state yet, such as a restored tab before first
    /// selection, so the address box, title and engine still reflect its pending URL. It is never
    /// loading and leaves back and forward unset.
    /// </summary>
    private BrowserNavigationState CreatePlaceholderState(BrowserTabItem tab)
    {
        bool isStartPage = AppPaths.IsStartPage(tab.PendingUrl);
        bool isInternal = InternalPageRoutes.TryParse(tab.PendingUrl, out InternalPageKind page);
        return new BrowserNavigationState
        {
            Url = tab.PendingUrl,
            Title = isInternal ? InternalPageRoutes.GetTitle(page) : (isStartPage ? "新标签页" : tab.Title),
            Engine = tab.Engine,
            IsStartPage = isStartPage,
            IsInternalPage = isInternal,
            InternalPage = isInternal ? page : null,
            IsLoading = false
        };
    }

    private void SyncTitle()
    {
        Title = _activeTab == null ? "即刻浏览器" : $"{_activeTab.Title} - 即刻浏览器";
    }

    private async Task NavigateActiveAsync(string input, BrowserEngineKind? engineOverride = null)
    {
        BrowserTabItem? tab = _activeTab;
        if (tab == null)
        {
            return;
        }
        string url;
        BrowserEngineKind engine;
        if (input.StartsWith("quavidor://", StringComparison.OrdinalIgnoreCase) && InternalPageRoutes.TryParse(input, out InternalPageKind page))
        {
            url = InternalPageRoutes.GetUrl(page);
            engine = BrowserEngineKind.Chromium;
        }
        else
        {
            url = UrlNormalizer.NormalizeInput(input, Settings.SearchEngine);
            engine = engineOverride ?? (CompatibilityRuleService.IsCompatibilityUrl(Settings, url)
                ? BrowserEngineKind.InternetExplorer
                : tab.LastState?.IsInternalPage == true || tab.View.IsInternalPage ? Settings.DefaultEngine : tab.Engine);
        }
        // Marks the tab navigated so a later selection does not replay its old pending URL.
        tab.HasNavigated = true;
        AddressBox.Text = AppPaths.IsStartPage(url) ? string.Empty : url;
        // Editing ends and focus leaves the address box so the states this navigation produces can
        // write the URL.
        _isAddressEditing = false;
        AddressBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        try
        {
            await tab.View.NavigateAsync(url, engine);
        }
        catch (Exception exception)
        {
            StatusText.Text = "页面打开失败：" + exception.Message;
        }
    }

    /// <summary>
    /// Switch errors end up in the status bar and are not thrown to the click handler that started
    /// the switch.
    /// </summary>
    private async Task SwitchActiveEngineAsync(BrowserEngineKind engine)
    {
        if (_activeTab == null)
        {
            return;
        }
        try
        {
            await _activeTab.View.SwitchEngineAsync(engine);
        }
        catch (Exception exception)
        {
            StatusText.Text = "内核切换失败：" + exception.Message;
        }
    }

    /// <summary>
    /// The new tab is appended with the new-tab URL and default engine; focus moves to the address
    /// box only after selection so the user can type at once.
    /// </summary>
    private async void NewTab_Click(object sender, RoutedEventArgs e)
    {
        BrowserTabItem tab = CreateTab(GetNewTabUrl(), Settings.DefaultEngine);
        await SelectTabAsync(tab);
        AddressBox.Focus();
    }

    /// <summary>
    /// HomePage behaviour with a blank home URL falls back to the start page.
    /// </summary>
    private string GetNewTabUrl()
    {
        return Settings.NewTabBehavior == NewTabBehavior.HomePage && !string.IsNullOrWhiteSpace(Settings.HomePageUrl)
            ? Settings.HomePageUrl
            : AppPaths.StartPageUri;
    }

    /// <summary>
    /// Reuses a tab already showing the page, judged by its last state, or an unnavigated tab whose
    /// pending URL parses to that page; otherwise a new Chromium tab is opened. This keeps each
    /// internal page in at most one tab when opened from here.
    /// </summary>
    private async Task OpenInternalPageAsync(InternalPageKind page)
    {
        BrowserTabItem? existing = _tabs.FirstOrDefault(tab =>
            tab.LastState?.InternalPage == page || !tab.HasNavigated && InternalPageRoutes.TryParse(tab.PendingUrl, out InternalPageKind pendingPage) && pendingPage == page);
        if (existing != null)
        {
            await SelectTabAsync(existing);
            return;
        }
        BrowserTabItem tab = CreateTab(InternalPageRoutes.GetUrl(page), BrowserEngineKind.Chromium);
        await SelectTabAsync(tab);
    }

    /// <summary>
    /// Rebuilt on every favorites change; the star is refreshed afterwards because the current page
    /// may have gained or lost a bookmark.
    /// </summary>
    private void RefreshFavoriteBar()
    {
        _favoriteBarEntries.Clear();
        foreach (FavoriteFolder folder in _services.Favorites.GetChildFolders())
        {
            _favoriteBarEntries.Add(new FavoriteBarEntry
            {
                IsFolder = true,
                Title = folder.Name,
                Folder = folder
            });
        }
        foreach (FavoriteBookmark bookmark in _services.Favorites.GetBookmarks())
        {
            _favoriteBarEntries.Add(new FavoriteBarEntry
            {
                Title = bookmark.Title,
                Url = bookmark.Url,
                Bookmark = bookmark
            });
        }
        UpdateFavoriteButtonFromActive();
    }

    /// <summary>
    /// The bar stays hidden in full screen whatever the setting says; the three checkable menu
    /// items all mirror the visible state so they never disagree.
    /// </summary>
    private void ApplyBookmarkBarVisibility()
    {
        bool show = Settings.ShowBookmarkBar && !_isFullScreen;
        BookmarkBarRow.Height = show ? new GridLength(34) : new GridLength(0);
        BookmarkBarBorder.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ShowBookmarkBarMenuItem.IsChecked = show;
        TitleBarShowBookmarkBarMenuItem.IsChecked = show;
        TabStripShowBookmarkBarMenuItem.IsChecked = show;
    }

    /// <summary>
    /// Only http, https or file pages that are neither the start page nor internal can be
    /// bookmarked; a filled star means a bookmark for this URL already exists.
    /// </summary>
    private void UpdateFavoriteButton(BrowserNavigationState state)
    {
        bool canBookmark = !state.IsInternalPage && !state.IsStartPage && IsBookmarkableUrl(state.Url);
        FavoriteButton.IsEnabled = canBookmark;
        if (!canBookmark)
        {
            FavoriteButton.Content = "☆";
            FavoriteButton.Foreground = (Brush)FindResource("TextSecondaryBrush");
            FavoriteButton.ToolTip = "收藏当前页面 (Ctrl+D)";
            return;
        }
        var bookmark = _services.Favorites.FindBookmark(state.Url);
        FavoriteButton.Content = bookmark == null ? "☆" : "★";
        FavoriteButton.Foreground = bookmark == null ? (Brush)FindResource("TextSecondaryBrush") : (Brush)FindResource("PrimaryBrush");
        FavoriteButton.ToolTip = bookmark == null ? "收藏当前页面 (Ctrl+D)" : "编辑当前收藏 (Ctrl+D)";
    }

    private void UpdateFavoriteButtonFromActive()
    {
        // Falls back to a fresh default state when there is no active tab or it has not reported
        // yet.
        UpdateFavoriteButton(_activeTab?.LastState ?? new BrowserNavigationState());
    }

    /// <summary>
    /// The entry comes from the button's Tag, bound in the bar template. Folders open a popup menu,
    /// bookmarks navigate the active tab, and an entry with a blank URL does nothing.
    /// </summary>
    private void FavoriteBarEntry_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: FavoriteBarEntry entry })
        {
            return;
        }
        if (entry.IsFolder && entry.Folder != null)
        {
            OpenFavoriteFolderMenu(sender as FrameworkElement, entry.Folder);
            return;
        }
        if (!string.IsNullOrWhiteSpace(entry.Url))
        {
            _ = NavigateActiveAsync(entry.Url);
        }
    }

    /// <summary>
    /// Lists bookmarks from the folder and its subfolders in a popup anchored at the clicked
    /// button; each item keeps its URL in Tag and shows its folder path as gesture text. An empty
    /// tree shows one disabled item.
    /// </summary>
    private void OpenFavoriteFolderMenu(FrameworkElement? target, FavoriteFolder folder)
    {
        if (target == null)
        {
            return;
        }
        var menu = new ContextMenu();
        IReadOnlyList<FavoriteBookmark> bookmarks = _services.Favorites.GetBookmarksInFolderTree(folder.Id);
        if (bookmarks.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "空文件夹", IsEnabled = false });
        }
        else
        {
            foreach (FavoriteBookmark bookmark in bookmarks)
            {
                var item = new MenuItem { Header = bookmark.Title, InputGestureText = _services.Favorites.GetFolderPath(bookmark.FolderId), Tag = bookmark.Url };
                item.Click += FavoriteFolderMenuItem_Click;
                menu.Items.Add(item);
            }
        }
        menu.PlacementTarget = target;
        menu.IsOpen = true;
    }

    private void FavoriteFolderMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string url })
        {
            _ = NavigateActiveAsync(url);
        }
    }

    /// <summary>
    /// Repeats the bookmarkable checks because Ctrl+D reaches here even while the star button is
    /// disabled. The bar and star are refreshed only when the editor returns true.
    /// </summary>
    private void FavoriteButton_Click(object sender, RoutedEventArgs e)
    {
        BrowserNavigationState? state = _activeTab?.LastState;
        if (state == null || state.IsStartPage || state.IsInternalPage || !IsBookmarkableUrl(state.Url))
        {
            return;
        }
        FavoriteBookmark? existing = _services.Favorites.FindBookmark(state.Url);
        var dialog = new FavoriteEditorWindow(_services.Favorites, Settings, existing, state.Title, state.Url)
        {
            Owner = this
        };
        if (dialog.ShowDialog() == true)
        {
            RefreshFavoriteBar();
            UpdateFavoriteButton(state);
        }
    }

    /// <summary>
    /// Enter navigates to the typed text; Escape drops the edit, puts back the current URL (empty
    /// on the start page) and hands focus back to the page.
    /// </summary>
    private void AddressBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _isAddressEditing = false;
            _ = NavigateActiveAsync(AddressBox.Text);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            _isAddressEditing = false;
            BrowserNavigationState? state = _activeTab?.LastState;
            AddressBox.Text = state == null || state.IsStartPage ? string.Empty : state.Url;
            _activeTab?.View.FocusAddressTarget();
            e.Handled = true;
        }
    }

    private void AddressBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        _isAddressEditing = true;
        AddressBorder.Background = (Brush)FindResource("SurfaceBrush");
        AddressBorder.BorderBrush = (Brush)FindResource("PrimaryBrush");
        // Queued on the dispatcher so the selection is applied after the focus change and the
        // click that caused it have been processed.
        Dispatcher.BeginInvoke(new Action(() => AddressBox.SelectAll()));
    }

    private void AddressBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        _isAddressEditing = false;
        AddressBorder.Background = (Brush)FindResource("SurfaceMutedBrush");
        AddressBorder.BorderBrush = (Brush)FindResource("SurfaceMutedBrush");
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _activeTab?.View.GoBack();
    private void Forward_Click(object sender, RoutedEventArgs e) => _activeTab?.View.GoForward();
    /// <summary>
    /// The same button stops or reloads, depending on the last reported IsLoading.
    /// </summary>
    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        if (_activeTab == null)
        {
            return;
        }
        if (_activeTab.LastState?.IsLoading ?? false)
        {
            _activeTab.View.Stop();
        }
        else
        {
            _activeTab.View.Reload();
        }
    }
    /// <summary>
    /// The tab's current engine is passed as an override, so going home skips the compatibility
    /// rule lookup.
    /// </summary>
    private async void Home_Click(object sender, RoutedEventArgs e)
    {
        if (_activeTab == null)
        {
            return;
        }
        string home = string.IsNullOrWhiteSpace(Settings.HomePageUrl) ? AppPaths.StartPageUri : Settings.HomePageUrl;
        await NavigateActiveAsync(home, _activeTab.Engine);
    }

    /// <summary>
    /// Marked handled so the press does not also reach the title bar drag handler on the
    /// ScrollViewer.
    /// </summary>
    private void TabBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: BrowserTabItem tab })
        {
            _ = SelectTabAsync(tab);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Marked handled first so the click does not bubble up to the tab border and select the tab
    /// being closed.
    /// </summary>
    private async void CloseTab_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is FrameworkElement { Tag: BrowserTabItem tab } && _tabs.Contains(tab))
        {
            await CloseTabAsync(tab);
        }
    }

    /// <summary>
    /// Handlers are detached before the view is disposed so nothing it raises afterwards reaches
    /// this window. An empty strip gets a fresh new tab. If the closed tab was active, the tab now
    /// at its old index takes over, or the last one if it was rightmost. Example: closing index 2
    /// of 3 tabs leaves 2, and index 1 is selected.
    /// </summary>
    private async Task CloseTabAsync(BrowserTabItem tab)
    {
        int index = _tabs.IndexOf(tab);
        bool wasActive = tab == _activeTab;
        tab.View.StateChanged -= BrowserView_StateChanged;
        tab.View.NewTabRequested -= BrowserView_NewTabRequested;
        TabContentRoot.Children.Remove(tab.View);
        tab.View.Dispose();
        _tabs.Remove(tab);
        if (_tabs.Count == 0)
        {
            BrowserTabItem newTab = CreateTab(GetNewTabUrl(), Settings.DefaultEngine);
            await SelectTabAsync(newTab);
            // Returns early because SelectTabAsync has already scheduled a session save.
            return;
        }
        else if (wasActive)
        {
            BrowserTabItem next = _tabs[Math.Clamp(index, 0, _tabs.Count - 1)];
            await SelectTabAsync(next);
        }
        ScheduleSessionSave();
    }

    /// <summary>
    /// Flips the active tab between the two engines; does nothing for internal pages or tabs that
    /// have not reported a state.
    /// </summary>
    private void EngineButton_Click(object sender, RoutedEventArgs e)
    {
        BrowserNavigationState? state = _activeTab?.LastState;
        if (state == null || state.IsInternalPage)
        {
            return;
        }
        BrowserEngineKind target = state.Engine == BrowserEngineKind.Chromium
            ? BrowserEngineKind.InternetExplorer
            : BrowserEngineKind.Chromium;
        _ = SwitchActiveEngineAsync(target);
    }

    /// <summary>
    /// A left click opens the button's own context menu, positioned at the button.
    /// </summary>
    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (MenuButton.ContextMenu != null)
        {
            MenuButton.ContextMenu.PlacementTarget = MenuButton;
            MenuButton.ContextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// Adds the current host to the compatibility list, saves settings, then switches the tab to
    /// InternetExplorer. When AddDomain returns false nothing more happens; a failed save stops
    /// before the engine switch.
    /// </summary>
    private async void AddCurrentSiteToCompatibility_Click(object sender, RoutedEventArgs e)
    {
        if (_activeTab == null)
        {
            return;
        }
        string host = _activeTab.View.GetCurrentHost();
        if (string.IsNullOrWhiteSpace(host))
        {
            AppDialog.ShowMessage(this, "无法添加兼容站点", "当前页面没有可加入兼容列表的网站域名。", AppDialogKind.Information, "确定");
            return;
        }
        if (!CompatibilityRuleService.AddDomain(Settings, host, out string normalized))
        {
            return;
        }
        try
        {
            _settingsService.Save(true);
        }
        catch (Exception exception)
        {
            StatusText.Text = "保存兼容站点失败：" + exception.Message;
            return;
        }
        StatusText.Text = "已将 " + normalized + " 加入 IE 兼容站点";
        await SwitchActiveEngineAsync(BrowserEngineKind.InternetExplorer);
    }

    /// <summary>
    /// These handlers start the internal-page task without awaiting it.
    /// </summary>
    private void OpenSettings_Click(object sender, RoutedEventArgs e) => OpenInternalPageAsync(InternalPageKind.Settings);
    private void OpenFavorites_Click(object sender, RoutedEventArgs e) => OpenInternalPageAsync(InternalPageKind.Favorites);
    private void OpenHistory_Click(object sender, RoutedEventArgs e) => OpenInternalPageAsync(InternalPageKind.History);
    private void OpenDownloads_Click(object sender, RoutedEventArgs e) => OpenInternalPageAsync(InternalPageKind.Downloads);
    private void OpenPrivacy_Click(object sender, RoutedEventArgs e) => OpenInternalPageAsync(InternalPageKind.Privacy);
    private void OpenCompatibility_Click(object sender, RoutedEventArgs e) => OpenInternalPageAsync(InternalPageKind.Compatibility);
    /// <summary>
    /// A checkable menu item has already toggled IsChecked when Click fires, so its value becomes
    /// the setting; any other sender inverts the setting. A failed save is only logged, and
    /// visibility is applied either way.
    /// </summary>
    private void ToggleBookmarkBar_Click(object sender, RoutedEventArgs e)
    {
        Settings.ShowBookmarkBar = sender is MenuItem item ? item.IsChecked : !Settings.ShowBookmarkBar;
        try
        {
            _settingsService.Save(true);
        }
        catch (Exception exception)
        {
            AppLog.Error("ToggleBookmarkBar", exception);
        }
        ApplyBookmarkBarVisibility();
    }

    /// <summary>
    /// Only absolute http or https URLs of ordinary pages are passed to the shell; start, internal
    /// and other-scheme pages do nothing.
    /// </summary>
    private void OpenExternally_Click(object sender, RoutedEventArgs e)
    {
        BrowserNavigationState? state = _activeTab?.LastState;
        string url = state?.Url ?? string.Empty;
        if (string.IsNullOrWhiteSpace(url) || AppPaths.IsStartPage(url) || state?.IsInternalPage == true)
        {
            return;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            AppDialog.ShowMessage(this, "无法打开外部浏览器", "无法调用系统默认浏览器：" + exception.Message, AppDialogKind.Warning, "确定");
        }
    }

    private void About_Click(object sender, RoutedEventArgs e) => OpenInternalPageAsync(InternalPageKind.About);
    private void ToggleFullScreen_Click(object sender, RoutedEventArgs e) => ToggleFullScreen();
    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// In full screen the maximize button leaves full screen instead of toggling maximize.
    /// </summary>
    private void MaximizeRestore_Click(object sender, RoutedEventArgs e)
    {
        if (_isFullScreen)
        {
            ToggleFullScreen();
            return;
        }
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Presses on buttons, text boxes or tabs are left to those controls. A double click toggles
    /// maximize; a single press drags the window, and the InvalidOperationException DragMove raises
    /// when the button is no longer down is ignored.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (IsInteractiveTitleBarElement(e.OriginalSource as DependencyObject))
        {
            return;
        }
        if (e.ClickCount == 2)
        {
            MaximizeRestore_Click(sender, e);
            return;
        }
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            try
            {
                DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// Keeps the maximize button icon and tooltip in step with maximized versus normal.
    /// </summary>
    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        MaximizeButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        MaximizeButton.ToolTip = WindowState == WindowState.Maximized ? "还原" : "最大化";
    }

    /// <summary>
    /// Entering sets every row except content to zero height, collapses the bars, removes the
    /// resize border and maximizes. Leaving restores the XAML heights 46, 54, 2 and 28, the 6-pixel
    /// resize border and the saved window state. The bookmark row is left to
    /// ApplyBookmarkBarVisibility, since its height depends on the setting, and the loading line on
    /// the active tab's IsLoading.
    /// </summary>
    private void ToggleFullScreen()
    {
        WindowChrome? chrome = WindowChrome.GetWindowChrome(this);
        if (!_isFullScreen)
        {
            _windowStateBeforeFullScreen = WindowState;
            _isFullScreen = true;
            TitleBarRow.Height = new GridLength(0);
            ToolbarRow.Height = new GridLength(0);
            BookmarkBarRow.Height = new GridLength(0);
            ProgressRow.Height = new GridLength(0);
            StatusRow.Height = new GridLength(0);
            TitleBarBorder.Visibility = Visibility.Collapsed;
            ToolbarBorder.Visibility = Visibility.Collapsed;
            BookmarkBarBorder.Visibility = Visibility.Collapsed;
            StatusBar.Visibility = Visibility.Collapsed;
            LoadingLine.Visibility = Visibility.Collapsed;
            if (chrome != null)
            {
                chrome.CaptionHeight = 0;
                chrome.ResizeBorderThickness = new Thickness(0);
            }
            WindowState = WindowState.Maximized;
            return;
        }
        _isFullScreen = false;
        TitleBarRow.Height = new GridLength(46);
        ToolbarRow.Height = new GridLength(54);
        ProgressRow.Height = new GridLength(2);
        StatusRow.Height = new GridLength(28);
        TitleBarBorder.Visibility = Visibility.Visible;
        ToolbarBorder.Visibility = Visibility.Visible;
        StatusBar.Visibility = Visibility.Visible;
        if (chrome != null)
        {
            chrome.CaptionHeight = 0;
            chrome.ResizeBorderThickness = new Thickness(6);
        }
        WindowState = _windowStateBeforeFullScreen;
        ApplyBookmarkBarVisibility();
        LoadingLine.Visibility = _activeTab?.LastState?.IsLoading == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Uses PreviewKeyDown so shortcuts are seen before the focused control handles the key; the
    /// first matching case handles it and returns. Escape is taken here only in full screen,
    /// otherwise it reaches the address box handler.
    /// </summary>
    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        // With Alt held, WPF reports Key.System and puts the pressed key in SystemKey.
        Key altKey = e.Key == Key.System ? e.SystemKey : e.Key;
        if (e.Key == Key.F11)
        {
            ToggleFullScreen();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && _isFullScreen)
        {
            ToggleFullScreen();
            e.Handled = true;
            return;
        }
        if (control && e.Key == Key.T)
        {
            NewTab_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (control && e.Key == Key.W)
        {
            if (_activeTab != null)
            {
                _ = CloseTabAsync(_activeTab);
            }
            e.Handled = true;
            return;
        }
        if (control && e.Key == Key.L)
        {
            AddressBox.Focus();
            e.Handled = true;
            return;
        }
        if (control && e.Key == Key.D)
        {
            FavoriteButton_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (control && e.Key == Key.H)
        {
            OpenHistory_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (control && e.Key == Key.J)
        {
            OpenDownloads_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (control && shift && e.Key == Key.O)
        {
            OpenFavorites_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (control && e.Key == Key.OemComma)
        {
            OpenSettings_Click(sender, e);
            e.Handled = true;
            return;
        }
        // Since && binds tighter than ||, F5 reloads with or without modifiers, as does Ctrl+R;
        // unlike the reload button this never stops a load.
        if (control && e.Key == Key.R || e.Key == Key.F5)
        {
            _activeTab?.View.Reload();
            e.Handled = true;
            return;
        }
        if (alt && altKey == Key.Left)
        {
            _activeTab?.View.GoBack();
            e.Handled = true;
            return;
        }
        if (alt && altKey == Key.Right)
        {
            _activeTab?.View.GoForward();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Re-applies bar visibility and pushes the current IE notice setting to every open view.
    /// </summary>
    private void SettingsService_Changed(object? sender, EventArgs e)
    {
        ApplyBookmarkBarVisibility();
        foreach (BrowserTabItem tab in _tabs)
        {
            tab.View.SetIeNoticeEnabled(Settings.ShowIeSecurityNotice);
        }
    }

    private void Favorites_Changed(object? sender, EventArgs e)
    {
        RefreshFavoriteBar();
    }

    /// <summary>
    /// Sets _allowClose so the window's closing skips the multi-tab prompt, disposes every view,
    /// then shuts the application down.
    /// </summary>
    public void PrepareForUpdateShutdown()
    {
        _allowClose = true;
        foreach (BrowserTabItem tab in _tabs.ToList())
        {
            tab.View.Dispose();
        }
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Skipped while closing so no timed save can follow the final clean save.
    /// </summary>
    private void ScheduleSessionSave()
    {
        if (_isClosing)
        {
            return;
        }
        _sessionSaveTimer.Stop();
        _sessionSaveTimer.Start();
    }

    /// <summary>
    /// Stopped on each tick so every schedule produces one save.
    /// </summary>
    private void SessionSaveTimer_Tick(object? sender, EventArgs e)
    {
        _sessionSaveTimer.Stop();
        PersistSession(false);
    }

    /// <summary>
    /// Takes each tab's last reported URL and engine, or its pending values if it has not reported,
    /// and drops blank URLs. The clean flag is false for timed saves and true only from Closing, so
    /// a crash leaves false and the next launch offers to restore. An active tab missing from the
    /// list gives IndexOf -1, clamped to 0.
    /// </summary>
    private void PersistSession(bool clean)
    {
        Settings.LastSession = _tabs
            .Select(tab => new SessionTab
            {
                Url = tab.LastState?.Url ?? tab.PendingUrl,
                Engine = tab.LastState?.Engine ?? tab.Engine
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.Url))
            .ToList();
        Settings.ActiveTabIndex = _activeTab == null ? 0 : Math.Max(0, _tabs.IndexOf(_activeTab));
        Settings.SessionClosedCleanly = clean;
        try
        {
            _settingsService.Save(false);
        }
        catch (Exception exception)
        {
            AppLog.Error(nameof(PersistSession), exception);
        }
    }

    /// <summary>
    /// The prompt appears only if closing is not already approved, no update restart is under way,
    /// the setting is on and more than one tab is open. Cancelling resets the closing flag and
    /// reschedules a save; otherwise the final session is saved as clean and the service handlers
    /// are removed.
    /// </summary>
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _isClosing = true;
        _sessionSaveTimer.Stop();
        if (!_allowClose && Application.Current is not App { IsUpdateRestarting: true } && Settings.ConfirmCloseMultipleTabs && _tabs.Count > 1)
        {
            if (!AppDialog.Confirm(this, "关闭即刻浏览器", $"当前打开了 {_tabs.Count} 个标签页，确定关闭浏览器吗？", "关闭", "取消", AppDialogKind.Question))
            {
                e.Cancel = true;
                _isClosing = false;
                ScheduleSessionSave();
                return;
            }
            _allowClose = true;
        }

        PersistSession(true);
        _settingsService.Changed -= SettingsService_Changed;
        _services.Favorites.Changed -= Favorites_Changed;
        _services.Updates.StatusChanged -= Updates_StatusChanged;
    }
    /// <summary>
    /// Also accepts the file scheme, unlike OpenExternally_Click, which takes only http and https.
    /// </summary>
    private static bool IsBookmarkableUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFile);
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element; a Button, a TextBox or a tab border (one
    /// whose Tag is a BrowserTabItem) anywhere above counts as interactive.
    /// </summary>
    private static bool IsInteractiveTitleBarElement(DependencyObject? child)
    {
        while (child != null)
        {
            if (child is Button || child is TextBox)
            {
                return true;
            }
            if (child is FrameworkElement { Tag: BrowserTabItem })
            {
                return true;
            }
            child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        }
        return false;
    }
}
