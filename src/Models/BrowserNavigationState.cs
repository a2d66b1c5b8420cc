/*
 * A snapshot of one tab's page: what BrowserTabView reports and what MainWindow shows.
 */
namespace JalviNex.Models;

public sealed class BrowserNavigationState
{
    public string Url { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public BrowserEngineKind Engine { get; init; }
    public string EngineVersion { get; init; } = string.Empty;
    public bool CanGoBack { get; init; }
    public bool CanGoForward { get; init; }
    public bool IsLoading { get; init; }
    public bool IsStartPage { get; init; }
    public bool IsInternalPage { get; init; }
    public InternalPageKind? InternalPage { get; init; }
    public bool HasError { get; init; }
}
