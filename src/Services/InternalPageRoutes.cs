using JalviNex.Models;

namespace JalviNex.Services;

public static class InternalPageRoutes
{
    private const string Prefix = "quavidor://";

    public static bool TryParse(string url, out InternalPageKind kind)
    {
        // Settings is assigned before any return, so callers see Settings even when the result is
        // false.
        kind = InternalPageKind.Settings;
        if (string.IsNullOrWhiteSpace(url) ||
            !url.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var value = url[Prefix.Length..].Trim().Trim('/').ToLowerInvariant();
        if (value.StartsWith("settings/", StringComparison.Ordinal))
        {
            value = value["settings/".Length..];
        }

        // "bookmarks" is a second name for Favorites. Unknown names also map to Settings, but the
        // check below still returns false for them.
        kind = value switch
        {
            "settings" or "" => InternalPageKind.Settings,
            "favorites" or "bookmarks" => InternalPageKind.Favorites,
            "history" => InternalPageKind.History,
            "downloads" => InternalPageKind.Downloads,
            "privacy" => InternalPageKind.Privacy,
            "compatibility" => InternalPageKind.Compatibility,
            "about" => InternalPageKind.About,
            _ => InternalPageKind.Settings
        };

        return value is "settings" or "favorites" or "bookmarks" or
            "downloads" or "history" or "privacy" or "compatibility" or
            "about" or "";
    }

    /// <summary>
    /// Any value outside the listed kinds falls back to the settings address.
    /// </summary>
    public static string GetUrl(InternalPageKind kind)
    {
        return kind switch
        {
            InternalPageKind.Settings => "quavidor://settings",
            InternalPageKind.Favorites => "quavidor://favorites",
            InternalPageKind.History => "quavidor://history",
            InternalPageKind.Downloads => "quavidor://downloads",
            InternalPageKind.Privacy => "quavidor://privacy",
            InternalPageKind.Compatibility => "quavidor://compatibility",
            InternalPageKind.About => "quavidor://about",
            _ => "quavidor://settings"
        };
    }

    public static string GetTitle(InternalPageKind kind)
    {
        return kind switch
        {
            InternalPageKind.Settings => "设置中心",
            InternalPageKind.Favorites => "收藏夹",
            InternalPageKind.History => "历史记录",
            InternalPageKind.Downloads => "下载管理",
            InternalPageKind.Privacy => "隐私与数据",
            InternalPageKind.Compatibility => "兼容模式",
            InternalPageKind.About => "关于与更新",
            _ => "设置中心"
        };
    }

    /// <summary>
    /// Unlike GetTitle, which falls back to the settings title, an unlisted kind gets an empty
    /// subtitle.
    /// </summary>
    public static string GetSubtitle(InternalPageKind kind)
    {
        return kind switch
        {
            InternalPageKind.Settings => "管理启动方式、搜索引擎和浏览器行为",
            InternalPageKind.Favorites => "管理收藏网址和文件夹",
            InternalPageKind.History => "查看和清理最近的浏览记录",
            InternalPageKind.Downloads => "查看下载状态和已下载文件",
            InternalPageKind.Privacy => "清除缓存、Cookie、历史和站点数据",
            InternalPageKind.Compatibility => "管理默认使用 IE 兼容内核的网站",
            InternalPageKind.About => "版本、自动更新、数据位置和兼容性说明",
            _ => string.Empty
        };
    }
}
