/*
 * The user's settings and the last session, read and written as JSON by SettingsService. The
 * enums start at their zero values; the bookmark bar, the IE notice and the close prompt start on.
 */
namespace JalviNex.Models;

public sealed class AppSettings
{
    public StartupBehavior StartupBehavior { get; set; }
    public SearchEngineKind SearchEngine { get; set; }
    public NewTabBehavior NewTabBehavior { get; set; }
    public BrowserEngineKind DefaultEngine { get; set; }
    public BrowserEngineKind LastEngine { get; set; }

    /// <summary>
    /// Empty until SettingsService.Load puts the built-in start page here.
    /// </summary>
    public string HomePageUrl { get; set; } = string.Empty;

    public bool ShowBookmarkBar { get; set; } = true;
    public bool ShowIeSecurityNotice { get; set; } = true;
    public bool ConfirmCloseMultipleTabs { get; set; } = true;

    /// <summary>
    /// Sites that open in the IE engine, each together with its subdomains.
    /// </summary>
    public List<string> CompatibilityDomains { get; set; } = new();

    public List<SessionTab> LastSession { get; set; } = new();
    public int ActiveTabIndex { get; set; }

    /// <summary>
    /// False while the browser runs; only a normal close writes true.
    /// </summary>
    public bool SessionClosedCleanly { get; set; } = true;
}

public sealed class SessionTab
{
    public string Url { get; set; } = string.Empty;
    public BrowserEngineKind Engine { get; set; }
}
