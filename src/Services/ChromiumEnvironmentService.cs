/*
 * Creates the shared WebView2 environment once and hands the same task to every caller. As a
 * result, all Chromium views use one user data folder and one language setting. If creation fails,
 * the cached task is dropped, so the next GetAsync call tries again.
 */
using Microsoft.Web.WebView2.Core;

namespace JalviNex.Services;

public sealed class ChromiumEnvironmentService
{
    private readonly object _syncRoot = new();
    private Task<CoreWebView2Environment>? _environmentTask;

    public async Task<CoreWebView2Environment> GetAsync()
    {
        Task<CoreWebView2Environment> environmentTask;
        lock (_syncRoot)
        {
            // The lock means concurrent first calls start only one creation.
            _environmentTask ??= CreateEnvironmentAsync();
            environmentTask = _environmentTask;
        }

        try
        {
            return await environmentTask;
        }
        catch
        {
            lock (_syncRoot)
            {
                // Clears the cache only when no other caller has already replaced it with a newer
                // attempt. Every caller awaiting the failed task still sees the exception.
                if (ReferenceEquals(_environmentTask, environmentTask))
                {
                    _environmentTask = null;
                }
            }

            throw;
        }
    }

    /// <summary>
    /// Returns null when no WebView2 runtime is found or when the query fails for any other reason.
    /// </summary>
    public static string? GetInstalledRuntimeVersion()
    {
        try
        {
            return CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
        }
        catch
        {
            return null;
        }
    }

    private static Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        AppPaths.EnsureCreated();
        var options = new CoreWebView2EnvironmentOptions
        {
            Language = "zh-CN"
        };

        return CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: AppPaths.WebViewDataDirectory,
            options: options);
    }
}
