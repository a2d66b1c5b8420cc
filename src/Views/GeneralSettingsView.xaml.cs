/*
 * Edits the shared settings object held by the settings service. The constructor fills four combo
 * boxes with fixed option lists, then copies the current settings into the controls, and does so
 * again each time the view is loaded. Save_Click checks the home page text, writes every control
 * value back onto that same settings object, persists it, and shows a short-lived confirmation.
 */
using System.Windows;
using System.Windows.Controls;
using JalviNex.Models;
using JalviNex.Services;
using JalviNex.Windows;

namespace JalviNex.Views;

public partial class GeneralSettingsView : UserControl
{
    private readonly BrowserServices _services;

    public GeneralSettingsView(BrowserServices services)
    {
        _services = services;
        InitializeComponent();
        // Options must be in place before LoadSettings, because each SelectedValue is matched
        // against the items' Value path (Kind for the search engine); with no items the selection
        // stays empty.
        LoadOptions();
        LoadSettings();
        // Reloading on every Loaded refreshes the controls with settings that may have changed
        // while the view was detached.
        Loaded += (_, _) => LoadSettings();
    }

    private void LoadOptions()
    {
        StartupCombo.ItemsSource = new[]
        {
            new StartupBehaviorOption(StartupBehavior.NewTab, "打开新标签页"),
            new StartupBehaviorOption(StartupBehavior.HomePage, "打开主页"),
            new StartupBehaviorOption(StartupBehavior.RestoreLastSession, "恢复上次打开的标签页")
        };

        SearchEngineCombo.ItemsSource = SearchEngineCatalog.All;

        NewTabCombo.ItemsSource = new[]
        {
            new NewTabBehaviorOption(NewTabBehavior.StartPage, "打开起始页"),
            new NewTabBehaviorOption(NewTabBehavior.HomePage, "打开主页")
        };

        DefaultEngineCombo.ItemsSource = new[]
        {
            new BrowserEngineOption(BrowserEngineKind.Chromium, "极速模式（Chromium）"),
            new BrowserEngineOption(BrowserEngineKind.InternetExplorer, "兼容模式（IE）")
        };
    }

    private void LoadSettings()
    {
        var settings = _services.SettingsService.Settings;
        StartupCombo.SelectedValue = settings.StartupBehavior;
        SearchEngineCombo.SelectedValue = settings.SearchEngine;
        NewTabCombo.SelectedValue = settings.NewTabBehavior;
        DefaultEngineCombo.SelectedValue = settings.DefaultEngine;
        HomePageInput.Text = settings.HomePageUrl;
        ShowBookmarkBarCheck.IsChecked = settings.ShowBookmarkBar;
        ShowIeNoticeCheck.IsChecked = settings.ShowIeSecurityNotice;
        ConfirmCloseCheck.IsChecked = settings.ConfirmCloseMultipleTabs;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var settings = _services.SettingsService.Settings;
        var homeText = HomePageInput.Text.Trim();
        // A blank entry falls back to the built-in start page URI. Anything else must parse as an
        // absolute http, https or file URI, so for example "example.com" without a scheme is
        // rejected.
        if (string.IsNullOrWhiteSpace(homeText))
        {
            homeText = AppPaths.StartPageUri;
        }
        else if (!Uri.TryCreate(homeText, UriKind.Absolute, out var homeUri)
            || (homeUri.Scheme != Uri.UriSchemeHttp
                && homeUri.Scheme != Uri.UriSchemeHttps
                && homeUri.Scheme != Uri.UriSchemeFile))
        {
            AppDialog.ShowMessage(Window.GetWindow(this), "主页地址无效", "主页地址格式不正确，请输入完整的 http:// 或 https:// 地址。", AppDialogKind.Warning, "确定");
            // Returning here, before any assignment, leaves the settings object untouched.
            return;
        }

        // When a combo has no matching selection, each setting gets a fixed fallback instead of
        // keeping its old value.
        settings.StartupBehavior = StartupCombo.SelectedValue is StartupBehavior startup
            ? startup
            : StartupBehavior.RestoreLastSession;
        settings.SearchEngine = SearchEngineCombo.SelectedValue is SearchEngineKind engine
            ? engine
            : SearchEngineKind.Bing;
        settings.NewTabBehavior = NewTabCombo.SelectedValue is NewTabBehavior newTabBehavior
            ? newTabBehavior
            : NewTabBehavior.StartPage;
        settings.DefaultEngine = DefaultEngineCombo.SelectedValue is BrowserEngineKind defaultEngine
            ? defaultEngine
            : BrowserEngineKind.Chromium;
        settings.HomePageUrl = homeText;
        settings.ShowBookmarkBar = ShowBookmarkBarCheck.IsChecked == true;
        settings.ShowIeSecurityNotice = ShowIeNoticeCheck.IsChecked == true;
        settings.ConfirmCloseMultipleTabs = ConfirmCloseCheck.IsChecked == true;

        try
        {
            _services.SettingsService.Save(true);
            SaveStatusText.Text = "已保存";
            // Each save starts its own two-second timer that clears the status text and then stops
            // itself.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_, _) =>
            {
                SaveStatusText.Text = string.Empty;
                timer.Stop();
            };
            timer.Start();
        }
        catch (Exception ex)
        {
            AppDialog.ShowMessage(Window.GetWindow(this), "保存设置失败", $"保存设置失败：{ex.Message}", AppDialogKind.Error, "确定");
        }
    }
}
