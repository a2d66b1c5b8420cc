/*
 * Hosts one browser tab that shows a page in one of three surfaces stacked in the same grid cell:
 * a WebView2 view, a WinForms WebBrowser inside a WindowsFormsHost, or an internal page view, with
 * an error panel drawn over them. NavigateAsync is the single entry point. It waits for the
 * control to load, sends internal-page URLs to the center view, and otherwise picks an engine,
 * toggles visibility and starts navigation, initializing WebView2 only on first use. Events from
 * both engines update the shared URL, title, loading and start-page fields, and every change ends
 * in RaiseStateChanged, which passes a snapshot of those fields to listeners. Links to the app's
 * local host are intercepted in both engines and rerouted either to internal pages or to the
 * configured search engine.
 */
using JalviNex.Models;
using JalviNex.Services;
using JalviNex.Windows;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace JalviNex.Controls;

public partial class BrowserTabView : UserControl
{
    private readonly BrowserServices _services;
    private readonly ChromiumEnvironmentService _chromiumEnvironment;
    private readonly WinForms.WebBrowser _ieBrowser;
    /// <summary>
    /// Engine chosen by the last navigation. It decides which surface back, forward, reload, stop
    /// and focus act on, and it stays set while an internal page shows.
    /// </summary>
    private BrowserEngineKind _engine;
    /// <summary>
    /// Set only after WebView2 setup has fully succeeded, so a failed setup is attempted again on
    /// the next Chromium navigation.
    /// </summary>
    private bool _chromiumInitialized;
    /// <summary>
    /// Loading flag reported in the snapshot. Navigation start sets it; completion, the end of IE
    /// progress, process failure and the error screen clear it.
    /// </summary>
    private bool _isLoading;
    private bool _isInternalPage;
    private InternalPageKind? _internalPageKind;
    private BrowserCenterView? _centerView;
    /// <summary>
    /// Completed by the Loaded event, so navigations requested before the control is loaded wait
    /// for it. Continuations run asynchronously, so awaiting callers do not resume inside the
    /// Loaded handler.
    /// </summary>
    private readonly TaskCompletionSource _loadedCompletion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private bool _isStartPage = true;
    /// <summary>
    /// Whether the compatibility notice may show; once the dismiss button clears it, it stays
    /// cleared for this tab.
    /// </summary>
    private bool _showIeNotice = true;
    private string _currentUrl = AppPaths.StartPageUri;
    private string _title = "新标签页";

    public event EventHandler<BrowserStateChangedEventArgs>? StateChanged;
    public event EventHandler<NewTabRequestedEventArgs>? NewTabRequested;

    /// <summary>
    /// Builds the legacy engine control in code and hosts it in IeHost, with script error dialogs
    /// suppressed. WebView2 is not initialized here; that happens on the first Chromium navigation.
    /// </summary>
    public BrowserTabView(BrowserServices services)
    {
        _services = services;
        _chromiumEnvironment = services.ChromiumEnvironment;
        InitializeComponent();

        _ieBrowser = new WinForms.WebBrowser
        {
            ScriptErrorsSuppressed = true,
            AllowNavigation = true,
            AllowWebBrowserDrop = false,
            IsWebBrowserContextMenuEnabled = true,
            WebBrowserShortcutsEnabled = true,
            ScrollBarsEnabled = true
        };
        _ieBrowser.Navigating += IeBrowser_Navigating;
        _ieBrowser.Navigated += IeBrowser_Navigated;
        _ieBrowser.DocumentCompleted += IeBrowser_DocumentCompleted;
        _ieBrowser.NewWindow += IeBrowser_NewWindow;
        _ieBrowser.ProgressChanged += IeBrowser_ProgressChanged;
        _ieBrowser.FileDownload += IeBrowser_FileDownload;
        IeHost.Child = _ieBrowser;

        Loaded += BrowserTabView_Loaded;
    }

    public BrowserEngineKind Engine => _engine;
    public string CurrentUrl => _currentUrl;
    public string PageTitle => _title;
    public bool IsStartPage => _isStartPage;
    public bool IsInternalPage => _isInternalPage;

