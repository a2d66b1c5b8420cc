/*
 * Holds the SQLite connection settings for the browser's local store and creates its schema.
 * Services get connections from OpenConnection, which turns on foreign-key enforcement for each
 * one. Initialize must run before any service queries the favorites, history or downloads tables.
 * Running it again leaves existing tables and data unchanged, because each table and index is
 * created only if missing.
 */
using Microsoft.Data.Sqlite;

namespace JalviNex.Services;

public sealed class BrowserDatabase
{
    private readonly string _connectionString;

    public BrowserDatabase(string databaseFile)
    {
        // ReadWriteCreate creates the database file the first time it is opened. Pooling and
        // shared cache apply to every connection that OpenConnection returns.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFile,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true
        }.ToString();
    }

    /// <summary>
    /// The connection comes back already open, and the caller owns it and must dispose it.
    /// </summary>
    public SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // SQLite turns on foreign keys per connection. Without this step, the ON DELETE CASCADE
        // rules on folders would not fire for this connection.
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys = ON;";
        command.ExecuteNonQuery();
        return connection;
    }

    public void Initialize()
    {
        AppPaths.EnsureCreated();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // WAL journal mode is stored in the database file, so it lasts beyond this connection.
        // With foreign keys on, deleting a folder also deletes its subfolders and the favorites it
        // holds. A null parent_id or folder_id means the row has no containing folder. Timestamps
        // are stored as TEXT.
        command.CommandText = """
PRAGMA journal_mode = WAL;

CREATE TABLE IF NOT EXISTS favorite_folders (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    parent_id INTEGER NULL REFERENCES favorite_folders(id) ON DELETE CASCADE,
    sort_order INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS favorites (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    title TEXT NOT NULL,
    url TEXT NOT NULL,
    folder_id INTEGER NULL REFERENCES favorite_folders(id) ON DELETE CASCADE,
    sort_order INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_favorites_folder ON favorites(folder_id, sort_order);
CREATE INDEX IF NOT EXISTS idx_favorite_folders_parent ON favorite_folders(parent_id, sort_order);

CREATE TABLE IF NOT EXISTS history (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    title TEXT NOT NULL,
    url TEXT NOT NULL,
    engine INTEGER NOT NULL,
    visited_at TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_history_visited ON history(visited_at DESC);
CREATE INDEX IF NOT EXISTS idx_history_url ON history(url);

CREATE TABLE IF NOT EXISTS downloads (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    file_name TEXT NOT NULL,
    url TEXT NOT NULL,
    file_path TEXT NOT NULL,
    engine INTEGER NOT NULL,
    status INTEGER NOT NULL,
    bytes_received INTEGER NOT NULL DEFAULT 0,
    total_bytes INTEGER NOT NULL DEFAULT 0,
    started_at TEXT NOT NULL,
    completed_at TEXT NULL
);

CREATE INDEX IF NOT EXISTS idx_downloads_started ON downloads(started_at DESC);
""";
        command.ExecuteNonQuery();
    }
}
