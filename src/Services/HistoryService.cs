/*
 * Records visits to web pages as rows in the history table, and reads, searches and deletes those
 * rows. Each call opens its own connection from the shared BrowserDatabase. Record skips a visit
 * to the same address within four seconds of the last one it wrote, using two instance fields that
 * only Record sets and ClearAll partly resets. Every write raises Changed so listeners can
 * refresh.
 */
using JalviNex.Models;
using Microsoft.Data.Sqlite;

namespace JalviNex.Services;

/// <summary>
/// 浏览历史服务。
/// </summary>
public sealed class HistoryService(BrowserDatabase database)
{
    private readonly BrowserDatabase _database = database;
    /// <summary>
    /// 最近一次记录的地址，防止页面加载完成事件在跳转过程中重复写入同一记录。
    /// </summary>
    private string _lastUrl = string.Empty;
    /// <summary>
    /// Time of the last row Record wrote; it is paired with _lastUrl for the four-second repeat
    /// check.
    /// </summary>
    private DateTime _lastRecordedAt = DateTime.MinValue;

    /// <summary>
    /// Raised after each insert or delete, including a delete that matched no rows.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Example: example.com is recorded at 10:00:00. A second visit at 10:00:03, in any letter
    /// case, is skipped; a visit at 10:00:05 is written.
    /// </summary>
    public void Record(string title, string url, BrowserEngineKind engine)
    {
        if (!IsRecordableUrl(url))
        {
            return;
        }

        var now = DateTime.Now;
        if (string.Equals(_lastUrl, url, StringComparison.OrdinalIgnoreCase) &&
            now - _lastRecordedAt < TimeSpan.FromSeconds(4))
        {
            return;
        }

        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO history(title, url, engine, visited_at)
            VALUES ($title, $url, $engine, $visitedAt);
            """;
        // A blank or whitespace title falls back to the address, so every row has text to show and
        // search.
        command.Parameters.AddWithValue("$title", string.IsNullOrWhiteSpace(title) ? url : title.Trim());
        command.Parameters.AddWithValue("$url", url);
        command.Parameters.AddWithValue("$engine", (int)engine);
        // The round-trip "O" format stores the time as sortable ISO 8601 text. ORDER BY and
        // ClearRange compare visited_at as this text.
        command.Parameters.AddWithValue("$visitedAt", now.ToString("O"));
        command.ExecuteNonQuery();

        // The repeat-check fields change only after the insert succeeds. If the insert throws, a
        // retry of the same address is not suppressed.
        _lastUrl = url;
        _lastRecordedAt = now;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<HistoryEntry> Search(string? query, int limit = 1_000)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        var hasQuery = !string.IsNullOrWhiteSpace(query);
        command.CommandText =
            hasQuery
                ? """
                  SELECT id, title, url, engine, visited_at
                  FROM history
                  WHERE title LIKE $query ESCAPE '\' OR url LIKE $query ESCAPE '\'
                  ORDER BY visited_at DESC
                  LIMIT $limit;
                  """
                : """
                  SELECT id, title, url, engine, visited_at
                  FROM history
                  ORDER BY visited_at DESC
                  LIMIT $limit;
                  """;
        if (hasQuery)
        {
            // Backslashes are escaped first so that the backslashes added for % and _ are not
            // doubled. For example, "50%_off" becomes "50\%\_off", which is wrapped as
            // "%50\%\_off%" and matches those characters literally.
            var escaped = query!.Trim()
                .Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("%", "\\%", StringComparison.Ordinal)
                .Replace("_", "\\_", StringComparison.Ordinal);
            command.Parameters.AddWithValue("$query", $"%{escaped}%");
        }

        // Out-of-range limits are clamped: 0 becomes 1 and 50000 becomes 10000.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 10_000));
        var entries = new List<HistoryEntry>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            entries.Add(new HistoryEntry
            {
                Id = reader.GetInt64(0),
                Title = reader.GetString(1),
                Url = reader.GetString(2),
                Engine = (BrowserEngineKind)reader.GetInt32(3),
                VisitedAt = ParseDateTime(reader.GetString(4))
            });
        }

        return entries;
    }

    public void Delete(long id)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM history WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ClearAll()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM history;";
        command.ExecuteNonQuery();
        // Clearing the remembered address lets a visit to the current page right after a clear be
        // recorded again.
        _lastUrl = string.Empty;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ClearRange(DateTime startTime, DateTime endTime)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            DELETE FROM history
            WHERE visited_at >= $startTime AND visited_at <= $endTime;
            """;
        // Both bounds are formatted the same way as stored rows and are inclusive, so a row
        // exactly at either end is deleted.
        command.Parameters.AddWithValue("$startTime", startTime.ToString("O"));
        command.Parameters.AddWithValue("$endTime", endTime.ToString("O"));
        command.ExecuteNonQuery();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static bool IsRecordableUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    private static DateTime ParseDateTime(string value)
    {
        return DateTime.TryParse(value, out var result) ? result : DateTime.Now;
    }
}
