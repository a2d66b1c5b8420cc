/*
 * Shows the download service's own list, so running Chromium downloads show their progress as it
 * comes. Each row's buttons go straight to the service; opening a file is handed to the shell.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using JalviNex.Models;
using JalviNex.Services;
using JalviNex.Windows;

namespace JalviNex.Views;

public partial class DownloadsView : UserControl
{
    private readonly DownloadService _downloads;

    public DownloadsView(BrowserServices services)
    {
        _downloads = services.Downloads;
        InitializeComponent();
        // The list is bound to the service's own collection, so rows the service adds or removes
        // appear without a reload.
        DownloadsList.ItemsSource = _downloads.Downloads;
        Loaded += (_, _) =>
        {
            // Removing the handler before adding it keeps a repeated Loaded from attaching it
            // twice; Unloaded removes it, so the service's collection stops holding and calling a
            // page that is off screen.
            _downloads.Downloads.CollectionChanged -= Downloads_CollectionChanged;
            _downloads.Downloads.CollectionChanged += Downloads_CollectionChanged;
            // The count may have changed while the page was detached, so the empty panel is set
            // again on each load.
            UpdateEmptyPanel();
        };
        Unloaded += (_, _) => _downloads.Downloads.CollectionChanged -= Downloads_CollectionChanged;
    }

    private void Downloads_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateEmptyPanel();
    }

    private void UpdateEmptyPanel()
    {
        EmptyPanel.Visibility = _downloads.Downloads.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its record in Tag; a sender without a DownloadRecord there
        // does nothing.
        if (sender is FrameworkElement { Tag: DownloadRecord record }) _downloads.Pause(record);
    }

    private void Resume_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: DownloadRecord record }) _downloads.Resume(record);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: DownloadRecord record }) _downloads.Cancel(record);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: DownloadRecord record }) _downloads.RemoveRecord(record);
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: DownloadRecord record })
        {
            return;
        }

        try
        {
            // The shell opens the file with its associated program; a file moved or deleted since
            // the download fails here and is reported in a dialog.
            Process.Start(new ProcessStartInfo(record.FilePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppDialog.ShowMessage(Window.GetWindow(this), "无法打开文件", $"无法打开文件：{ex.Message}", AppDialogKind.Error, "确定");
        }
    }

    private void ClearRecords_Click(object sender, RoutedEventArgs e)
    {
        var choice = AppDialog.ShowChoice(
            Window.GetWindow(this),
            "清除下载记录",
            "进行中和已暂停的下载会保留。是否同时删除已下载的文件？",
            "仅清除记录",
            "清除记录和文件",
            "取消",
            AppDialogKind.Warning);
        // The first button clears only the records, the second also deletes the downloaded files,
        // and Cancel leaves everything as it is.
        if (choice != AppDialogChoice.Cancel)
        {
            _downloads.ClearRecords(deleteFiles: choice == AppDialogChoice.Secondary);
        }
    }
}
