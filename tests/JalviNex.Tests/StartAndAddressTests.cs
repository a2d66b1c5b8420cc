using System.IO;
using JalviNex.Models;
using JalviNex.Services;
using Microsoft.Data.Sqlite;

namespace JalviNex.Tests;

public class StartAndAddressTests
{
    [Fact]
    public void InitializeMakesFoldersAndTablesAndKeepsRowsOnTheNextStart()
    {
        TestServices.StartFresh();
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // before the folders are deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(AppPaths.RootDirectory, recursive: true);
        Directory.Delete(AppPaths.DownloadDirectory, recursive: true);

        // Start, without StartFresh, must rebuild everything that was just deleted.
        var services = TestServices.Start();

        foreach (var folder in new[] { AppPaths.RootDirectory, AppPaths.WebViewDataDirectory, AppPaths.DownloadDirectory, AppPaths.UpdateDirectory, AppPaths.LogDirectory })
        {
            Assert.True(Directory.Exists(folder), folder);
        }
        Assert.Equal(4, TestServices.Scalar(services.Database,
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('favorite_folders', 'favorites', 'history', 'downloads');"));
        // The written start page sends its searches to the local search address.
        Assert.Contains("https://quavidor.local/search", File.ReadAllText(AppPaths.StartPageFile));

        services.Favorites.AddBookmark("Kept", "https://kept.example/", null);
        // A second start over the same database must not drop existing rows.
        var restarted = TestServices.Start();

        Assert.Equal("Kept", Assert.Single(restarted.Favorites.Bookmarks).Title);
    }

    [Fact]
    public void AddressTextBecomesTheUrlToOpen()
    {
        Assert.Equal("https://example.com/a?b=1", UrlNormalizer.NormalizeInput("  https://example.com/a?b=1 ", SearchEngineKind.Baidu));
        Assert.Equal("http://example.com/path", UrlNormalizer.NormalizeInput("example.com/path", SearchEngineKind.Baidu));
        Assert.Equal("http://localhost:8080", UrlNormalizer.NormalizeInput("localhost:8080", SearchEngineKind.Baidu));
        // Other text becomes a search. The space, the & and the UTF-8 bytes of the Chinese
        // characters are percent-encoded, and each engine uses its own address and query name.
        Assert.Equal("https://cn.bing.com/search?q=hello%20%E4%B8%96%E7%95%8C%26x", UrlNormalizer.NormalizeInput("hello 世界&x", SearchEngineKind.Bing));
        Assert.Equal("https://www.sogou.com/web?query=hello", UrlNormalizer.NormalizeInput("hello", SearchEngineKind.Sogou));
        // Blank input opens the start page.
        Assert.Equal(AppPaths.StartPageUri, UrlNormalizer.NormalizeInput("   ", SearchEngineKind.Baidu));
    }

    [Fact]
    public void CompatibilityRulesAndInternalAddressesPickTheirPage()
    {
        var settings = new AppSettings { CompatibilityDomains = { "www.example.com" } };

        Assert.True(CompatibilityRuleService.IsCompatibilityUrl(settings, "http://example.com/login"));
        Assert.True(CompatibilityRuleService.IsCompatibilityUrl(settings, "https://oa.Example.com./"));
        Assert.False(CompatibilityRuleService.IsCompatibilityUrl(settings, "https://badexample.com/"));
        Assert.False(CompatibilityRuleService.IsCompatibilityUrl(settings, "not a url"));

        // Internal addresses ignore scheme case and a trailing slash. bookmarks maps to Favorites
        // and settings/privacy maps to Privacy, while unknown pages and other schemes are
        // rejected.
        Assert.True(InternalPageRoutes.TryParse("quavidor://bookmarks/", out var favorites));
        Assert.Equal(InternalPageKind.Favorites, favorites);
        Assert.True(InternalPageRoutes.TryParse("QUAVIDOR://settings/privacy", out var privacy));
        Assert.Equal(InternalPageKind.Privacy, privacy);
        Assert.False(InternalPageRoutes.TryParse("quavidor://unknown", out _));
        Assert.False(InternalPageRoutes.TryParse("https://settings", out _));
    }
}
