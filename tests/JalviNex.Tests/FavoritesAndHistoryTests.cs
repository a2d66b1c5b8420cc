/*
 * Checks the favorites tree of folders and bookmarks, where a bookmark is identified by its URL.
 * Also checks the history list, which keeps only web pages, holds one entry per URL and matches
 * search text literally. Each test starts from empty tables.
 */
using System.IO;
using JalviNex.Models;

namespace JalviNex.Tests;

public class FavoritesAndHistoryTests
{
    [Fact]
    public void FavoritesTreeUpdatesByUrlAndSurvivesExportAndImport()
    {
        var favorites = TestServices.StartFresh().Favorites;
        var work = favorites.AddFolder("  Work ", null);
        var sub = favorites.AddFolder("Sub", work.Id);
        var first = favorites.AddBookmark("A", "https://a.example/x", work.Id);
        favorites.AddBookmark("B", "https://b.example/", sub.Id);
        favorites.AddBookmark("Top", "https://top.example/", null);

        // The URL differs only by a trailing slash, so the existing bookmark is reused. It keeps
        // its Id, takes the new title and moves into Sub, leaving three bookmarks in all.
        var again = favorites.AddBookmark("A2", "https://a.example/x/", sub.Id);

        Assert.Equal(first.Id, again.Id);
        Assert.Equal(3, favorites.Bookmarks.Count);
        // The folder-tree lookup walks Work and its subfolder. GetBookmarks and GetChildFolders
        // with no folder return only root-level items.
        Assert.Equal(["A2", "B"], favorites.GetBookmarksInFolderTree(work.Id).Select(item => item.Title));
        Assert.Equal("Work / Sub", favorites.GetFolderPath(sub.Id));
        Assert.Equal("Top", Assert.Single(favorites.GetBookmarks()).Title);
        Assert.Equal("Work", Assert.Single(favorites.GetChildFolders()).Name);

        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        favorites.ExportJson(file);
        // Importing with replaceExisting rebuilds the folders with new Ids but the same names,
        // nesting and bookmark order.
        favorites.ImportJson(file, replaceExisting: true);

        var newWork = Assert.Single(favorites.GetChildFolders());
        var newSub = Assert.Single(favorites.GetChildFolders(newWork.Id));
        Assert.NotEqual(work.Id, newWork.Id);
        Assert.Equal(["A2", "B"], favorites.GetBookmarks(newSub.Id).Select(item => item.Title));
        Assert.Equal("Work / Sub", favorites.GetFolderPath(newSub.Id));
        Assert.Equal(3, favorites.Bookmarks.Count);
    }

    [Fact]
    public void HistoryRecordsWebPagesOnceAndSearchesLiterally()
    {
        var history = TestServices.StartFresh().History;
        history.Record("ftp", "ftp://files.example/", BrowserEngineKind.Chromium);
        history.Record("file", "file:///tmp/a.html", BrowserEngineKind.Chromium);
        history.Record("50%_off", "https://shop.example/a", BrowserEngineKind.Chromium);
        history.Record("50%_off again", "HTTPS://shop.example/a", BrowserEngineKind.Chromium);
        history.Record("", "http://o.example/500", BrowserEngineKind.InternetExplorer);

        // The ftp and file addresses are not recorded. The upper-case HTTPS address counts as the
        // same page, and that page keeps its first title.
        Assert.Equal(2, history.Search(null).Count);
        // The % and _ in the search text are matched as plain characters, not as wildcards.
        // Matching also ignores case and looks at the URL as well as the title.
        Assert.Equal("50%_off", Assert.Single(history.Search("0%_o")).Title);
        var other = Assert.Single(history.Search("O.EXAMPLE"));
        // An empty title is replaced by the page URL.
        Assert.Equal("http://o.example/500", other.Title);
        Assert.Equal(BrowserEngineKind.InternetExplorer, other.Engine);

        history.Delete(other.Id);
        Assert.Equal("50%_off", Assert.Single(history.Search("")).Title);
        history.ClearAll();
        Assert.Empty(history.Search(null));
        // After ClearAll, a URL that was seen before is recorded again as a new entry.
        history.Record("back", "https://shop.example/a", BrowserEngineKind.Chromium);
        Assert.Single(history.Search(null));
    }
}
