/*
 * Hosts the internal pages of one tab: a list of the sections on the left and the chosen section's
 * page on the right, under its title and subtitle. NavigateTo is how the tab changes section; a
 * click in the list changes it from inside and raises SectionChanged, so the tab's address follows.
 * Addresses that the favorites and history pages ask to open are passed on as NavigateRequested.
 */
using System.Windows.Controls;
using JalviNex.Models;
using JalviNex.Services;
using JalviNex.Views;

namespace JalviNex.Controls;

public sealed record CenterSection(InternalPageKind Kind, string Title);

public partial class BrowserCenterView : UserControl
{
    private readonly BrowserServices _services;
    private InternalPageKind _kind;
    /// <summary>
    /// Set while NavigateTo moves the list's selection, so that move raises no SectionChanged.
    /// </summary>
    private bool _isNavigating;

    public BrowserCenterView(BrowserServices services, InternalPageKind kind)
    {
        _services = services;
        InitializeComponent();
        SectionList.ItemsSource = Enum.GetValues<InternalPageKind>()
            .Select(item => new CenterSection(item, InternalPageRoutes.GetTitle(item)))
            .ToList();
        NavigateTo(kind);
    }

    public event EventHandler<InternalNavigationRequestedEventArgs>? NavigateRequested;
    public event EventHandler<InternalPageChangedEventArgs>? SectionChanged;

    public void NavigateTo(InternalPageKind kind)
    {
        _isNavigating = true;
        SectionList.SelectedValue = kind;
        _isNavigating = false;
        if (kind != _kind || SectionHost.Content is null)
        {
            Show(kind);
        }
    }

    /// <summary>
    /// Makes the current section's page anew, so it reads settings and data again.
    /// </summary>
    public void Refresh()
    {
        Show(_kind);
    }

    private void SectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isNavigating || SectionList.SelectedValue is not InternalPageKind kind || kind == _kind)
        {
            return;
        }

        Show(kind);
        SectionChanged?.Invoke(this, new InternalPageChangedEventArgs(kind));
    }

    private void Show(InternalPageKind kind)
    {
        _kind = kind;
        TitleText.Text = InternalPageRoutes.GetTitle(kind);
        SubtitleText.Text = InternalPageRoutes.GetSubtitle(kind);
        SectionHost.Content = CreatePage(kind);
    }

    private UserControl CreatePage(InternalPageKind kind)
    {
        switch (kind)
        {
            case InternalPageKind.Favorites:
                var favorites = new FavoritesView(_services);
                favorites.NavigateRequested += Page_NavigateRequested;
                return favorites;
            case InternalPageKind.History:
                var history = new HistoryView(_services);
                history.NavigateRequested += Page_NavigateRequested;
                return history;
            case InternalPageKind.Downloads:
                return new DownloadsView(_services);
            case InternalPageKind.Privacy:
                return new PrivacyView(_services);
            case InternalPageKind.Compatibility:
                return new CompatibilityView(_services);
            case InternalPageKind.About:
                return new AboutView(_services);
            default:
                return new GeneralSettingsView(_services);
        }
    }

    private void Page_NavigateRequested(object? sender, InternalNavigationRequestedEventArgs e)
    {
        NavigateRequested?.Invoke(this, e);
    }
}
