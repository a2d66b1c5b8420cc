/*
 * The outcome of one update check. Message says why a check failed.
 */
namespace JalviNex.Models;

public sealed class UpdateCheckResult
{
    public UpdateCheckStatus Status { get; init; }
    public string CurrentVersion { get; init; } = string.Empty;
    public string LatestVersion { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}
