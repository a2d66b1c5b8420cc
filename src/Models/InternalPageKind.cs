/*
 * Lists the built-in pages; Settings is zero, so it is the default.
 */
namespace JalviNex.Models;

public enum InternalPageKind
{
    Settings,
    Favorites,
    History,
    Downloads,
    Privacy,
    Compatibility,
    About
}
