/*
 * Shows browsing history grouped by calendar day. The whole list is reloaded from the history
 * service on load, on every search keystroke, on refresh, and whenever the service raises Changed.
 * Delete and clear-all only call the service, and the list updates through that Changed event;
 * opening an entry is handed to the host through NavigateRequested.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using JalviNex.Models;
using JalviNex.Services;
using JalviNex.Windows;

namespace JalviNex.Views;

/// <summary>
/// One day's heading plus its entries, the unit that the outer list renders.
/// </summary>
public sealed class HistoryDayGroup
{
    public string DateTitle { get; init; } = string.Empty;
    public ObservableCollection<HistoryEntry> Entries { get; } = new();
}

public partial class HistoryView : UserControl
{
    private readonly BrowserServices _services;
    private readonly ObservableCollection<HistoryDayGroup> _groups = new();

    public HistoryView(BrowserServices services)
    {
        _services = services;
        InitializeComponent();
        GroupsList.ItemsSource = _groups;
        Loaded += (_, _) =>
        {
            // Removing the handler first keeps a single subscription when the control is loaded
            // more than once, so one change causes one reload.
            _services.History.Changed -= History_Changed;
            _services.History.Changed += History_Changed;
            LoadHistory();
        };
        Unloaded += (_, _) => _services.History.Changed -= History_Changed;
    }

    public event EventHandler<InternalNavigationRequestedEventArgs>? NavigateRequested;

    private void History_Changed(object? sender, EventArgs e)
    {
        LoadHistory();
    }

    private void LoadHistory()
    {
        var items = _services.History.Search(SearchInput.Text, 1000);
        CountText.Text = $"{items.Count} 条记录";
        _groups.Clear();

        // Groups keep the order in which each day first appears in the search result. The title is
        // 今天 for today and 昨天 for the day before; any other day, such as two days ago, shows its
        // year, month and day without leading zeros.
        foreach (var group in items.GroupBy(item => item.VisitedAt.Date))
        {
            var title = group.Key == DateTime.Today
                ? "今天"
                : group.Key == DateTime.Today.AddDays(-1)
                    ? "昨天"
                    : group.Key.ToString("yyyy年M月d日");
            var day = new HistoryDayGroup { DateTitle = title };
            foreach (var item in group)
            {
                day.Entries.Add(item);
            }

            _groups.Add(day);
        }

        EmptyPanel.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SearchInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent is still building the tree, before these
        // fields are set.
        if (GroupsList is null || CountText is null || EmptyPanel is null)
        {
            return;
        }

        LoadHistory();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        LoadHistory();
    }

    private void OpenEntry_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: HistoryEntry entry })
        {
            return;
        }

        NavigateRequested?.Invoke(this, new InternalNavigationRequestedEventArgs(entry.Url));
    }

    private void DeleteEntry_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: HistoryEntry entry })
        {
            return;
        }

        _services.History.Delete(entry.Id);
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        if (AppDialog.Confirm(Window.GetWindow(this), "清空历史记录", "确定清空全部历史记录吗？此操作不会删除收藏夹。", "清空", "取消", AppDialogKind.Warning))
        {
            _services.History.ClearAll();
        }
    }
}
