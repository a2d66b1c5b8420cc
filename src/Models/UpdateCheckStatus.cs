/*
 * Outcome of an update check; the default (zero) is Available, not Latest.
 */
namespace JalviNex.Models;

public enum UpdateCheckStatus
{
    Available,
    Latest,
    Error
}
