/*
 * Shows saved bookmarks grouped by a folder tree and lets the user manage both. The tree is
 * rebuilt from the favorites service by querying child folders recursively. The list on the right
 * is filtered by the folder in view and by the search text, then sorted. Two fields track what is
 * shown: the "all bookmarks" flag and the selected folder. Handlers change them together, then
 * refresh the tree, the list or both. Listening to the service's Changed event between Loaded and
 * Unloaded keeps the view current when favorites change elsewhere.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalviNex.Models;
using JalviNex.Services;
using JalviNex.Windows;
using Microsoft.Win32;

namespace JalviNex.Views;

public partial class FavoritesView : UserControl
{
    private readonly BrowserServices _services;
    /// <summary>
    /// Bound as the tree's ItemsSource in the constructor, so clearing and refilling it redraws the
    /// tree.
    /// </summary>
    private readonly ObservableCollection<FavoriteFolderNode> _folderRoots = [];
    /// <summary>
    /// Holds the current filtered and sorted rows that are bound to the bookmark list.
    /// </summary>
    private readonly List<FavoriteBookmark> _shownBookmarks = [];
    /// <summary>
    /// In the shown handlers this is null whenever _showAll is true; every path that sets _showAll
    /// to true also clears it.
    /// </summary>
    private FavoriteFolder? _selectedFolder;
    private bool _showAll = true;

    public FavoritesView(BrowserServices services)
    {
        _services = services;
        InitializeComponent();
        FolderTree.ItemsSource = _folderRoots;
        // Loaded can fire more than once, for example when the view is removed from the visual
        // tree and added again. Removing the handler before adding it keeps one subscription, so
        // one change never triggers two refreshes.
        Loaded += delegate
        {
            _services.Favorites.Changed -= Favorites_Changed;
            _services.Favorites.Changed += Favorites_Changed;
            RefreshAll();
        };
        // Detaching here means the service never raises Changed into a view that is no longer
        // shown.
        Unloaded += delegate
        {
            _services.Favorites.Changed -= Favorites_Changed;
        };
    }

    /// <summary>
    /// Raised with a bookmark's URL, both from the Open button and from a double-click on a row.
    /// </summary>
    public event EventHandler<InternalNavigationRequestedEventArgs>? NavigateRequested;

    private void Favorites_Changed(object? sender, EventArgs e)
    {
        RefreshAll();
    }

    private void RefreshAll()
    {
        BuildFolderTree();
        RefreshBookmarks();
    }

    /// <summary>
    /// Remembers the selected folder's id before clearing, because rebuilding replaces every node
    /// object, and then takes that folder from its new node, or none when it is gone. The Rename
    /// and Delete buttons are enabled only while a folder is selected.
    /// </summary>
    private void BuildFolderTree()
    {
        var selectedId = _selectedFolder?.Id;
        _folderRoots.Clear();
        foreach (var node in BuildNodes(null))
        {
            _folderRoots.Add(node);
        }

        if (selectedId is not null)
        {
            _selectedFolder = FindNode(_folderRoots, selectedId.Value)?.Folder;
        }

        RenameFolderButton.IsEnabled = _selectedFolder is not null;
        DeleteFolderButton.IsEnabled = _selectedFolder is not null;
    }

    /// <summary>
    /// Depth-first: a null parentId asks for the top-level folders, and each folder's subtree is
    /// built before the next sibling. The service is queried once per folder.
    /// </summary>
    private List<FavoriteFolderNode> BuildNodes(long? parentId)
    {
        var nodes = new List<FavoriteFolderNode>();
        foreach (var folder in _services.Favorites.GetChildFolders(parentId))
        {
            var node = new FavoriteFolderNode { Folder = folder };
            foreach (var child in BuildNodes(folder.Id))
            {
                node.Children.Add(child);
            }

            nodes.Add(node);
        }

        return nodes;
    }

    /// <summary>
    /// Title matching uses the current culture and ignores case, while URL matching is ordinal and
    /// ignores case. Results are ordered by SortOrder first and by title second. For example, two
    /// bookmarks with SortOrder 0 titled "beta" and "Alpha" come out as Alpha, then beta.
    /// </summary>
    private void RefreshBookmarks()
    {
        var query = SearchInput.Text.Trim();
        IEnumerable<FavoriteBookmark> bookmarks = _showAll
            ? _services.Favorites.Bookmarks
            : _services.Favorites.GetBookmarks(_selectedFolder?.Id);

        if (!string.IsNullOrWhiteSpace(query))
        {
            bookmarks = bookmarks.Where(item =>
                item.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                item.Url.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        _shownBookmarks.Clear();
        _shownBookmarks.AddRange(bookmarks.OrderBy(item => item.SortOrder).ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase));
        BookmarksList.ItemsSource = _shownBookmarks;
        // The list is the same object each time, so the control is told to read it again.
        BookmarksList.Items.Refresh();
        // In folder view with no folder selected, the header falls back to a fixed label.
        CurrentFolderText.Text = _showAll ? "全部收藏" : _selectedFolder?.Name ?? "收藏夹";
        CountText.Text = $"{_shownBookmarks.Count} 个收藏";
        // The empty-state panel sits over the list and shows only when no rows are left after
        // filtering.
        EmptyPanel.Visibility = _shownBookmarks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AllFavorites_Click(object sender, RoutedEventArgs e)
    {
        _showAll = true;
        _selectedFolder = null;
        // Clearing the tree selection raises SelectedItemChanged with a null new value. The type
        // check in that handler ignores it, so the all-bookmarks state set here stays.
        ClearFolderTreeSelection();
        RenameFolderButton.IsEnabled = false;
        DeleteFolderButton.IsEnabled = false;
        UpdateAllFavoritesButton();
        RefreshBookmarks();
    }

    private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Non-node values, including the null from a cleared selection, return early and leave the
        // view as it is.
        if (e.NewValue is not FavoriteFolderNode node)
        {
            return;
        }

        _showAll = false;
        _selectedFolder = node.Folder;
        RenameFolderButton.IsEnabled = true;
        DeleteFolderButton.IsEnabled = true;
        UpdateAllFavoritesButton();
        RefreshBookmarks();
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var window = new TextInputWindow("新建文件夹", "文件夹名称", "")
        {
            Owner = Window.GetWindow(this)
        };
        if (window.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The new folder goes under the selected folder, or to the top level when none is
            // selected. It then becomes the folder in view.
            var folder = _services.Favorites.AddFolder(window.Value, _selectedFolder?.Id);
            _showAll = false;
            _selectedFolder = folder;
            UpdateAllFavoritesButton();
            RefreshAll();
        }
        catch (Exception ex)
        {
            ShowError($"新建文件夹失败：{ex.Message}");
        }
    }

    private void RenameFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedFolder is null)
        {
            return;
        }

        var window = new TextInputWindow("重命名文件夹", "文件夹名称", _selectedFolder.Name)
        {
            Owner = Window.GetWindow(this)
        };
        if (window.ShowDialog() != true)
        {
            return;
        }

        try
        {
            _services.Favorites.RenameFolder(_selectedFolder, window.Value);
            RefreshBookmarks();
        }
        catch (Exception ex)
        {
            ShowError($"重命名失败：{ex.Message}");
        }
    }

    private void DeleteFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedFolder is null)
        {
            return;
        }

        // The warning says the folder's bookmarks are removed along with it. After deletion the
        // view returns to all bookmarks, because the folder it showed is gone.
        if (!AppDialog.Confirm(Window.GetWindow(this), "删除文件夹", $"确定删除文件夹“{_selectedFolder.Name}”及其中所有收藏吗？", "删除", "取消", AppDialogKind.Warning))
        {
            return;
        }

        try
        {
            _services.Favorites.DeleteFolder(_selectedFolder);
            _selectedFolder = null;
            _showAll = true;
            UpdateAllFavoritesButton();
            RefreshAll();
        }
        catch (Exception ex)
        {
            ShowError($"删除文件夹失败：{ex.Message}");
        }
    }

    private void AddFavorite_Click(object sender, RoutedEventArgs e)
    {
        // A new bookmark defaults to the selected folder. In the all-bookmarks view that folder id
        // is null.
        var window = new FavoriteEditorWindow(_services.Favorites, _services.SettingsService.Settings, defaultFolderId: _selectedFolder?.Id)
        {
            Owner = Window.GetWindow(this)
        };
        if (window.ShowDialog() == true)
        {
            RefreshAll();
        }
    }

    private void OpenBookmark_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: FavoriteBookmark bookmark })
        {
            NavigateRequested?.Invoke(this, new InternalNavigationRequestedEventArgs(bookmark.Url));
        }
    }

    private void BookmarkRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // ClickCount of 2 limits this to double-clicks. The row's Tag is bound to its bookmark in
        // the row template.
        if (e.ClickCount == 2 && sender is FrameworkElement { Tag: FavoriteBookmark bookmark })
        {
            NavigateRequested?.Invoke(this, new InternalNavigationRequestedEventArgs(bookmark.Url));
        }
    }

    private void EditBookmark_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: FavoriteBookmark bookmark })
        {
            return;
        }

        var window = new FavoriteEditorWindow(_services.Favorites, _services.SettingsService.Settings, bookmark)
        {
            Owner = Window.GetWindow(this)
        };
        if (window.ShowDialog() == true)
        {
            RefreshAll();
        }
    }

    private void DeleteBookmark_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: FavoriteBookmark bookmark })
        {
            return;
        }

        if (AppDialog.Confirm(Window.GetWindow(this), "删除收藏", $"确定删除收藏“{bookmark.Title}”吗？", "删除", "取消", AppDialogKind.Question))
        {
            _services.Favorites.DeleteBookmark(bookmark);
            RefreshAll();
        }
    }

    private void SearchInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips the refresh until InitializeComponent has assigned BookmarksList, since
        // RefreshBookmarks writes to that list and to the text blocks beside it.
        if (BookmarksList is not null)
        {
            RefreshBookmarks();
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "导入收藏夹备份",
            Filter = "即刻浏览器收藏夹备份 (*.json)|*.json|所有文件 (*.*)|*.*"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        var choice = AppDialog.ShowChoice(
            Window.GetWindow(this),
            "导入收藏夹",
            "请选择导入方式：替换现有收藏夹，或将备份合并到当前收藏夹。",
            "替换现有",
            "合并",
            "取消",
            AppDialogKind.Question);
        if (choice == AppDialogChoice.Cancel)
        {
            return;
        }

        try
        {
            // The Primary choice replaces the existing favorites and any other non-cancel choice
            // merges. Either way the view is reset to all bookmarks, since the folder that was
            // selected may not exist after the import.
            _services.Favorites.ImportJson(dialog.FileName, replaceExisting: choice == AppDialogChoice.Primary);
            _showAll = true;
            _selectedFolder = null;
            UpdateAllFavoritesButton();
            RefreshAll();
        }
        catch (Exception ex)
        {
            ShowError($"导入收藏夹失败：{ex.Message}");
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "导出收藏夹备份",
            FileName = $"JalviNex-Favorites-{DateTime.Now:yyyyMMdd}.json",
            Filter = "即刻浏览器收藏夹备份 (*.json)|*.json|所有文件 (*.*)|*.*"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        try
        {
            _services.Favorites.ExportJson(dialog.FileName);
            AppDialog.ShowMessage(Window.GetWindow(this), "收藏夹", "收藏夹备份已导出。", AppDialogKind.Success, "确定");
        }
        catch (Exception ex)
        {
            ShowError($"导出收藏夹失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Highlights the button with the primary brushes only while all bookmarks are shown.
    /// FindResource throws if a named brush cannot be resolved.
    /// </summary>
    private void UpdateAllFavoritesButton()
    {
        AllFavoritesButton.Background = _showAll ? (Brush)FindResource("PrimarySoftBrush") : System.Windows.Media.Brushes.Transparent;
        AllFavoritesButton.Foreground = _showAll ? (Brush)FindResource("PrimaryBrush") : (Brush)FindResource("TextSecondaryBrush");
    }

    private void ClearFolderTreeSelection()
    {
        if (FolderTree.SelectedItem is not FavoriteFolderNode selected)
        {
            return;
        }

        var container = FindTreeContainer(FolderTree, selected);
        if (container is not null)
        {
            container.IsSelected = false;
        }
    }

    /// <summary>
    /// ContainerFromItem only finds direct children of the given control, so nested nodes are
    /// reached by recursing into each generated child container. Children with no generated
    /// container are skipped, and a node under one of them yields null.
    /// </summary>
    private static TreeViewItem? FindTreeContainer(ItemsControl parent, object item)
    {
        if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem direct)
        {
            return direct;
        }

        foreach (var child in parent.Items)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(child) is not TreeViewItem container)
            {
                continue;
            }

            var nested = FindTreeContainer(container, item);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first search that returns the first node whose folder id matches, or null when none
    /// does.
    /// </summary>
    private static FavoriteFolderNode? FindNode(IEnumerable<FavoriteFolderNode> nodes, long id)
    {
        foreach (var node in nodes)
        {
            if (node.Folder.Id == id)
            {
                return node;
            }

            var nested = FindNode(node.Children, id);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// All failure messages share this error dialog.
    /// </summary>
    private void ShowError(string message)
    {
        AppDialog.ShowMessage(Window.GetWindow(this), "收藏夹", message, AppDialogKind.Error, "确定");
    }
}
