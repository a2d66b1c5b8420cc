/*
 * Keeps an observable, newest-first list of downloads in step with a SQLite downloads table. Load
 * rewrites rows left in progress or paused as interrupted, then reads the newest 300. A Chromium
 * download gets a row first, then goes at the head of the list and into a map keyed by its
 * WebView2 operation. The operation's event handlers copy progress onto the record and write final
 * states back to the table. Handler work runs on the WPF dispatcher thread when an application
 * exists. Records still tracked in the map are never removed or cleared.
 */
using System.Collections.ObjectModel;
using System.IO;
using JalviNex.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;

namespace JalviNex.Services;

public sealed class DownloadService
{
    private readonly BrowserDatabase _database;
    /// <summary>
    /// Holds each operation from StartChromiumDownload until it completes or is interrupted other
    /// than by a user pause.
    /// RemoveRecord checks it to keep tracked rows.
    /// </summary>
    private readonly Dictionary<CoreWebView2DownloadOperation, DownloadRecord> _activeOperations = new();

    public ObservableCollection<DownloadRecord> Downloads { get; } = new();

    public DownloadService(BrowserDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Clears the list first, so calling it again reloads the list rather than appending
    /// duplicates.
    /// </summary>
    public void Load()
    {
        Downloads.Clear();
        AppPaths.EnsureCreated();

        using var connection = _database.OpenConnection();
        // No operation object survives a restart. Rows still marked in progress or paused from an
        // earlier run are therefore rewritten as interrupted before reading, so they never show as
        // running with nothing behind them.
        using (var interrupt = connection.CreateCommand())
        {
            interrupt.CommandText =
                """
                UPDATE downloads
                SET status = $interrupted
                WHERE status IN ($inProgress, $paused);
                """;
            interrupt.Parameters.AddWithValue("$interrupted", (int)DownloadStatus.Interrupted);
            interrupt.Parameters.AddWithValue("$inProgress", (int)DownloadStatus.InProgress);
            interrupt.Parameters.AddWithValue("$paused", (int)DownloadStatus.Paused);
            interrupt.ExecuteNonQuery();
        }

        // Only the 300 rows with the latest started_at are loaded; older rows stay in the table
        // but are not listed.
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT id, file_name, url, file_path, engine, status, bytes_received,
                   total_bytes, started_at, completed_at
            FROM downloads
            ORDER BY started_at DESC
            LIMIT 300;
            """;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The state text is derived from the raw status column. Any value outside the four
            // listed, including unknown numbers, gets the in-progress label.
            Downloads.Add(new DownloadRecord
            {
                Id = reader.GetInt64(0),
                FileName = reader.GetString(1),
                Url = reader.GetString(2),
                FilePath = reader.GetString(3),
                Engine = (BrowserEngineKind)reader.GetInt32(4),
                Status = (DownloadStatus)reader.GetInt32(5),
                BytesReceived = reader.GetInt64(6),
                TotalBytes = reader.GetInt64(7),
                StartedAt = ParseDateTime(reader.GetString(8)),
                CompletedAt = reader.IsDBNull(9) ? null : ParseDateTime(reader.GetString(9)),
                StateText = reader.GetInt32(5) switch
                {
                    (int)DownloadStatus.Completed => "已完成",
                    (int)DownloadStatus.Paused => "已暂停",
                    (int)DownloadStatus.Canceled => "已取消",
                    (int)DownloadStatus.Interrupted => "已中断",
                    _ => "进行中"
                }
            });
        }
    }

    /// <summary>
    /// Builds a path in the download folder that no file occupies at the time of the check; the
    /// file itself is not created here. A null or blank name becomes "download", and
    /// Path.GetFileName keeps only the last segment of the suggested name before sanitizing.
    /// </summary>
    public string PrepareDownloadPath(string? suggestedFileName)
    {
        var directory = ResolveDownloadDirectory();
        var sanitized = SanitizeFileName(string.IsNullOrWhiteSpace(suggestedFileName) ? "download" : Path.GetFileName(suggestedFileName!));
        var fullPath = Path.Combine(directory, sanitized);
        var baseName = Path.GetFileNameWithoutExtension(sanitized);
        var extension = Path.GetExtension(sanitized);
        var suffix = 1;

        while (File.Exists(fullPath))
        {
            // The base name never accumulates suffixes: if "report.pdf" and "report (1).pdf" both
            // exist, the loop tries "report (1).pdf" and then returns "report (2).pdf".
            fullPath = Path.Combine(directory, $"{baseName} ({suffix++}){extension}");
        }

        return fullPath;
    }

    /// <summary>
    /// The display name comes from the prepared path, else from the last segment of the URL path,
    /// else from a fixed fallback. The row is inserted before the record is built so the record
    /// carries its database id.
    /// </summary>
    public void StartChromiumDownload(CoreWebView2DownloadOperation operation, string initialFilePath)
    {
        var prepared = initialFilePath ?? string.Empty;
        var fileName = Path.GetFileName(prepared);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = Path.GetFileName(new Uri(operation.Uri).LocalPath);
        }
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = "下载文件";
        }

        var record = new DownloadRecord
        {
            Id = InsertDownloadRecord(fileName, operation.Uri ?? string.Empty, prepared,
                BrowserEngineKind.Chromium, DownloadStatus.InProgress, 0, 0, DateTime.Now, null),
            FileName = fileName,
            Url = operation.Uri ?? string.Empty,
            FilePath = prepared,
            Engine = BrowserEngineKind.Chromium,
            Status = DownloadStatus.InProgress,
            StateText = "正在下载",
            StartedAt = DateTime.Now,
            Operation = operation,
            CanPause = true
        };

        // The record is registered before the events are subscribed, so the handlers can always
        // look it up. The final UpdateFromOperation picks up bytes or state that changed before
        // the subscription.
        _activeOperations[operation] = record;
        Downloads.Insert(0, record);
        operation.BytesReceivedChanged += DownloadOperation_BytesReceivedChanged;
        operation.StateChanged += DownloadOperation_StateChanged;
        UpdateFromOperation(record, operation);
    }

    /// <summary>
    /// A handoff has no operation, so it is stored as already finished: Interrupted, with start and
    /// completion both set to now. It never enters _activeOperations, so Pause, Resume and Cancel
    /// do nothing to it, and RemoveRecord deletes it at once.
    /// </summary>
    public void AddIeDownload(string? sourceUrl)
    {
        var now = DateTime.Now;
        var record = new DownloadRecord
        {
            Id = InsertDownloadRecord("IE 系统下载", sourceUrl ?? string.Empty, string.Empty, BrowserEngineKind.InternetExplorer,
                DownloadStatus.Interrupted, 0, 0, now, now),
            FileName = "IE 系统下载",
            Url = sourceUrl ?? string.Empty,
            FilePath = string.Empty,
            Engine = BrowserEngineKind.InternetExplorer,
            StartedAt = now,
            CompletedAt = now,
            Status = DownloadStatus.Interrupted,
            StateText = "已交给系统 IE 下载器，进度不可跟踪"
        };
        Downloads.Insert(0, record);
    }

    /// <summary>
    /// Acts only on a tracked operation that is running. CanResume is read back from the operation
    /// after pausing, and the new status is written to the table immediately.
    /// </summary>
    public void Pause(DownloadRecord record)
    {
        if (record.Operation is null || record.Status != DownloadStatus.InProgress)
        {
            return;
        }

        record.Operation.Pause();
        record.Status = DownloadStatus.Paused;
        record.StateText = "已暂停";
        record.CanPause = false;
        record.CanResume = record.Operation.CanResume;
        PersistState(record);
    }

    /// <summary>
    /// Requires the record to be Paused and the operation to report CanResume; otherwise nothing
    /// changes.
    /// </summary>
    public void Resume(DownloadRecord record)
    {
        if (record.Operation is null || record.Status != DownloadStatus.Paused || !record.Operation.CanResume)
        {
            return;
        }

        record.Operation.Resume();
        record.Status = DownloadStatus.InProgress;
        record.StateText = "正在下载";
        record.CanPause = true;
        record.CanResume = false;
        PersistState(record);
    }

    /// <summary>
    /// Only asks the operation to stop. The record changes later, when StateChanged reports
    /// Interrupted with reason UserCanceled. It is then shown with the canceled label but stored
    /// with Interrupted status.
    /// </summary>
    public void Cancel(DownloadRecord record)
    {
        record.Operation?.Cancel();
    }

    public void RemoveRecord(DownloadRecord record)
    {
        // Records whose operation is still tracked stay in both the list and the table.
        if (_activeOperations.ContainsValue(record))
        {
            return;
        }

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM downloads WHERE id = $id;";
        command.Parameters.AddWithValue("$id", record.Id);
        command.ExecuteNonQuery();
        Downloads.Remove(record);
    }

    /// <summary>
    /// In the list and in the table, each time bound is optional and inclusive. The table delete
    /// keeps in-progress and paused rows.
    /// </summary>
    public void ClearRecords(bool deleteFiles, DateTime? startTime = null, DateTime? endTime = null)
    {
        // ToList takes a snapshot first, because removing items from Downloads while enumerating
        // it would throw.
        foreach (var record in Downloads
            .Where(item => !item.IsActive && IsInRange(item.StartedAt, startTime, endTime))
            .ToList())
        {
            if (deleteFiles && record.CanOpenFile)
            {
                // Delete failures are swallowed. A locked or missing file does not stop the clear,
                // and the record is still removed.
                try
                {
                    File.Delete(record.FilePath);
                }
                catch
                {
                }
            }
            Downloads.Remove(record);
        }

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        var timeFilter = (startTime.HasValue ? " AND started_at >= $startTime" : string.Empty) +
                         (endTime.HasValue ? " AND started_at <= $endTime" : string.Empty);
        command.CommandText =
            $"""
            DELETE FROM downloads
            WHERE status NOT IN ($inProgress, $paused){timeFilter};
            """;
        command.Parameters.AddWithValue("$inProgress", (int)DownloadStatus.InProgress);
        command.Parameters.AddWithValue("$paused", (int)DownloadStatus.Paused);
        // The bounds use the same "O" text as the stored started_at values, so the SQL compares
        // text with text.
        if (startTime.HasValue)
        {
            command.Parameters.AddWithValue("$startTime", startTime.Value.ToString("O"));
        }
        if (endTime.HasValue)
        {
            command.Parameters.AddWithValue("$endTime", endTime.Value.ToString("O"));
        }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Example: with start 9:00 and no end, 8:59 is out and 9:00 or later is in.
    /// </summary>
    private static bool IsInRange(DateTime value, DateTime? startTime, DateTime? endTime)
    {
        return (!startTime.HasValue || value >= startTime.Value) &&
               (!endTime.HasValue || value <= endTime.Value);
    }

    private void DownloadOperation_BytesReceivedChanged(object? sender, object e)
    {
        // Events from operations no longer in the map are ignored. Dispatch runs the update inline
        // when already on the dispatcher thread.
        if (sender is CoreWebView2DownloadOperation operation &&
            _activeOperations.TryGetValue(operation, out var record))
        {
            Dispatch(() =>
            {
                try
                {
                    UpdateFromOperation(record, operation);
                }
                catch (Exception exception)
                {
                    AppLog.Error("DownloadProgress", exception);
                    record.StateText = "下载状态更新失败";
                }
            });
        }
    }

    /// <summary>
    /// The record is updated before the operation is untracked, so the final Completed or
    /// Interrupted state is persisted. Any state other than InProgress, except a user pause, ends
    /// tracking and unsubscribes both handlers, so later events are ignored.
    /// </summary>
    private void DownloadOperation_StateChanged(object? sender, object e)
    {
        if (sender is CoreWebView2DownloadOperation operation &&
            _activeOperations.TryGetValue(operation, out var record))
        {
            Dispatch(() =>
            {
                try
                {
                    UpdateFromOperation(record, operation);
                    if (operation.State != CoreWebView2DownloadState.InProgress && record.Status != DownloadStatus.Paused)
                    {
                        _activeOperations.Remove(operation);
                        operation.BytesReceivedChanged -= DownloadOperation_BytesReceivedChanged;
                        operation.StateChanged -= DownloadOperation_StateChanged;
                    }
                }
                catch (Exception exception)
                {
                    AppLog.Error("DownloadStateChanged", exception);
                    record.StateText = "下载状态更新失败";
                }
            });
        }
    }

    private void UpdateFromOperation(DownloadRecord record, CoreWebView2DownloadOperation operation)
    {
        // An empty ResultFilePath leaves the prepared path in place rather than blanking it.
        if (!string.IsNullOrWhiteSpace(operation.ResultFilePath))
        {
            record.FilePath = operation.ResultFilePath;
        }
        record.BytesReceived = operation.BytesReceived;
        // TotalBytesToReceive is an unsigned nullable value. It is clamped to long.MaxValue before
        // the cast so it cannot wrap negative, and an unknown size becomes 0.
        record.TotalBytes = operation.TotalBytesToReceive is { } total
            ? (long)Math.Min(total, long.MaxValue)
            : 0;
        record.CanResume = operation.CanResume;
        // A paused download's operation reports Interrupted, and until it does the record's own
        // Paused status is what disables Pause.
        record.CanPause = operation.State == CoreWebView2DownloadState.InProgress &&
                          record.Status != DownloadStatus.Paused;

        switch (operation.State)
        {
            // Only terminal states and pauses are persisted here. Byte counts from progress events
            // stay in memory and reach the table only on pause, resume or finish.
            case CoreWebView2DownloadState.Completed:
                record.Status = DownloadStatus.Completed;
                record.StateText = "已完成";
                record.CompletedAt = DateTime.Now;
                record.CanPause = false;
                record.CanResume = false;
                PersistState(record);
                break;
            // A user pause interrupts the operation without ending it: the record stays Paused.
            case CoreWebView2DownloadState.Interrupted
                when operation.InterruptReason == CoreWebView2DownloadInterruptReason.UserPaused:
                record.Status = DownloadStatus.Paused;
                record.StateText = "已暂停";
                PersistState(record);
                break;
            case CoreWebView2DownloadState.Interrupted:
                record.Status = DownloadStatus.Interrupted;
                // User cancellation gets its own label; any other reason shows the label followed
                // by the enum member's name.
                record.StateText = operation.InterruptReason == CoreWebView2DownloadInterruptReason.UserCanceled
                    ? "已取消"
                    : $"下载中断：{operation.InterruptReason}";
                record.CompletedAt = DateTime.Now;
                record.CanPause = false;
                record.CanResume = false;
                PersistState(record);
                break;
            // The Paused check keeps a progress event on a paused operation from flipping the
            // record back to in progress.
            case CoreWebView2DownloadState.InProgress:
                if (record.Status != DownloadStatus.Paused)
                {
                    record.Status = DownloadStatus.InProgress;
                    record.StateText = "正在下载";
                }
                break;
        }
    }

    /// <summary>
    /// The insert and last_insert_rowid() run in one command on the same connection. That function
    /// reports the last insert made on its own connection, so the two cannot be split across
    /// connections. A null scalar yields id 0.
    /// </summary>
    private long InsertDownloadRecord(string fileName, string? url, string filePath, BrowserEngineKind engine,
        DownloadStatus status, long bytesReceived, long totalBytes, DateTime startedAt, DateTime? completedAt)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO downloads(
                file_name, url, file_path, engine, status, bytes_received,
                total_bytes, started_at, completed_at)
            VALUES(
                $fileName, $url, $filePath, $engine, $status, $bytesReceived,
                $totalBytes, $startedAt, $completedAt);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$fileName", fileName);
        command.Parameters.AddWithValue("$url", url);
        command.Parameters.AddWithValue("$filePath", filePath);
        command.Parameters.AddWithValue("$engine", (int)engine);
        command.Parameters.AddWithValue("$status", (int)status);
        command.Parameters.AddWithValue("$bytesReceived", bytesReceived);
        command.Parameters.AddWithValue("$totalBytes", totalBytes);
        // Times are stored as round-trip "O" text, which ParseDateTime reads back in Load.
        command.Parameters.AddWithValue("$startedAt", startedAt.ToString("O"));
        // A missing completion time is stored as SQL NULL, which Load checks with IsDBNull.
        command.Parameters.AddWithValue("$completedAt", (object?)completedAt?.ToString("O") ?? DBNull.Value);
        return (long)(command.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// Errors are logged and swallowed, so a failed write inside an event handler or Pause/Resume
    /// never propagates. The in-memory record keeps its new state regardless.
    /// </summary>
    private void PersistState(DownloadRecord record)
    {
        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                UPDATE downloads
                SET status = $status,
                    bytes_received = $bytesReceived,
                    total_bytes = $totalBytes,
                    file_path = $filePath,
                    completed_at = $completedAt
                WHERE id = $id;
                """;
            command.Parameters.AddWithValue("$status", (int)record.Status);
            command.Parameters.AddWithValue("$bytesReceived", record.BytesReceived);
            command.Parameters.AddWithValue("$totalBytes", record.TotalBytes);
            command.Parameters.AddWithValue("$filePath", record.FilePath);
            command.Parameters.AddWithValue("$completedAt", (object?)record.CompletedAt?.ToString("O") ?? DBNull.Value);
            command.Parameters.AddWithValue("$id", record.Id);
            command.ExecuteNonQuery();
        }
        catch (Exception exception)
        {
            AppLog.Error("DownloadPersistState", exception);
        }
    }

