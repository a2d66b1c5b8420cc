/*
 * Lists a download's states; InProgress is zero, so it is the default.
 */
namespace JalviNex.Models;

public enum DownloadStatus
{
    InProgress,
    Paused,
    Completed,
    Interrupted,
    Canceled
}
