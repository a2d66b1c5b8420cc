/*
 * Points the program's data folders at a fresh temporary folder before anything reads AppPaths,
 * and builds the services as App does. The tests share that one folder, so they run one at a
 * time and each starts from empty tables and no settings file.
 */
using System.IO;
using System.Runtime.CompilerServices;
using JalviNex.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalviNex.Tests;

internal static class TestServices
{
    [ModuleInitializer]
    internal static void UseTemporaryProfile()
    {
        // GetFolderPath gives an empty path for a folder that does not exist, so both are made.
        var root = Path.Combine(Path.GetTempPath(), "jalvinex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "data"));
        Environment.SetEnvironmentVariable("HOME", root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
    }

    /// <summary>
    /// Empties the tables and removes the settings file, then starts the services as App does.
    /// </summary>
    public static BrowserServices StartFresh()
    {
        var database = new BrowserDatabase(AppPaths.DatabaseFile);
        database.Initialize();
        Execute(database, "DELETE FROM favorites; DELETE FROM favorite_folders; DELETE FROM history; DELETE FROM downloads;");
        File.Delete(AppPaths.SettingsFile);
        return Start();
    }

    public static BrowserServices Start()
    {
        var settingsService = new SettingsService();
        settingsService.Load();
        var services = new BrowserServices(settingsService, new ChromiumEnvironmentService());
        services.Initialize();
        return services;
    }

    public static long Scalar(BrowserDatabase database, string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
    }

    public static void Execute(BrowserDatabase database, string sql, params (string Name, object Value)[] parameters)
    {
        Scalar(database, sql, parameters);
    }
}