    /// <summary>
    /// If the configured folder cannot be created or resolved, downloads go to a
    /// JalviNex\Downloads folder under the system temp path instead.
    /// </summary>
    private static string ResolveDownloadDirectory()
    {
        try
        {
            AppPaths.EnsureCreated();
            return AppPaths.DownloadDirectory;
        }
        catch (Exception exception)
        {
            AppLog.Error("ResolveDownloadDirectory", exception);
            var fallbackPath = Path.Combine(Path.GetTempPath(), "JalviNex", "Downloads");
            Directory.CreateDirectory(fallbackPath);
            return fallbackPath;
        }
    }

    /// <summary>
    /// Runs the action inline when no WPF application exists or when the caller is already on the
    /// dispatcher thread. Otherwise it queues the action with BeginInvoke and returns without
    /// waiting, so the update happens later. Queueing errors are logged.
    /// </summary>
    private static void Dispatch(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        try
        {
            dispatcher.BeginInvoke(action);
        }
        catch (Exception exception)
        {
            AppLog.Error("DownloadDispatch", exception);
        }
    }

    private static string SanitizeFileName(string fileName)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid file name character becomes '_' before trimming, for example "a<b>.txt"
        // becomes "a_b_.txt".
        var sanitized = new string(fileName.Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim();
        // An empty result, ".", or ".." would not name a file, so each is replaced with
        // "download".
        if (string.IsNullOrWhiteSpace(sanitized) || sanitized is "." or "..")
        {
            sanitized = "download";
        }
        var extension = Path.GetExtension(sanitized);
        var baseName = Path.GetFileNameWithoutExtension(sanitized);
        // Only the base name is cut to 150 characters; the extension is kept whole, so a
        // 200-character name ending in ".zip" becomes 150 characters plus ".zip".
        if (baseName.Length > 150)
        {
            baseName = baseName[..150];
        }
        return baseName + extension;
    }

    /// <summary>
    /// Unparsable text falls back to the current time instead of throwing, so one bad row does not
    /// stop Load.
    /// </summary>
    private static DateTime ParseDateTime(string value)
    {
        return DateTime.TryParse(value, out var parsed) ? parsed : DateTime.Now;
    }
}
