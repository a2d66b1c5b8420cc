/*
 * Events raised by the internal pages: a page asks its tab to open an address, or the page host
 * switches to another section.
 */
namespace JalviNex.Models;

public sealed class InternalNavigationRequestedEventArgs(string url) : EventArgs
{
    public string Url { get; } = url;
}

public sealed class InternalPageChangedEventArgs(InternalPageKind page) : EventArgs
{
    public InternalPageKind Page { get; } = page;
}
