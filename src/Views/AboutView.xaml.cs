/*
 * Shows the version, the WebView2 Runtime, where the data and downloads live and what the two
 * engines are for, and checks for updates. An available update, also one found by the check at
 * start, can be downloaded and installed: the installer is started through the shell and the
 * main window shuts the browser down for it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using JalviNex.Models;
using JalviNex.Services;
using JalviNex.Windows;

namespace JalviNex.Views;

public partial class AboutView : UserControl
{
    private readonly UpdateService _updates;

    public AboutView(BrowserServices services)
    {
        _updates = services.Updates;
        InitializeComponent();
        VersionText.Text = "版本 " + UpdateService.CurrentVersion.ToString(3);
        var runtime = ChromiumEnvironmentService.GetInstalledRuntimeVersion();
        RuntimeText.Text = runtime is null ? "WebView2 Runtime：未安装" : "WebView2 Runtime：" + runtime;
        DataDirectoryText.Text = "数据目录：" + AppPaths.RootDirectory;
        DownloadDirectoryText.Text = "下载目录：" + AppPaths.DownloadDirectory;
        Loaded += (_, _) =>
        {
            if (_updates.LastResult is { } last)
            {
                ShowResult(last);
            }
        };
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        CheckButton.IsEnabled = false;
        UpdateStatusText.Text = "正在检查更新…";
        ShowResult(await _updates.CheckForUpdatesAsync(false));
        CheckButton.IsEnabled = true;
    }

    private void ShowResult(UpdateCheckResult result)
    {
        UpdateStatusText.Text = result.Status switch
        {
            UpdateCheckStatus.Available => $"发现新版本 {result.LatestVersion}。{result.Notes}",
            UpdateCheckStatus.Latest => $"当前已是最新版本（{result.CurrentVersion}）。",
            _ => result.Message
        };
        InstallButton.Visibility = result.Status == UpdateCheckStatus.Available ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The restart flag is set before the installer starts, so closing asks nothing; a failure
    /// clears it again.
    /// </summary>
    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_updates.LastResult is not { Status: UpdateCheckStatus.Available } update)
        {
            return;
        }

        var app = Application.Current as App;
        InstallButton.IsEnabled = false;
        UpdateStatusText.Text = "正在下载更新…";
        try
        {
            var installer = await _updates.DownloadUpdateAsync(update);
            if (app is not null) app.IsUpdateRestarting = true;
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            (Application.Current.MainWindow as MainWindow)?.PrepareForUpdateShutdown();
        }
        catch (Exception ex)
        {
            if (app is not null) app.IsUpdateRestarting = false;
            UpdateStatusText.Text = string.Empty;
            InstallButton.IsEnabled = true;
            AppDialog.ShowMessage(Window.GetWindow(this), "更新失败", $"下载或启动更新失败：{ex.Message}", AppDialogKind.Error, "确定");
        }
    }
}
