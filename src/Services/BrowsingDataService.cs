/*
 * Clears the browsing data selected in BrowsingDataOptions from two places. The first is the
 * WebView2 profile, which holds cache, cookies, autofill, site storage and its own history. The
 * second is the app's local history and download records. The profile is registered only after a
 * Chromium page exists, and until then only the local records can be cleared. Chromium data is
 * cleared first, so a failure there stops the local records from being cleared.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using JalviNex.Models;

namespace JalviNex.Services;

public sealed class BrowsingDataService
{
    private readonly HistoryService _historyService;
    private readonly DownloadService _downloadService;
    /// <summary>
    /// Stays null until RegisterChromiumProfile runs, and ClearAsync needs it for every Chromium
    /// data kind.
    /// </summary>
    private CoreWebView2Profile? _chromiumProfile;

    public BrowsingDataService(HistoryService historyService, DownloadService downloadService)
    {
        _historyService = historyService;
        _downloadService = downloadService;
    }

    public bool HasChromiumProfile => _chromiumProfile is not null;

    /// <summary>
    /// A later call replaces the profile registered earlier.
    /// </summary>
    public void RegisterChromiumProfile(CoreWebView2Profile profile)
    {
        _chromiumProfile = profile;
    }

    public async Task ClearAsync(BrowsingDataOptions options)
    {
        if (!options.HasSelection)
        {
            return;
        }

        // Starts with no flags, and each selected option adds the WebView2 kinds it covers. For
        // example, Cache alone gives CacheStorage, DiskCache and ServiceWorkers.
        var chromiumKinds = (CoreWebView2BrowsingDataKinds)0;
        if (options.Cache)
        {
            chromiumKinds |= CoreWebView2BrowsingDataKinds.CacheStorage
                | CoreWebView2BrowsingDataKinds.DiskCache
                | CoreWebView2BrowsingDataKinds.ServiceWorkers;
        }

        if (options.Cookies)
        {
            chromiumKinds |= CoreWebView2BrowsingDataKinds.Cookies;
        }

        if (options.History)
        {
            chromiumKinds |= CoreWebView2BrowsingDataKinds.BrowsingHistory;
        }

        if (options.DownloadHistory)
        {
            chromiumKinds |= CoreWebView2BrowsingDataKinds.DownloadHistory;
        }

        if (options.FormData)
        {
            chromiumKinds |= CoreWebView2BrowsingDataKinds.GeneralAutofill;
        }

        if (options.SiteData)
        {
            chromiumKinds |= CoreWebView2BrowsingDataKinds.FileSystems
                | CoreWebView2BrowsingDataKinds.IndexedDb
                | CoreWebView2BrowsingDataKinds.WebSql
                | CoreWebView2BrowsingDataKinds.AllDomStorage;
        }

        // History and DownloadHistory are left out of this check, so they can still be cleared
        // locally when no profile exists. The other options exist only in the profile, so asking
        // for them without one throws.
        if ((options.Cache || options.Cookies || options.FormData || options.SiteData) && _chromiumProfile is null)
        {
            throw new InvalidOperationException("请先打开一个 Chromium 网页，再回来清除缓存或 Cookie。");
        }

        if (_chromiumProfile is not null && chromiumKinds != (CoreWebView2BrowsingDataKinds)0)
        {
            // A time range is applied only when both StartTime and EndTime are set. If either is
            // missing, the selected kinds are cleared for all time.
            if (options.StartTime is { } startTime && options.EndTime is { } endTime)
            {
                await _chromiumProfile.ClearBrowsingDataAsync(chromiumKinds, startTime, endTime);
            }
            else
            {
                await _chromiumProfile.ClearBrowsingDataAsync(chromiumKinds);
            }
        }

        if (options.History)
        {
            if (options.StartTime is { } startTime && options.EndTime is { } endTime)
            {
                _historyService.ClearRange(startTime, endTime);
            }
            else
            {
                _historyService.ClearAll();
            }
        }

        if (options.DownloadHistory)
        {
            // deleteFiles is false, so the call asks for records only. A null StartTime or EndTime
            // is passed on unchanged.
            _downloadService.ClearRecords(deleteFiles: false, options.StartTime, options.EndTime);
        }
    }

    /// <summary>
    /// Opens the Windows Internet Options control panel (inetcpl.cpl) through the shell. Any launch
    /// failure is rethrown as InvalidOperationException, with the original as the inner exception.
    /// </summary>
    public void OpenInternetExplorerDataSettings()
    {
        try
        {
            Process.Start(new ProcessStartInfo("inetcpl.cpl") { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("无法打开 Windows IE 数据设置：" + exception.Message, exception);
        }
    }
}
