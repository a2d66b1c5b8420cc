/*
 * Chooses what a new tab shows; StartPage is zero, the default value.
 */
namespace JalviNex.Models;

public enum NewTabBehavior
{
    StartPage,
    HomePage
}
