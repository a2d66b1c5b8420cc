/*
 * Loads AppSettings from the settings JSON file into Settings and writes it back. Enums are stored
 * as their names. Save replaces the file through a temporary copy and then raises Changed unless
 * told not to.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalviNex.Models;

namespace JalviNex.Services;

public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public AppSettings Settings { get; private set; } = new();

    public event EventHandler? Changed;

    public void Load()
    {
        AppPaths.EnsureCreated();
        if (!File.Exists(AppPaths.SettingsFile))
        {
            // With no file yet, Load returns defaults whose home page is the built-in start page.
            Settings = new AppSettings
            {
                HomePageUrl = AppPaths.StartPageUri
            };
            return;
        }

        try
        {
            var json = File.ReadAllText(AppPaths.SettingsFile);
            Settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
            // Blank compatibility domains are dropped, and duplicates that differ only in case are
            // removed, keeping the first spelling.
            Settings.CompatibilityDomains = Settings.CompatibilityDomains
                .Where(domain => !string.IsNullOrWhiteSpace(domain))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            Settings.LastSession ??= new List<SessionTab>();
        }
        catch
        {
            // If the file can't be read or parsed, Load falls back to defaults.
            Settings = new AppSettings();
        }

        // A blank home page, or one that points to any local start.html file, is reset to the
        // current built-in start page address.
        if (string.IsNullOrWhiteSpace(Settings.HomePageUrl) || IsBuiltInStartPage(Settings.HomePageUrl))
        {
            Settings.HomePageUrl = AppPaths.StartPageUri;
        }
    }

    private static bool IsBuiltInStartPage(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               uri.IsFile &&
               string.Equals(
                   Path.GetFileName(uri.LocalPath),
                   "start.html",
                   StringComparison.OrdinalIgnoreCase);
    }

    public void Save(bool notify = true)
    {
        AppPaths.EnsureCreated();
        var tempPath = AppPaths.SettingsFile + ".tmp";
        var json = JsonSerializer.Serialize(Settings, JsonOptions);
        File.WriteAllText(tempPath, json);
        // The temporary file replaces the old one, so the settings file is never left half-written
        // by this method.
        File.Move(tempPath, AppPaths.SettingsFile, overwrite: true);
        if (notify)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
