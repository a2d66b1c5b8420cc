/*
 * A fixed list of the search engines on offer, each with a display name and a URL template. Get
 * looks up an engine by kind.
 */
using JalviNex.Models;

namespace JalviNex.Services;

public sealed record SearchEngineOption(
    SearchEngineKind Kind,
    string Name,
    string UrlTemplate);

public static class SearchEngineCatalog
{
    /// <summary>
    /// Each template holds a {0} placeholder where the search text goes.
    /// </summary>
    public static IReadOnlyList<SearchEngineOption> All { get; } =
    [
        new SearchEngineOption(
            SearchEngineKind.Baidu,
            "百度",
            "https://www.baidu.com/s?wd={0}"),
        new SearchEngineOption(
            SearchEngineKind.Bing,
            "必应",
            "https://cn.bing.com/search?q={0}"),
        new SearchEngineOption(
            SearchEngineKind.Sogou,
            "搜狗",
            "https://www.sogou.com/web?query={0}")
    ];

    public static SearchEngineOption Get(SearchEngineKind kind)
    {
        // A kind missing from the list falls back to the first entry, so Get never returns null.
        return All.FirstOrDefault(item => item.Kind == kind) ?? All[0];
    }
}
