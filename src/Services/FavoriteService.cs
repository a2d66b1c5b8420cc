/*
 * Keeps favorite folders and bookmarks in two observable collections that mirror the
 * favorite_folders and favorites tables. Load fills both collections from the database. Each write
 * method updates the database first, then patches or reloads the collections and raises Changed so
 * listeners can refresh. Queries for child folders, bookmarks in a folder, folder paths and
 * whole-tree bookmark lists read only the in-memory collections, so Load must run before they
 * return meaningful results. Export writes the collections to JSON with their source ids, and
 * import rebuilds the folders parents-first, mapping old ids to new ones before it attaches
 * bookmarks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using JalviNex.Models;

namespace JalviNex.Services;

/// <summary>
/// Each database call opens its own connection from BrowserDatabase and disposes it before
/// returning, so no connection or transaction stays open between calls.
/// </summary>
public sealed class FavoriteService
{
    private readonly BrowserDatabase _database;

    public ObservableCollection<FavoriteFolder> Folders { get; } = new();
    public ObservableCollection<FavoriteBookmark> Bookmarks { get; } = new();

    public FavoriteService(BrowserDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Raised after every successful write and after an import. Load alone does not raise it.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Replaces both collections rather than merging into them. Rows are read sorted by sort_order,
    /// then by name or title ignoring case, which sets the starting order of the collections.
    /// </summary>
    public void Load()
    {
        Folders.Clear();
        Bookmarks.Clear();

        using var connection = _database.OpenConnection();

        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT id, name, parent_id, sort_order, created_at
                FROM favorite_folders
                ORDER BY sort_order, name COLLATE NOCASE;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A NULL parent_id marks a top-level folder. created_at is stored as text and
                // parsed with a fallback.
                Folders.Add(new FavoriteFolder
                {
                    Id = reader.GetInt64(0),
                    Name = reader.GetString(1),
                    ParentId = reader.IsDBNull(2) ? null : reader.GetInt64(2),
                    SortOrder = reader.GetInt32(3),
                    CreatedAt = ParseDateTime(reader.GetString(4))
                });
            }
        }

        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT id, title, url, folder_id, sort_order, created_at
                FROM favorites
                ORDER BY sort_order, title COLLATE NOCASE;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                Bookmarks.Add(new FavoriteBookmark
                {
                    Id = reader.GetInt64(0),
                    Title = reader.GetString(1),
                    Url = reader.GetString(2),
                    FolderId = reader.IsDBNull(3) ? null : reader.GetInt64(3),
                    SortOrder = reader.GetInt32(4),
                    CreatedAt = ParseDateTime(reader.GetString(5))
                });
            }
        }
    }

    /// <summary>
    /// A null folderId selects top-level bookmarks. The sort is repeated in memory because new
    /// bookmarks are appended to the end of Bookmarks, not inserted at their sorted position.
    /// </summary>
    public IReadOnlyList<FavoriteBookmark> GetBookmarks(long? folderId = null)
    {
        return Bookmarks
            .Where(item => item.FolderId == folderId)
            .OrderBy(item => item.SortOrder)
            .ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<FavoriteFolder> GetChildFolders(long? parentId = null)
    {
        return Folders
            .Where(item => item.ParentId == parentId)
            .OrderBy(item => item.SortOrder)
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public FavoriteBookmark? FindBookmark(string url)
    {
        var normalized = NormalizeForComparison(url);
        return Bookmarks.FirstOrDefault(item => string.Equals(NormalizeForComparison(item.Url), normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The name is trimmed before it is stored, and a blank name throws. The next sort order is
    /// read in a separate query before the insert, so the new folder goes after its existing
    /// siblings.
    /// </summary>
    public FavoriteFolder AddFolder(string name, long? parentId)
    {
        var trimmed = name.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            throw new ArgumentException("文件夹名称不能为空。", nameof(name));
        }

        var sortOrder = GetNextFolderSortOrder(parentId);
        var createdAt = DateTime.Now;
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // The INSERT and last_insert_rowid() run in one command on the same connection, so the
        // scalar is the id of the row just inserted.
        command.CommandText =
            """
            INSERT INTO favorite_folders(name, parent_id, sort_order, created_at)
            VALUES ($name, $parentId, $sortOrder, $createdAt);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$name", trimmed);
        command.Parameters.AddWithValue("$parentId", parentId is null ? DBNull.Value : parentId.Value);
        command.Parameters.AddWithValue("$sortOrder", sortOrder);
        // The round-trip "O" format writes text that ParseDateTime reads back in Load.
        command.Parameters.AddWithValue("$createdAt", createdAt.ToString("O"));
        var id = (long)(command.ExecuteScalar() ?? 0L);

        var folder = new FavoriteFolder
        {
            Id = id,
            Name = trimmed,
            ParentId = parentId,
            SortOrder = sortOrder,
            CreatedAt = createdAt
        };
        Folders.Add(folder);
        RaiseChanged();
        return folder;
    }

    /// <summary>
    /// Writes the new name to the database, then changes the passed object in place. The folder
    /// keeps its position in Folders.
    /// </summary>
    public void RenameFolder(FavoriteFolder folder, string name)
    {
        var trimmed = name.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            throw new ArgumentException("文件夹名称不能为空。", nameof(name));
        }

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE favorite_folders SET name = $name WHERE id = $id;";
        command.Parameters.AddWithValue("$name", trimmed);
        command.Parameters.AddWithValue("$id", folder.Id);
        command.ExecuteNonQuery();
        folder.Name = trimmed;
        RaiseChanged();
    }

    /// <summary>
    /// Instead of removing a single item, re-reads both collections so they match whatever rows
    /// remain after the delete.
    /// </summary>
    public void DeleteFolder(FavoriteFolder folder)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM favorite_folders WHERE id = $id;";
        command.Parameters.AddWithValue("$id", folder.Id);
        command.ExecuteNonQuery();
        Load();
        RaiseChanged();
    }

    /// <summary>
    /// A URL already present, by FindBookmark's normalized match, updates that bookmark's title,
    /// URL and folder and returns it instead of inserting a second row. Its sort order is kept.
    /// </summary>
    public FavoriteBookmark AddBookmark(string title, string url, long? folderId)
    {
        var trimmedUrl = url.Trim();
        if (string.IsNullOrWhiteSpace(trimmedUrl))
        {
            throw new ArgumentException("网址不能为空。", nameof(url));
        }

        var existing = FindBookmark(trimmedUrl);
        if (existing is not null)
        {
            UpdateBookmark(existing, title, trimmedUrl, folderId);
            return existing;
        }

        var sortOrder = GetNextBookmarkSortOrder(folderId);
        var createdAt = DateTime.Now;
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO favorites(title, url, folder_id, sort_order, created_at)
            VALUES ($title, $url, $folderId, $sortOrder, $createdAt);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$title", BuildTitle(title, trimmedUrl));
        command.Parameters.AddWithValue("$url", trimmedUrl);
        command.Parameters.AddWithValue("$folderId", folderId is null ? DBNull.Value : folderId.Value);
        command.Parameters.AddWithValue("$sortOrder", sortOrder);
        command.Parameters.AddWithValue("$createdAt", createdAt.ToString("O"));
        var id = (long)(command.ExecuteScalar() ?? 0L);

        var bookmark = new FavoriteBookmark
        {
            Id = id,
            Title = BuildTitle(title, trimmedUrl),
            Url = trimmedUrl,
            FolderId = folderId,
            SortOrder = sortOrder,
            CreatedAt = createdAt
        };
        Bookmarks.Add(bookmark);
        RaiseChanged();
        return bookmark;
    }

    /// <summary>
    /// Only title, url and folder_id change. sort_order and created_at keep their values, even when
    /// the bookmark moves to another folder.
    /// </summary>
    public void UpdateBookmark(FavoriteBookmark bookmark, string title, string url, long? folderId)
    {
        var trimmedUrl = url.Trim();
        if (string.IsNullOrWhiteSpace(trimmedUrl))
        {
            throw new ArgumentException("网址不能为空。", nameof(url));
        }

        var trimmedTitle = BuildTitle(title, trimmedUrl);
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE favorites
            SET title = $title, url = $url, folder_id = $folderId
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$title", trimmedTitle);
        command.Parameters.AddWithValue("$url", trimmedUrl);
        command.Parameters.AddWithValue("$folderId", folderId is null ? DBNull.Value : folderId.Value);
        command.Parameters.AddWithValue("$id", bookmark.Id);
        command.ExecuteNonQuery();

        bookmark.Title = trimmedTitle;
        bookmark.Url = trimmedUrl;
        bookmark.FolderId = folderId;
        RaiseChanged();
    }

    /// <summary>
    /// Removes the bookmark from Bookmarks by reference, so the collection shrinks only when the
    /// object came from it.
    /// </summary>
    public void DeleteBookmark(FavoriteBookmark bookmark)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM favorites WHERE id = $id;";
        command.Parameters.AddWithValue("$id", bookmark.Id);
        command.ExecuteNonQuery();
        Bookmarks.Remove(bookmark);
        RaiseChanged();
    }

    /// <summary>
    /// Gathers folderId and all its descendants by scanning Folders again until a pass adds
    /// nothing. Add returning false for ids already seen keeps a parent cycle from looping.
    /// Example: with folders 2 (parent 1) and 3 (parent 2) and folderId 1, one pass adds 2, and
    /// adds 3 too if 3 comes after 2; otherwise a second pass adds it.
    /// </summary>
    public IReadOnlyList<FavoriteBookmark> GetBookmarksInFolderTree(long folderId)
    {
        var ids = new HashSet<long> { folderId };
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var folder in Folders)
            {
                if (folder.ParentId is { } parentId && ids.Contains(parentId) && ids.Add(folder.Id))
                {
                    changed = true;
                }
            }
        }

        // Ordered by title alone, because sort_order is only assigned within a single folder.
        return Bookmarks
            .Where(item => item.FolderId is { } currentFolderId && ids.Contains(currentFolderId))
            .OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Walks parent links upward and inserts each name at the front, so the path reads from the
    /// root down, e.g. C under B under A gives "A / B / C". A null or unknown id returns the fixed
    /// root label. The guard stops after 32 names, so a parent cycle cannot loop forever.
    /// </summary>
    public string GetFolderPath(long? folderId, string separator = " / ")
    {
        if (folderId is null)
        {
            return "收藏夹";
        }

        var parts = new List<string>();
        var current = Folders.FirstOrDefault(item => item.Id == folderId.Value);
        var guard = 0;
        while (current is not null && guard++ < 32)
        {
            parts.Insert(0, current.Name);
            if (current.ParentId is not { } parentId)
            {
                break;
            }

            current = Folders.FirstOrDefault(item => item.Id == parentId);
        }

        return parts.Count == 0 ? "收藏夹" : string.Join(separator, parts);
    }

    /// <summary>
    /// SourceId stores each folder's current database id so import can relink parents and bookmark
    /// folders. Bookmark ids and created_at are not written.
    /// </summary>
    public void ExportJson(string filePath)
    {
        var payload = new FavoriteExport
        {
            Folders = Folders.Select(folder => new FavoriteFolderExport
            {
                SourceId = folder.Id,
                Name = folder.Name,
                ParentSourceId = folder.ParentId,
                SortOrder = folder.SortOrder
            }).ToList(),
            Bookmarks = Bookmarks.Select(bookmark => new FavoriteBookmarkExport
            {
                Title = bookmark.Title,
                Url = bookmark.Url,
                FolderSourceId = bookmark.FolderId,
                SortOrder = bookmark.SortOrder
            }).ToList()
        };

        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        // Overwrites any existing file at the path.
        File.WriteAllText(filePath, json);
    }

    /// <summary>
    /// With replaceExisting, both tables are emptied first. Otherwise imported items are added next
    /// to the existing ones. Every AddFolder and AddBookmark call raises Changed on its own before
    /// the final reload.
    /// </summary>
    public void ImportJson(string filePath, bool replaceExisting)
    {
        var json = File.ReadAllText(filePath);
        var payload = JsonSerializer.Deserialize<FavoriteExport>(json);
        if (payload is null)
        {
            throw new InvalidDataException("收藏夹备份文件格式无效。");
        }

        if (replaceExisting)
        {
            using var connection = _database.OpenConnection();
            using var clear = connection.CreateCommand();
            // Bookmarks are deleted before folders.
            clear.CommandText = "DELETE FROM favorites; DELETE FROM favorite_folders;";
            clear.ExecuteNonQuery();
            // The collections are emptied too, so AddBookmark does not match a deleted bookmark
            // by its URL and update it instead of adding it.
            Load();
        }

        var folderMap = new Dictionary<long, long>();
        // Sorting by depth puts each parent before its children, so folderMap already holds the
        // parent's new id when a child is created. Example: source folders 10 (root) and 11
        // (parent 10) have depths 0 and 1. Folder 10 is created and mapped to, say, 57, then
        // folder 11 is created under 57.
        var orderedFolders = payload.Folders.OrderBy(item => GetFolderDepth(item, payload.Folders)).ToList();
        foreach (var folder in orderedFolders)
        {
            // A parent that is absent from the file or not mapped leaves the folder at the top
            // level.
            var parentId = folder.ParentSourceId.HasValue && folderMap.TryGetValue(folder.ParentSourceId.Value, out var mappedParentId)
                ? mappedParentId
                : (long?)null;
            var created = AddFolder(folder.Name, parentId);
            folderMap[folder.SourceId] = created.Id;
        }

        foreach (var bookmark in payload.Bookmarks)
        {
            var folderId = bookmark.FolderSourceId.HasValue && folderMap.TryGetValue(bookmark.FolderSourceId.Value, out var mappedFolderId)
                ? mappedFolderId
                : (long?)null;
            AddBookmark(bookmark.Title, bookmark.Url, folderId);
        }

        // Reloads so the collections take the database's ordering instead of the order items were
        // appended.
        Load();
        RaiseChanged();
    }

    public static string NormalizeForComparison(string url)
    {
        return url.Trim().TrimEnd('/');
    }

    /// <summary>
    /// Counts the parent links above a folder within the exported list. It stops at a root, at a
    /// parent id not found in the list, or once guard passes 32, which bounds recursion on cycles.
    /// </summary>
    private static int GetFolderDepth(FavoriteFolderExport folder, IReadOnlyList<FavoriteFolderExport> all, int guard = 0)
    {
        if (folder.ParentSourceId is not { } parentId || guard > 32)
        {
            return guard;
        }

        var parent = all.FirstOrDefault(item => item.SourceId == parentId);
        return parent is null ? guard : GetFolderDepth(parent, all, guard + 1);
    }

    /// <summary>
    /// Returns one more than the largest sibling sort_order, or 0 when there are no siblings,
    /// because COALESCE turns an empty MAX into -1. The WHERE clause matches NULL parents
    /// explicitly, since parent_id = NULL is never true in SQL.
    /// </summary>
    private int GetNextFolderSortOrder(long? parentId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT COALESCE(MAX(sort_order), -1) + 1
            FROM favorite_folders
            WHERE (parent_id IS NULL AND $parentId IS NULL) OR parent_id = $parentId;
            """;
        command.Parameters.AddWithValue("$parentId", parentId is null ? DBNull.Value : parentId.Value);
        return Convert.ToInt32(command.ExecuteScalar() ?? 0);
    }

    /// <summary>
    /// The same rule applied to bookmarks in one folder, e.g. existing orders 0, 1 and 4 give 5.
    /// </summary>
    private int GetNextBookmarkSortOrder(long? folderId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT COALESCE(MAX(sort_order), -1) + 1
            FROM favorites
            WHERE (folder_id IS NULL AND $folderId IS NULL) OR folder_id = $folderId;
            """;
        command.Parameters.AddWithValue("$folderId", folderId is null ? DBNull.Value : folderId.Value);
        return Convert.ToInt32(command.ExecuteScalar() ?? 0);
    }

    /// <summary>
    /// A blank title becomes the host of an absolute URL, or the URL text itself when it does not
    /// parse or has no host.
    /// </summary>
    private static string BuildTitle(string? title, string url)
    {
        if (!string.IsNullOrWhiteSpace(title))
        {
            return title.Trim();
        }

        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host)
            ? uri.Host
            : url;
    }

    /// <summary>
    /// Text that does not parse yields the current time instead of throwing, so one bad row does
    /// not stop Load.
    /// </summary>
    private static DateTime ParseDateTime(string value)
    {
        return DateTime.TryParse(value, out var result) ? result : DateTime.Now;
    }

    private void RaiseChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Root of the JSON backup. Deserialize uses default options, so the JSON keys must match these
/// property names exactly, including case.
/// </summary>
public sealed class FavoriteExport
{
    public List<FavoriteFolderExport> Folders { get; set; } = new();
    public List<FavoriteBookmarkExport> Bookmarks { get; set; } = new();
}

public sealed class FavoriteFolderExport
{
    /// <summary>
    /// The database id at export time. It only links folders and bookmarks within one file and is
    /// never written back as an id.
    /// </summary>
    public long SourceId { get; set; }
    public string Name { get; set; } = string.Empty;
    public long? ParentSourceId { get; set; }
    public int SortOrder { get; set; }
}

public sealed class FavoriteBookmarkExport
{
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public long? FolderSourceId { get; set; }
    public int SortOrder { get; set; }
}
