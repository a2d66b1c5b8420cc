/*
 * Chooses startup behaviour; NewTab is zero, so it is the default.
 */
namespace JalviNex.Models;

public enum StartupBehavior
{
    NewTab,
    HomePage,
    RestoreLastSession
}
