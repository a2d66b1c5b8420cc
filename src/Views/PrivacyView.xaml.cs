/*
 * Clears selected browsing data for the Chromium engine through the browsing data service, using
 * the checked boxes and a chosen time range, and opens the IE data settings on request.
 * BuildOptions turns the controls into an options object. The clear handler checks that object,
 * asks for confirmation, then awaits the service and reports the outcome in the status text.
 */
using System.Windows;
using System.Windows.Controls;
using JalviNex.Models;
using JalviNex.Services;
using JalviNex.Windows;

namespace JalviNex.Views;

public sealed record ClearTimeRangeOption(string Value, string Name);

public partial class PrivacyView : UserControl
{
    private readonly BrowserServices _services;

    public PrivacyView(BrowserServices services)
    {
        _services = services;
        InitializeComponent();
        TimeRangeCombo.ItemsSource = new[]
        {
            new ClearTimeRangeOption("all", "全部时间"),
            new ClearTimeRangeOption("day", "最近 24 小时"),
            new ClearTimeRangeOption("week", "最近 7 天"),
            new ClearTimeRangeOption("month", "最近 4 周")
        };
        // Selecting the first item makes "all" the default range.
        TimeRangeCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// This is an async void handler, so a failure from ClearAsync must be caught here. The catch
    /// does that by clearing the status and showing a dialog.
    /// </summary>
    private async void ClearChromiumData_Click(object sender, RoutedEventArgs e)
    {
        var options = BuildOptions();
        if (!options.HasSelection)
        {
            StatusText.Text = "请至少选择一项数据。";
            return;
        }

        if (!AppDialog.Confirm(Window.GetWindow(this), "清除浏览数据", "确定清除所选浏览数据吗？此操作无法撤销。", "清除", "取消", AppDialogKind.Warning))
        {
            return;
        }

        StatusText.Text = "正在清理…";
        try
        {
            await _services.BrowsingData.ClearAsync(options);
            StatusText.Text = "所选数据已清除";
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Empty;
            AppDialog.ShowMessage(Window.GetWindow(this), "清除数据失败", $"清除数据失败：{ex.Message}", AppDialogKind.Error, "确定");
        }
    }

    private BrowsingDataOptions BuildOptions()
    {
        DateTime? start = null;
        DateTime? end = null;
        // Any range other than "all" sets both ends, ending now. For "week" at noon, the start is
        // noon seven days earlier, and "month" uses 28 days to match the four-week label. Choosing
        // "all", or having no selection, leaves both ends null.
        if (TimeRangeCombo.SelectedValue is string range && range != "all")
        {
            end = DateTime.Now;
            start = range switch
            {
                "day" => end.Value.AddDays(-1),
                "week" => end.Value.AddDays(-7),
                "month" => end.Value.AddDays(-28),
                _ => null
            };
        }

        return new BrowsingDataOptions
        {
            Cache = CacheCheck.IsChecked == true,
            Cookies = CookiesCheck.IsChecked == true,
            History = HistoryCheck.IsChecked == true,
            DownloadHistory = DownloadsCheck.IsChecked == true,
            FormData = FormDataCheck.IsChecked == true,
            SiteData = SiteDataCheck.IsChecked == true,
            StartTime = start,
            EndTime = end
        };
    }

    private void OpenIeSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _services.BrowsingData.OpenInternetExplorerDataSettings();
        }
        catch (Exception ex)
        {
            AppDialog.ShowMessage(Window.GetWindow(this), "IE 数据设置", ex.Message, AppDialogKind.Error, "确定");
        }
    }
}