    /// <summary>
    /// Detaches from the center view first, then disposes each engine host in its own try block, so
    /// a failure in WebView2 disposal does not prevent disposal of the IE control and its host.
    /// </summary>
    public void Dispose()
    {
        if (_centerView != null)
        {
            _centerView.NavigateRequested -= CenterView_NavigateRequested;
            _centerView.SectionChanged -= CenterView_SectionChanged;
        }

        try { ChromiumView?.Dispose(); } catch { }
        try { _ieBrowser.Dispose(); IeHost.Dispose(); } catch { }
    }

    public void SetIeNoticeEnabled(bool enabled)
    {
        _showIeNotice = enabled;
        UpdateIeNoticeVisibility();
    }

    /// <summary>
    /// Internal-page URLs never reach an engine. Any other URL resets the page state, hides an
    /// error, and shows exactly one engine surface. Because WebView2 setup rethrows on failure, the
    /// Chromium branch can end in an exception after the error screen is already showing; the
    /// notice and state updates below are then skipped.
    /// </summary>
    public async Task NavigateAsync(string url, BrowserEngineKind engine)
    {
        await EnsureLoadedAsync();

        if (InternalPageRoutes.TryParse(url, out var internalPage))
        {
            ShowInternalPage(internalPage, url, engine);
            return;
        }

        HideInternalPage();
        _engine = engine;
        _currentUrl = url;
        _isStartPage = AppPaths.IsStartPage(url);
        _isLoading = true;
        HideError();

        if (_engine == BrowserEngineKind.Chromium)
        {
            await EnsureChromiumInitializedAsync();
            ChromiumView.Visibility = Visibility.Visible;
            IeHost.Visibility = Visibility.Collapsed;
            ChromiumView.CoreWebView2.Navigate(url);
        }
        else
        {
            ChromiumView.Visibility = Visibility.Collapsed;
            IeHost.Visibility = Visibility.Visible;
            _ieBrowser.Navigate(url);
        }

        UpdateIeNoticeVisibility();
        RaiseStateChanged();
    }

    /// <summary>
    /// Reloads the current URL under the other engine. Requests on an internal page, or for the
    /// engine already in use, do nothing.
    /// </summary>
    public async Task SwitchEngineAsync(BrowserEngineKind engine)
    {
        if (_isInternalPage)
        {
            return;
        }

        if (_engine == engine)
        {
            return;
        }

        await NavigateAsync(_currentUrl, engine);
    }

    /// <summary>
    /// Acts only on the selected engine. CoreWebView2 is null-checked because the view may not be
    /// initialized yet.
    /// </summary>
    public void GoBack()
    {
        if (_isInternalPage)
        {
            return;
        }

        if (_engine == BrowserEngineKind.Chromium)
        {
            if (ChromiumView.CoreWebView2?.CanGoBack == true) ChromiumView.CoreWebView2.GoBack();
        }
        else if (_ieBrowser.CanGoBack)
        {
            _ieBrowser.GoBack();
        }
    }

    public void GoForward()
    {
        if (_isInternalPage)
        {
            return;
        }

        if (_engine == BrowserEngineKind.Chromium)
        {
            if (ChromiumView.CoreWebView2?.CanGoForward == true) ChromiumView.CoreWebView2.GoForward();
        }
        else if (_ieBrowser.CanGoForward)
        {
            _ieBrowser.GoForward();
        }
    }

    /// <summary>
    /// On an internal page this refreshes the center view instead of an engine. Otherwise it clears
    /// the error panel before reloading; a Chromium view collapsed by ShowError becomes visible
    /// again through its NavigationStarting handler.
    /// </summary>
    public void Reload()
    {
        if (_isInternalPage)
        {
            _centerView?.Refresh();
            RaiseStateChanged();
            return;
        }

        HideError();
        if (_engine == BrowserEngineKind.Chromium)
        {
            ChromiumView.CoreWebView2?.Reload();
        }
        else
        {
            _ieBrowser.Refresh();
        }
    }

    public void Stop()
    {
        if (_isInternalPage)
        {
            return;
        }

        if (_engine == BrowserEngineKind.Chromium)
        {
            ChromiumView.CoreWebView2?.Stop();
        }
        else
        {
            _ieBrowser.Stop();
        }
    }

    public void FocusAddressTarget()
    {
        if (_isInternalPage)
        {
            InternalPageHost.Focus();
            return;
        }

        if (_engine == BrowserEngineKind.InternetExplorer)
        {
            _ieBrowser.Focus();
        }
        else
        {
            ChromiumView.Focus();
        }
    }

