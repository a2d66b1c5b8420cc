/*
 * Gives the install a GUID that lasts across runs. On the first call it reads the GUID from the
 * installation file, or creates one and writes it there, then keeps it in memory for the rest of
 * the process. FirstLaunch is true only when this run generated the GUID.
 */
using System.IO;
using System.Text.Json;
using JalviNex.Models;

namespace JalviNex.Services;

public sealed class InstallationIdentityService
{
    private InstallationIdentity? _identity;

    public InstallationIdentity GetOrCreate()
    {
        // Each later call returns a fresh copy, so a caller that edits the result cannot change
        // the cached identity.
        if (_identity is not null)
        {
            return new InstallationIdentity
            {
                Uuid = _identity.Uuid,
                FirstLaunch = _identity.FirstLaunch,
                CreatedAt = _identity.CreatedAt
            };
        }

        AppPaths.EnsureCreated();
        if (File.Exists(AppPaths.InstallationFile))
        {
            try
            {
                var json = File.ReadAllText(AppPaths.InstallationFile);
                var stored = JsonSerializer.Deserialize<StoredInstallationIdentity>(json);
                // A file that can't be parsed, or that holds no usable GUID, falls through to
                // creating a new identity. A read that fails, as on a locked file, throws instead,
                // so the stored identity is not overwritten.
                if (stored is not null &&
                    Guid.TryParse(stored.Uuid, out var existing) &&
                    existing != Guid.Empty)
                {
                    _identity = new InstallationIdentity
                    {
                        Uuid = existing.ToString(),
                        FirstLaunch = false,
                        CreatedAt = stored.CreatedAt == default ? DateTime.Now : stored.CreatedAt
                    };
                    return _identity;
                }
            }
            catch (Exception exception) when (exception is not IOException)
            {
            }
        }

        var uuid = Guid.NewGuid().ToString();
        var createdAt = DateTime.Now;
        try
        {
            var newJson = JsonSerializer.Serialize(new StoredInstallationIdentity
            {
                Uuid = uuid,
                CreatedAt = createdAt
            }, new JsonSerializerOptions { WriteIndented = true });
            // The JSON is written to a temporary file and moved over the real one, so a partial
            // write never replaces a good file. If the write fails, the new identity is still
            // returned but exists only in memory for this process.
            var tempPath = AppPaths.InstallationFile + ".tmp";
            File.WriteAllText(tempPath, newJson);
            File.Move(tempPath, AppPaths.InstallationFile, overwrite: true);
        }
        catch
        {
        }

        _identity = new InstallationIdentity
        {
            Uuid = uuid,
            FirstLaunch = true,
            CreatedAt = createdAt
        };
        return _identity;
    }

    private sealed class StoredInstallationIdentity
    {
        public string Uuid { get; set; } = string.Empty;

        public DateTime CreatedAt { get; set; }
    }
}
