/*
 * What the privacy page asks to clear, and the optional time range; the range counts only when
 * both ends are set.
 */
namespace JalviNex.Models;

public sealed class BrowsingDataOptions
{
    public bool Cache { get; init; }
    public bool Cookies { get; init; }
    public bool History { get; init; }
    public bool DownloadHistory { get; init; }
    public bool FormData { get; init; }
    public bool SiteData { get; init; }
    public DateTime? StartTime { get; init; }
    public DateTime? EndTime { get; init; }

    public bool HasSelection => Cache || Cookies || History || DownloadHistory || FormData || SiteData;
}