    /// <summary>
    /// Returns null on internal pages. Otherwise the compatibility rule service takes the host from
    /// the current URL.
    /// </summary>
    public string? GetCurrentHost()
    {
        return _isInternalPage ? null : CompatibilityRuleService.GetHost(_currentUrl);
    }
    /// <summary>
    /// Collapses both engines and the notice bar and shows the center view, creating it once and
    /// reusing it afterwards. The engine argument is only stored here, and the engines are hidden,
    /// not stopped.
    /// </summary>
    private void ShowInternalPage(InternalPageKind kind, string url, BrowserEngineKind engine)
    {
        _engine = engine;
        _isInternalPage = true;
        _internalPageKind = kind;
        _isStartPage = false;
        _isLoading = false;
        _currentUrl = url;
        _title = InternalPageRoutes.GetTitle(kind);
        HideError();

        ChromiumView.Visibility = Visibility.Collapsed;
        IeHost.Visibility = Visibility.Collapsed;
        IeNoticeBar.Visibility = Visibility.Collapsed;
        InternalPageHost.Visibility = Visibility.Visible;

        if (_centerView == null)
        {
            // Created with the first requested page kind; the handlers attached here are removed
            // again in Dispose.
            _centerView = new BrowserCenterView(_services, kind);
            _centerView.NavigateRequested += CenterView_NavigateRequested;
            _centerView.SectionChanged += CenterView_SectionChanged;
            InternalPageHost.Content = _centerView;
        }
        else
        {
            _centerView.NavigateTo(kind);
        }

        RaiseStateChanged();
    }

    private void HideInternalPage()
    {
        if (!_isInternalPage)
        {
            return;
        }

        _isInternalPage = false;
        _internalPageKind = null;
        InternalPageHost.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Links clicked inside the center view get their engine from the compatibility rules in
    /// settings: IE when the URL matches a rule, Chromium otherwise. The navigation runs
    /// fire-and-forget.
    /// </summary>
    private void CenterView_NavigateRequested(object? sender, InternalNavigationRequestedEventArgs e)
    {
        var engine = CompatibilityRuleService.IsCompatibilityUrl(_services.SettingsService.Settings, e.Url)
            ? BrowserEngineKind.InternetExplorer
            : BrowserEngineKind.Chromium;
        _ = NavigateAsync(e.Url, engine);
    }

    /// <summary>
    /// Keeps the URL and title in step when the center view switches section on its own, so
    /// listeners see that section's URL. It is ignored once the tab has left internal pages.
    /// </summary>
    private void CenterView_SectionChanged(object? sender, InternalPageChangedEventArgs e)
    {
        if (!_isInternalPage)
        {
            return;
        }

        _internalPageKind = e.Page;
        _currentUrl = InternalPageRoutes.GetUrl(e.Page);
        _title = InternalPageRoutes.GetTitle(e.Page);
        RaiseStateChanged();
    }

    /// <summary>
    /// Returns a completed task if IsLoaded is already true; otherwise it waits on the completion
    /// source that the Loaded handler sets.
    /// </summary>
    private Task EnsureLoadedAsync()
    {
        return IsLoaded ? Task.CompletedTask : _loadedCompletion.Task;
    }

    private void BrowserTabView_Loaded(object sender, RoutedEventArgs e)
    {
        _loadedCompletion.TrySetResult();
    }

    /// <summary>
    /// Creates the CoreWebView2 with the shared environment, applies settings, registers the
    /// profile with the browsing data service and attaches the handlers. On any failure it shows
    /// the runtime error screen with the install button and rethrows, leaving the initialized flag
    /// false.
    /// </summary>
    private async Task EnsureChromiumInitializedAsync()
    {
        if (_chromiumInitialized)
        {
            return;
        }

        try
        {
            var environment = await _chromiumEnvironment.GetAsync();
            await ChromiumView.EnsureCoreWebView2Async(environment);
            // A navigation that started while another one was setting up finds setup done here.
            if (_chromiumInitialized)
            {
                return;
            }

            ChromiumView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            ChromiumView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            ChromiumView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            ChromiumView.CoreWebView2.Settings.IsZoomControlEnabled = true;
            ChromiumView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            ChromiumView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            _services.BrowsingData.RegisterChromiumProfile(ChromiumView.CoreWebView2.Profile);

            ChromiumView.CoreWebView2.NavigationStarting += Chromium_NavigationStarting;
            ChromiumView.CoreWebView2.SourceChanged += Chromium_SourceChanged;
            ChromiumView.CoreWebView2.NavigationCompleted += Chromium_NavigationCompleted;
            ChromiumView.CoreWebView2.DocumentTitleChanged += Chromium_DocumentTitleChanged;
            ChromiumView.CoreWebView2.HistoryChanged += Chromium_HistoryChanged;
            ChromiumView.CoreWebView2.NewWindowRequested += Chromium_NewWindowRequested;
            ChromiumView.CoreWebView2.ProcessFailed += Chromium_ProcessFailed;
            ChromiumView.CoreWebView2.DownloadStarting += Chromium_DownloadStarting;

            // Set only after every step above has succeeded.
            _chromiumInitialized = true;
        }
        catch (Exception exception)
        {
            ShowError(
                "Chromium 内核未能启动",
                $"请确认已安装与 x86 应用匹配的 Microsoft Edge WebView2 Runtime。\n\n错误信息：{exception.Message}",
                showRuntimeButton: true);
            throw;
        }
    }

    /// <summary>
    /// Cancels navigations of the hidden view while the legacy engine or an internal page is shown.
    /// Intercepts links to the local host. Internal page paths and search URLs are cancelled here
    /// and re-navigated through the dispatcher, so the new navigation starts only after this
    /// handler has returned. Example: a link with path /history on that host is cancelled and
    /// becomes NavigateAsync with the canonical history URL on Chromium.
    /// </summary>
    private void Chromium_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (_isInternalPage || _engine != BrowserEngineKind.Chromium)
        {
            e.Cancel = true;
            return;
        }

        if (TryBuildInternalPageTarget(e.Uri, out var internalTarget))
        {
            e.Cancel = true;
            _ = Dispatcher.BeginInvoke(() => NavigateAsync(internalTarget, BrowserEngineKind.Chromium));
            return;
        }

        if (TryBuildSearchTarget(e.Uri, out var searchTarget))
        {
            e.Cancel = true;
            _ = Dispatcher.BeginInvoke(() => NavigateAsync(searchTarget, _engine));
            return;
        }

        _currentUrl = e.Uri;
        _isStartPage = AppPaths.IsStartPage(e.Uri);
        _isLoading = true;
        HideError();
        // Makes the view visible again in case an earlier error screen collapsed it.
        ChromiumView.Visibility = Visibility.Visible;
        RaiseStateChanged();
    }

