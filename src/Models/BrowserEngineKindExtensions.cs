/*
 * The names the window shows for each engine: a short word for the engine button and a long one
 * for the status bar.
 */
namespace JalviNex.Models;

public static class BrowserEngineKindExtensions
{
    public static string GetDisplayName(this BrowserEngineKind engine)
    {
        return engine == BrowserEngineKind.InternetExplorer ? "兼容" : "极速";
    }

    public static string GetLongDisplayName(this BrowserEngineKind engine)
    {
        return engine == BrowserEngineKind.InternetExplorer ? "兼容模式（IE）" : "极速模式（Chromium）";
    }
}
