/*
 * Checks an update feed for a newer version of the program and downloads the installer it names.
 * The feed address is the setting JALVINEX_UPDATE_FEED (an environment variable); the answer is
 * JSON {"version", "downloadUrl", "notes"}. The last result is kept, and StatusChanged is raised
 * with it, except that a silent check (the one at start) only logs a failure.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using JalviNex.Models;

namespace JalviNex.Services;

public sealed class UpdateService(InstallationIdentityService installationIdentity)
{
    public const string FeedVariable = "JALVINEX_UPDATE_FEED";

    /// <summary>
    /// One client serves every instance and both the check and the download; a request that runs
    /// past the 30-second timeout ends in a TaskCanceledException, which QueryFeedAsync turns into
    /// an error result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly InstallationIdentityService _installationIdentity = installationIdentity;

    public event EventHandler<UpdateCheckResult>? StatusChanged;

    /// <summary>
    /// The assembly's version, or 1.0.0 when the assembly carries none.
    /// </summary>
    public static Version CurrentVersion { get; } = typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);

    public UpdateCheckResult? LastResult { get; private set; }

    /// <summary>
    /// Stays false until a result is stored; a silent check that fails stores nothing, so an
    /// earlier result keeps deciding this.
    /// </summary>
    public bool HasAvailableUpdate => LastResult?.Status == UpdateCheckStatus.Available;

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(bool silent)
    {
        var result = await QueryFeedAsync();
        // A failed silent check is only logged and returned, so LastResult and listeners keep the
        // earlier state; a silent success is stored and raised like any other.
        if (silent && result.Status == UpdateCheckStatus.Error)
        {
            AppLog.Error("UpdateCheck", result.Message);
            return result;
        }

        LastResult = result;
        StatusChanged?.Invoke(this, result);
        return result;
    }

    /// <summary>
    /// Saves the installer into the updates folder under the last segment of its address and
    /// returns its path.
    /// </summary>
    public async Task<string> DownloadUpdateAsync(UpdateCheckResult update)
    {
        AppPaths.EnsureCreated();
        var fileName = Path.GetFileName(new Uri(update.DownloadUrl).LocalPath);
        var path = Path.Combine(AppPaths.UpdateDirectory,
            string.IsNullOrWhiteSpace(fileName) ? $"JalviNex-{update.LatestVersion}-setup.exe" : fileName);
        // ResponseHeadersRead lets the body stream into the file as it arrives instead of being
        // buffered in memory first.
        using var response = await Http.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // File.Create overwrites a file of the same name, and the block closes the file before its
        // path is returned, so the installer can be started from it.
        await using (var file = File.Create(path))
        {
            await response.Content.CopyToAsync(file);
        }

        return path;
    }

    private async Task<UpdateCheckResult> QueryFeedAsync()
    {
        var current = CurrentVersion.ToString(3);
        var feed = Environment.GetEnvironmentVariable(FeedVariable);
        if (string.IsNullOrWhiteSpace(feed))
        {
            return Error(current, $"未设置更新源（环境变量 {FeedVariable}）。");
        }

        try
        {
            // The identity is read inside the try, so any exception it raises of the caught types
            // also becomes an error result.
            var identity = _installationIdentity.GetOrCreate();
            var address = $"{feed}{(feed.Contains('?') ? '&' : '?')}uuid={Uri.EscapeDataString(identity.Uuid)}" +
                $"&version={Uri.EscapeDataString(current)}&firstLaunch={(identity.FirstLaunch ? "true" : "false")}";
            using var response = await Http.GetAsync(address);
            if (!response.IsSuccessStatusCode)
            {
                return Error(current, $"更新服务器返回 {(int)response.StatusCode}。");
            }

            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = json.RootElement;
            // A missing "version" makes GetProperty throw KeyNotFoundException, and a non-string
            // value makes GetString throw InvalidOperationException; both are caught below, while
            // a null or malformed string fails TryParse.
            var latestText = root.GetProperty("version").GetString();
            if (!Version.TryParse(latestText, out var latest))
            {
                return Error(current, $"更新信息中的版本号无效：{latestText}");
            }

            return new UpdateCheckResult
            {
                Status = latest > CurrentVersion ? UpdateCheckStatus.Available : UpdateCheckStatus.Latest,
                CurrentVersion = current,
                LatestVersion = latestText!,
                DownloadUrl = root.TryGetProperty("downloadUrl", out var url) ? url.GetString() ?? string.Empty : string.Empty,
                Notes = root.TryGetProperty("notes", out var notes) ? notes.GetString() ?? string.Empty : string.Empty
            };
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                                              or JsonException or KeyNotFoundException or InvalidOperationException
                                              or UriFormatException or IOException)
        {
            return Error(current, "检查更新失败：" + exception.Message);
        }
    }

    private static UpdateCheckResult Error(string current, string message)
    {
        return new UpdateCheckResult { Status = UpdateCheckStatus.Error, CurrentVersion = current, Message = message };
    }
}