    /// <summary>
    /// Reads the URL from the view's Source, not from the event args, and ignores blank sources.
    /// </summary>
    private void Chromium_SourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
    {
        var source = ChromiumView.Source?.AbsoluteUri;
        if (!string.IsNullOrWhiteSpace(source))
        {
            _currentUrl = source;
            _isStartPage = AppPaths.IsStartPage(source);
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Cancellations, including the Cancel set in NavigationStarting, report OperationCanceled and
    /// produce no error screen.
    /// </summary>
    private void Chromium_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        _isLoading = false;
        if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
        {
            ShowError(
                "页面暂时无法打开",
                $"Chromium 返回错误：{GetWebErrorDescription(e.WebErrorStatus)}\n网址：{_currentUrl}");
        }

        RaiseStateChanged();
    }

    private void Chromium_DocumentTitleChanged(object? sender, object e)
    {
        var title = ChromiumView.CoreWebView2?.DocumentTitle;
        // The start page always shows the new-tab title, whatever title the document reports.
        _title = string.IsNullOrWhiteSpace(title) || AppPaths.IsStartPage(_currentUrl) ? "新标签页" : title.Trim();
        RaiseStateChanged();
    }

    private void Chromium_HistoryChanged(object? sender, object e)
    {
        RaiseStateChanged();
    }

    /// <summary>
    /// Popups never open a separate WebView2 window; each request becomes a new tab using this
    /// tab's engine.
    /// </summary>
    private void Chromium_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        NewTabRequested?.Invoke(this, new NewTabRequestedEventArgs(e.Uri, _engine));
    }

