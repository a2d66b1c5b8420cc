/*
 * One row each of the favorite_folders and favorites tables, as FavoriteService keeps them. A null
 * ParentId or FolderId means the top level.
 */
namespace JalviNex.Models;

public sealed class FavoriteFolder
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public long? ParentId { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class FavoriteBookmark
{
    public long Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public long? FolderId { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
}
