/*
 * Adds, edits or deletes one bookmark through FavoriteService. The constructor fills a folder
 * picker from the folder tree, then either loads an existing bookmark in edit mode or prefills add
 * mode from default values. Save_Click validates the address, derives a title if none is typed,
 * and adds or updates the bookmark. Callers check SavedBookmark or Deleted after ShowDialog
 * returns true.
 */
using System.Windows;
using System.Windows.Input;
using JalviNex.Models;
using JalviNex.Services;

namespace JalviNex.Windows
{
    /// <summary>
    /// One entry of the folder picker; a null Id stands for the root, and DisplayName carries the
    /// indentation that shows nesting.
    /// </summary>
    public sealed record FavoriteFolderOption(long? Id, string DisplayName);

    public partial class FavoriteEditorWindow : Window
    {
        private readonly FavoriteService _favoriteService;
        private readonly AppSettings _settings;
        private readonly FavoriteBookmark? _bookmark;
        private readonly long? _defaultFolderId;

        public FavoriteEditorWindow(
            FavoriteService favoriteService,
            AppSettings settings,
            FavoriteBookmark? bookmark = null,
            string? defaultTitle = null,
            string? defaultUrl = null,
            long? defaultFolderId = null)
        {
            _favoriteService = favoriteService;
            _settings = settings;
            _bookmark = bookmark;
            _defaultFolderId = defaultFolderId;
            InitializeComponent();

            // Must run before the selection lines below, since SelectedValue can only match an
            // option already in ItemsSource.
            LoadFolderOptions();

            if (bookmark is not null)
            {
                HeaderTitleText.Text = "编辑收藏";
                TitleInput.Text = bookmark.Title;
                UrlInput.Text = bookmark.Url;
                FolderCombo.SelectedValue = bookmark.FolderId;
                DeleteButton.Visibility = Visibility.Visible;
            }
            else
            {
                TitleInput.Text = defaultTitle ?? string.Empty;
                UrlInput.Text = defaultUrl ?? string.Empty;
                FolderCombo.SelectedValue = defaultFolderId;
            }

            // Deferred to Loaded so focus is set once the window is shown; an empty title gets
            // focus first, otherwise the address is selected so it can be replaced quickly.
            Loaded += (_, _) =>
            {
                if (string.IsNullOrWhiteSpace(TitleInput.Text))
                {
                    TitleInput.Focus();
                }
                else
                {
                    UrlInput.Focus();
                    UrlInput.SelectAll();
                }
            };
        }

        public FavoriteBookmark? SavedBookmark { get; private set; }
        public bool Deleted { get; private set; }

        private void LoadFolderOptions()
        {
            var options = new List<FavoriteFolderOption> { new(null, "收藏夹（根目录）") };
            // Depth-first walk: each folder is followed at once by its subfolders, indented four
            // spaces per level, so a folder two levels down gets eight leading spaces.
            AddChildFolders(options, null, 0);
            FolderCombo.ItemsSource = options;
            FolderCombo.SelectedIndex = 0;
        }

        private void AddChildFolders(List<FavoriteFolderOption> options, long? parentId, int depth)
        {
            foreach (var folder in _favoriteService.GetChildFolders(parentId))
            {
                options.Add(new FavoriteFolderOption(folder.Id, new string(' ', depth * 4) + folder.Name));
                AddChildFolders(options, folder.Id, depth + 1);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var input = UrlInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(input))
            {
                ShowValidation("请输入要收藏的网址。");
                return;
            }

            string url;
            // An absolute http, https or file address is stored in its canonical AbsoluteUri form;
            // anything else goes to UrlNormalizer with the configured search engine and is
            // accepted only if the result parses with one of those same schemes.
            if (Uri.TryCreate(input, UriKind.Absolute, out var absoluteUri)
                && (absoluteUri.Scheme == Uri.UriSchemeHttp
                    || absoluteUri.Scheme == Uri.UriSchemeHttps
                    || absoluteUri.Scheme == Uri.UriSchemeFile))
            {
                url = absoluteUri.AbsoluteUri;
            }
            else
            {
                var normalized = UrlNormalizer.NormalizeInput(input, _settings.SearchEngine);
                if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeFile))
                {
                    ShowValidation("请输入有效的网址。");
                    return;
                }

                // Unlike the branch above, this stores the normalized string as returned, not as
                // AbsoluteUri.
                url = normalized;
            }

            // The root option's Id is null, so choosing it, or having no selection, gives a null
            // folder.
            var folderId = FolderCombo.SelectedValue is long id ? id : (long?)null;
            var title = TitleInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(title))
            {
                // An empty title falls back to the address's host name, or to the whole address if
                // it does not parse.
                title = Uri.TryCreate(url, UriKind.Absolute, out var fallbackUri) ? fallbackUri.Host : url;
            }

            if (_bookmark is null)
            {
                SavedBookmark = _favoriteService.AddBookmark(title, url, folderId);
            }
            else
            {
                _favoriteService.UpdateBookmark(_bookmark, title, url, folderId);
                // UpdateBookmark receives the existing instance, and that same object is handed
                // back as SavedBookmark.
                SavedBookmark = _bookmark;
            }

            DialogResult = true;
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (_bookmark is null)
            {
                return;
            }

            if (!AppDialog.Confirm(this, "删除收藏", $"确定删除收藏“{_bookmark.Title}”吗？", "删除", "取消", AppDialogKind.Question))
            {
                return;
            }

            _favoriteService.DeleteBookmark(_bookmark);
            // Closes with true just like a save, so callers must check Deleted to tell a removal
            // from an edit; SavedBookmark stays null here.
            Deleted = true;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void ShowValidation(string message)
        {
            ValidationText.Text = message;
            ValidationText.Visibility = Visibility.Visible;
        }
    }
}
