/*
 * Identifies which of the two rendering engines is meant; Chromium is zero.
 */
namespace JalviNex.Models;

public enum BrowserEngineKind
{
    Chromium,
    InternetExplorer
}
