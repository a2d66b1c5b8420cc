/*
 * One button of the bookmark bar: a top-level folder or a top-level bookmark.
 */
using JalviNex.Models;

namespace JalviNex;

public sealed class FavoriteBarEntry
{
    public bool IsFolder { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public FavoriteFolder? Folder { get; init; }
    public FavoriteBookmark? Bookmark { get; init; }
}
