/*
 * Turns what was typed into the address box into the address to open: a full http, https or file
 * address as it is, blank text as the start page, something that looks like a host with http://
 * in front, and anything else as a search with the chosen engine.
 */
using System.Text.RegularExpressions;
using JalviNex.Models;

namespace JalviNex.Services;

public static partial class UrlNormalizer
{
    public static string NormalizeInput(string input, SearchEngineKind engine)
    {
        var text = input.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return AppPaths.StartPageUri;
        }

        if (Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFile))
        {
            return text;
        }

        // Example: "example.com/a", "localhost:8080" and "oa.school.edu.cn" get a scheme; "hello world"
        // and "hello" are searched.
        if (HostLike().IsMatch(text))
        {
            return "http://" + text;
        }

        return string.Format(SearchEngineCatalog.Get(engine).UrlTemplate, Uri.EscapeDataString(text));
    }

    [GeneratedRegex(@"^(localhost|[^\s/:?#]+\.[^\s/:?#.]+)(:\d+)?([/?#]\S*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex HostLike();
}