    /// <summary>
    /// Saves the download in the downloads folder under a free name, logs that path and defers
    /// tracking to the dispatcher at background priority.
    /// </summary>
    private void Chromium_DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        var operation = e.DownloadOperation;
        var suggestedPath = e.ResultFilePath = _services.Downloads.PrepareDownloadPath(e.ResultFilePath);
        AppLog.Info("ChromiumDownloadStarting", suggestedPath);
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            TrackChromiumDownload(operation, suggestedPath));
    }

    /// <summary>
    /// A failure in the download service is logged and does not reach the engine's event.
    /// </summary>
    private void TrackChromiumDownload(CoreWebView2DownloadOperation operation, string suggestedPath)
    {
        try
        {
            _services.Downloads.StartChromiumDownload(operation, suggestedPath);
        }
        catch (Exception exception)
        {
            AppLog.Error("ChromiumDownloadTracking", exception);
        }
    }

    /// <summary>
    /// Clears loading and shows the error screen; Retry then reloads the same view because setup
    /// had already succeeded.
    /// </summary>
    private void Chromium_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        _isLoading = false;
        ShowError("Chromium 页面进程异常退出", $"页面进程状态：{e.ProcessFailedKind}\n请重新加载页面。");
    }
    /// <summary>
    /// Same cancelling and interception as the Chromium handler, but internal pages reached from IE
    /// keep the IE engine. e.Url may be null, so every branch checks it.
    /// </summary>
    private void IeBrowser_Navigating(object? sender, WinForms.WebBrowserNavigatingEventArgs e)
    {
        if (_isInternalPage || _engine != BrowserEngineKind.InternetExplorer)
        {
            e.Cancel = true;
            return;
        }

        if (e.Url != null && TryBuildInternalPageTarget(e.Url.AbsoluteUri, out var internalTarget))
        {
            e.Cancel = true;
            _ = Dispatcher.BeginInvoke(() => NavigateAsync(internalTarget, BrowserEngineKind.InternetExplorer));
            return;
        }

        if (e.Url != null && TryBuildSearchTarget(e.Url.AbsoluteUri, out var searchTarget))
        {
            e.Cancel = true;
            _ = Dispatcher.BeginInvoke(() => NavigateAsync(searchTarget, _engine));
            return;
        }

        if (!string.IsNullOrWhiteSpace(e.Url?.AbsoluteUri))
        {
            _currentUrl = e.Url.AbsoluteUri;
            _isStartPage = AppPaths.IsStartPage(_currentUrl);
        }
        // Loading is set even when the URL is blank; in that case the current URL is left
        // unchanged.
        _isLoading = true;
        RaiseStateChanged();
    }

    private void IeBrowser_Navigated(object? sender, WinForms.WebBrowserNavigatedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(e.Url?.AbsoluteUri))
        {
            _currentUrl = e.Url.AbsoluteUri;
            _isStartPage = AppPaths.IsStartPage(_currentUrl);
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// Any exception while reading the title falls back to the new-tab title; the start page always
    /// gets that title.
    /// </summary>
    private void IeBrowser_DocumentCompleted(object? sender, WinForms.WebBrowserDocumentCompletedEventArgs e)
    {
        _isLoading = false;
        try
        {
            var title = _ieBrowser.DocumentTitle;
            _title = string.IsNullOrWhiteSpace(title) || AppPaths.IsStartPage(_currentUrl) ? "新标签页" : title.Trim();
        }
        catch
        {
            _title = "新标签页";
        }

        RaiseStateChanged();
    }

    /// <summary>
    /// The event carries no target, so the control's status text is read as the target. Only
    /// absolute http or https targets are cancelled and reopened as an IE tab, queued at background
    /// priority. Other requests are not cancelled and go ahead as the control handles them.
    /// </summary>
    private void IeBrowser_NewWindow(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var target = _ieBrowser.StatusText;
        if (!string.IsNullOrWhiteSpace(target) && Uri.TryCreate(target, UriKind.Absolute, out var targetUri) &&
            (targetUri.Scheme == Uri.UriSchemeHttp || targetUri.Scheme == Uri.UriSchemeHttps))
        {
            e.Cancel = true;
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                NewTabRequested?.Invoke(this, new NewTabRequestedEventArgs(targetUri.AbsoluteUri, BrowserEngineKind.InternetExplorer)));
        }
    }

    /// <summary>
    /// Loading means progress is in the range [0, max). Example: 40 of 100 is loading; 100 of 100
    /// or -1 is not.
    /// </summary>
    private void IeBrowser_ProgressChanged(object? sender, WinForms.WebBrowserProgressChangedEventArgs e)
    {
        _isLoading = e.CurrentProgress >= 0 && e.CurrentProgress < e.MaximumProgress;
        RaiseStateChanged();
    }

    /// <summary>
    /// The event carries no file details, so the page URL at that moment is what gets recorded.
    /// </summary>
    private void IeBrowser_FileDownload(object? sender, EventArgs e)
    {
        try
        {
            _services.Downloads.AddIeDownload(_currentUrl);
        }
        catch (Exception exception)
        {
            AppLog.Error("IeBrowserFileDownload", exception);
        }
    }
    private void DismissIeNotice_Click(object sender, RoutedEventArgs e)
    {
        _showIeNotice = false;
        UpdateIeNoticeVisibility();
    }

    /// <summary>
    /// If WebView2 never initialized, Retry runs a full navigation so setup is attempted again.
    /// Otherwise the surface that ShowError collapsed is made visible and reloaded.
    /// </summary>
    private void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        if (_engine == BrowserEngineKind.Chromium)
        {
            if (!_chromiumInitialized)
            {
                _ = NavigateAsync(_currentUrl, BrowserEngineKind.Chromium);
            }
            else
            {
                ChromiumView.Visibility = Visibility.Visible;
                ChromiumView.CoreWebView2?.Reload();
            }
        }
        else
        {
            IeHost.Visibility = Visibility.Visible;
            _ieBrowser.Refresh();
        }
    }

    private void OpenExternalButton_Click(object sender, RoutedEventArgs e)
    {
        OpenCurrentUrlExternally();
    }

    private void InstallRuntimeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(
                "https://developer.microsoft.com/microsoft-edge/webview2/#download-the-webview2-runtime")
            { UseShellExecute = true });
        }
        catch
        {
            AppDialog.ShowMessage(Window.GetWindow(this), "无法打开下载页面",
                "无法打开 WebView2 Runtime 下载页面，请访问 developer.microsoft.com/microsoft-edge/webview2。",
                AppDialogKind.Information, "确定");
        }
    }

    /// <summary>
    /// Does nothing on internal pages, for an empty URL, or on the start page; otherwise it hands
    /// the URL to the shell's default handler.
    /// </summary>
    private void OpenCurrentUrlExternally()
    {
        if (_isInternalPage || string.IsNullOrWhiteSpace(_currentUrl) || AppPaths.IsStartPage(_currentUrl))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(_currentUrl) { UseShellExecute = true });
        }
        catch
        {
            AppDialog.ShowMessage(Window.GetWindow(this), "无法打开外部浏览器", "无法调用系统默认浏览器。",
                AppDialogKind.Warning, "确定");
        }
    }

    /// <summary>
    /// The notice shows only for a real page in IE mode while the user has not dismissed it.
    /// </summary>
    private void UpdateIeNoticeVisibility()
    {
        IeNoticeBar.Visibility = !_isInternalPage && _engine == BrowserEngineKind.InternetExplorer && _showIeNotice
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Hides every surface and clears the internal flag, so a later Reload goes to the engine
    /// rather than the center view. HasError in the snapshot is read from this panel's visibility.
    /// </summary>
    private void ShowError(string title, string message, bool showRuntimeButton = false)
    {
        ChromiumView.Visibility = Visibility.Collapsed;
        IeHost.Visibility = Visibility.Collapsed;
        InternalPageHost.Visibility = Visibility.Collapsed;
        _isInternalPage = false;
        ErrorTitleText.Text = title;
        ErrorMessageText.Text = message;
        InstallRuntimeButton.Visibility = showRuntimeButton ? Visibility.Visible : Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Visible;
        _isLoading = false;
        RaiseStateChanged();
    }

    /// <summary>
    /// Only collapses the panel. Surfaces collapsed by ShowError are restored by the caller or by
    /// later engine events.
    /// </summary>
    private void HideError()
    {
        ErrorPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds the snapshot sent to listeners. Internal pages report no engine version and no back
    /// or forward; an uninitialized WebView2 reports an empty version and false.
    /// </summary>
    private void RaiseStateChanged()
    {
        var engineVersion = _isInternalPage
            ? string.Empty
            : _engine == BrowserEngineKind.Chromium
                ? ChromiumView.CoreWebView2?.Environment.BrowserVersionString ?? string.Empty
                : _ieBrowser.Version?.ToString() ?? string.Empty;
        var canGoBack = !_isInternalPage && (_engine == BrowserEngineKind.Chromium
            ? ChromiumView.CoreWebView2?.CanGoBack == true
            : _ieBrowser.CanGoBack);
        var canGoForward = !_isInternalPage && (_engine == BrowserEngineKind.Chromium
            ? ChromiumView.CoreWebView2?.CanGoForward == true
            : _ieBrowser.CanGoForward);

        StateChanged?.Invoke(this, new BrowserStateChangedEventArgs(new BrowserNavigationState
        {
            Url = _currentUrl,
            Title = _title,
            Engine = _engine,
            EngineVersion = engineVersion,
            CanGoBack = canGoBack,
            CanGoForward = canGoForward,
            IsLoading = _isLoading,
            IsStartPage = _isStartPage,
            IsInternalPage = _isInternalPage,
            InternalPage = _internalPageKind,
            HasError = ErrorPanel.Visibility == Visibility.Visible
        }));
    }

    /// <summary>
    /// Matches absolute URLs on the local host whose path, with outer slashes trimmed and compared
    /// case-insensitively, names a known internal page, and rewrites them to the canonical internal
    /// URL. Example: /Settings/ trims to settings and maps to Settings, while /search or an unknown
    /// path returns false.
    /// </summary>
    private static bool TryBuildInternalPageTarget(string url, out string target)
    {
        target = string.Empty;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Host, "quavidor.local", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var page = uri.AbsolutePath.Trim('/').ToLowerInvariant() switch
        {
            "settings" => InternalPageKind.Settings,
            "favorites" => InternalPageKind.Favorites,
            "history" => InternalPageKind.History,
            "downloads" => InternalPageKind.Downloads,
            "privacy" => InternalPageKind.Privacy,
            "compatibility" => InternalPageKind.Compatibility,
            "about" => InternalPageKind.About,
            _ => (InternalPageKind?)null
        };

        if (page == null)
        {
            return false;
        }

        target = InternalPageRoutes.GetUrl(page.Value);
        return true;
    }

    /// <summary>
    /// Example: for /search?q=x&amp;wd=hello+world the parts split into [q,x] and [wd,hello+world].
    /// The wd value becomes "hello world" after plus replacement and unescaping, and is escaped
    /// again and inserted into the configured engine's template with string.Format. A missing or
    /// blank wd returns false and lets the navigation continue.
    /// </summary>
    private bool TryBuildSearchTarget(string url, out string target)
    {
        target = string.Empty;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Host, "quavidor.local", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.AbsolutePath, "/search", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only the first wd pair counts, and a part without '=' is skipped. The split limit of 2
        // keeps any further '=' inside the value.
        var query = uri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2))
            .FirstOrDefault(parts => parts.Length == 2 && parts[0] == "wd");
        var keyword = query != null && query.Length == 2
            ? Uri.UnescapeDataString(query[1].Replace("+", " ", StringComparison.Ordinal))
            : string.Empty;
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return false;
        }

        target = string.Format(
            SearchEngineCatalog.Get(_services.SettingsService.Settings.SearchEngine).UrlTemplate,
            Uri.EscapeDataString(keyword));
        return true;
    }

    /// <summary>
    /// Unlisted statuses fall back to the enum name.
    /// </summary>
    private static string GetWebErrorDescription(CoreWebView2WebErrorStatus status)
    {
        return status switch
        {
            CoreWebView2WebErrorStatus.CannotConnect => "无法连接到服务器",
            CoreWebView2WebErrorStatus.Timeout => "连接超时",
            CoreWebView2WebErrorStatus.HostNameNotResolved => "无法解析网站域名",
            CoreWebView2WebErrorStatus.ConnectionAborted => "连接被中止",
            CoreWebView2WebErrorStatus.ConnectionReset => "连接被重置",
            CoreWebView2WebErrorStatus.Disconnected => "网络连接已断开",
            CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect => "网站证书名称不正确",
            CoreWebView2WebErrorStatus.CertificateExpired => "网站证书已过期",
            CoreWebView2WebErrorStatus.ClientCertificateContainsErrors => "客户端证书存在错误",
            CoreWebView2WebErrorStatus.ServerUnreachable => "服务器不可达",
            CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse => "服务器响应无效",
            CoreWebView2WebErrorStatus.RedirectFailed => "页面重定向失败",
            _ => status.ToString()
        };
    }
}
