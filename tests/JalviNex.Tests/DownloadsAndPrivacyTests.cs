/*
 * Checks how download records move between the downloads table and the in-memory list, how free
 * file paths are picked in the download folder, and how clearing browsing data removes history and
 * download rows inside a time range. AddRow writes rows straight into the table, so they appear in
 * Downloads only after Load. Rows added after the last Load stay in the table but not in the list.
 * For that reason several checks compare the list with a COUNT(*) on the table.
 */
using System.IO;
using JalviNex.Models;
using JalviNex.Services;

namespace JalviNex.Tests;

public class DownloadsAndPrivacyTests
{
    private const string InsertDownload =
        """
        INSERT INTO downloads(file_name, url, file_path, engine, status, started_at)
        VALUES ($name, 'https://files.example/', $path, 0, $status, $startedAt);
        """;

    /// <summary>
    /// Formats startedAt with the round-trip "O" pattern, the same text form the history insert
    /// below uses for visited_at.
    /// </summary>
    private static void AddRow(BrowserServices services, string name, string path, DownloadStatus status, DateTime startedAt)
    {
        TestServices.Execute(services.Database, InsertDownload,
            ("$name", name), ("$path", path), ("$status", (int)status), ("$startedAt", startedAt.ToString("O")));
    }

    private static long CountDownloads(BrowserServices services) =>
        TestServices.Scalar(services.Database, "SELECT COUNT(*) FROM downloads;");

    [Fact]
    public void DownloadsAreStoredInterruptedOnRestartAndClearedWithTheirFiles()
    {
        var services = TestServices.StartFresh();
        services.Downloads.AddIeDownload("https://files.example/report");
        var done = Path.Combine(AppPaths.DownloadDirectory, Guid.NewGuid() + ".zip");
        File.WriteAllText(done, "done");
        AddRow(services, "done.zip", done, DownloadStatus.Completed, DateTime.Now.AddMinutes(-2));
        AddRow(services, "left.zip", "", DownloadStatus.InProgress, DateTime.Now.AddMinutes(-1));

        services.Downloads.Load();

        // The list comes back newest first: the IE entry added just now, then left.zip from one
        // minute ago, then done.zip from two minutes ago.
        Assert.Equal(["IE 系统下载", "left.zip", "done.zip"], services.Downloads.Downloads.Select(item => item.FileName));
        var left = services.Downloads.Downloads[1];
        // A row saved as InProgress cannot still be running after Load, so it shows as Interrupted
        // with its own state text.
        Assert.Equal(DownloadStatus.Interrupted, left.Status);
        Assert.Equal("已中断", left.StateText);
        // done.zip is Completed and its file exists, so it can be opened.
        Assert.True(services.Downloads.Downloads[2].CanOpenFile);

        services.Downloads.RemoveRecord(left);
        Assert.Equal(2, CountDownloads(services));
        // Only records from one minute ago on are cleared, which here is just the IE entry.
        // done.zip, two minutes old, stays in both the list and the table.
        services.Downloads.ClearRecords(deleteFiles: false, startTime: DateTime.Now.AddMinutes(-1));
        Assert.Equal("done.zip", Assert.Single(services.Downloads.Downloads).FileName);
        Assert.Equal(1, CountDownloads(services));

        AddRow(services, "running.zip", "", DownloadStatus.InProgress, DateTime.Now);
        // With no start time every listed record is cleared, and deleteFiles also removes
        // done.zip's file from disk. running.zip was never loaded into the list, and the table
        // still holds one row.
        services.Downloads.ClearRecords(deleteFiles: true);

        Assert.Empty(services.Downloads.Downloads);
        Assert.False(File.Exists(done));
        Assert.Equal(1, CountDownloads(services));

        // A null URL is stored as an empty string and is read back on Load as the newest entry.
        services.Downloads.AddIeDownload(null);
        services.Downloads.Load();
        Assert.Equal(string.Empty, services.Downloads.Downloads[0].Url);
    }

    [Fact]
    public void PreparedDownloadPathsAreFreeAndValid()
    {
        var downloads = TestServices.StartFresh().Downloads;
        var name = Guid.NewGuid().ToString("N");
        File.WriteAllText(Path.Combine(AppPaths.DownloadDirectory, name + ".pdf"), "");
        File.WriteAllText(Path.Combine(AppPaths.DownloadDirectory, name + " (1).pdf"), "");

        // name.pdf and name (1).pdf are both taken, so the next free numbered name, (2), is
        // chosen.
        Assert.Equal(Path.Combine(AppPaths.DownloadDirectory, name + " (2).pdf"), downloads.PrepareDownloadPath(name + ".pdf"));
        // The NUL character is not valid in a file name and becomes an underscore. A blank name
        // falls back to "download".
        Assert.Equal(Path.Combine(AppPaths.DownloadDirectory, "a_b.txt"), downloads.PrepareDownloadPath("a\0b.txt"));
        Assert.Equal(Path.Combine(AppPaths.DownloadDirectory, "download"), downloads.PrepareDownloadPath(" "));
    }

    [Fact]
    public async Task ClearingBrowsingDataWithoutAChromiumProfileClearsLocalRecordsInRange()
    {
        var services = TestServices.StartFresh();
        services.History.Record("Now", "https://now.example/", BrowserEngineKind.Chromium);
        TestServices.Execute(services.Database,
            "INSERT INTO history(title, url, engine, visited_at) VALUES ('Old', 'https://old.example/', 0, $visitedAt);",
            ("$visitedAt", DateTime.Now.AddDays(-10).ToString("O")));
        services.Downloads.AddIeDownload("https://now.example/file");
        AddRow(services, "old.zip", "", DownloadStatus.Completed, DateTime.Now.AddDays(-10));

        // Asking for cookies needs a Chromium profile, so the call throws before it touches
        // history or downloads, and both still hold two rows.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            services.BrowsingData.ClearAsync(new BrowsingDataOptions { Cookies = true, History = true, DownloadHistory = true }));
        Assert.Equal(2, services.History.Search(null).Count);
        Assert.Equal(2, CountDownloads(services));

        // The range runs from one day back to one minute ahead. The entries made now are cleared,
        // while the ten-day-old history row and old.zip stay. old.zip was never loaded, so the
        // list is empty while the table keeps that row.
        await services.BrowsingData.ClearAsync(new BrowsingDataOptions
        {
            History = true,
            DownloadHistory = true,
            StartTime = DateTime.Now.AddDays(-1),
            EndTime = DateTime.Now.AddMinutes(1)
        });

        Assert.Equal("Old", Assert.Single(services.History.Search(null)).Title);
        Assert.Empty(services.Downloads.Downloads);
        Assert.Equal(1, CountDownloads(services));

        // With no StartTime or EndTime, the history and downloads tables are emptied completely.
        await services.BrowsingData.ClearAsync(new BrowsingDataOptions { History = true, DownloadHistory = true });
        Assert.Empty(services.History.Search(null));
        Assert.Equal(0, CountDownloads(services));
    }
}
