/*
 * Chooses the search engine; members number 0 to 2, Baidu the default.
 */
namespace JalviNex.Models;

public enum SearchEngineKind
{
    Baidu,
    Bing,
    Sogou
}
