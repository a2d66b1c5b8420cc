/*
 * The install's lasting GUID; FirstLaunch is true only in the run that created it.
 */
namespace JalviNex.Models;

public sealed class InstallationIdentity
{
    public string Uuid { get; init; } = string.Empty;
    public bool FirstLaunch { get; init; }
    public DateTime CreatedAt { get; init; }
}
