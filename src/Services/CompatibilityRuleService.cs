using JalviNex.Models;

namespace JalviNex.Services;

public static class CompatibilityRuleService
{
    public static bool IsCompatibilityUrl(AppSettings settings, string? url)
    {
        if (!TryGetHost(url, out var host))
        {
            return false;
        }

        // An empty domain list, or a URL with no host, gives false.
        return settings.CompatibilityDomains.Any(domain => MatchesHost(host, domain));
    }

    /// <summary>
    /// Returns false only when the input has no usable host. If the entry is already present
    /// (compared case-insensitively), it returns true without adding a duplicate. normalizedDomain
    /// is set in both cases and is empty on failure.
    /// </summary>
    public static bool AddDomain(AppSettings settings, string? input, out string normalizedDomain)
    {
        normalizedDomain = NormalizeDomain(input);
        if (string.IsNullOrWhiteSpace(normalizedDomain))
        {
            return false;
        }

        var candidate = normalizedDomain;
        if (settings.CompatibilityDomains.Any(domain =>
                string.Equals(domain, candidate, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        settings.CompatibilityDomains.Add(candidate);
        // Keeps the list in case-insensitive alphabetical order after each addition.
        settings.CompatibilityDomains.Sort(StringComparer.OrdinalIgnoreCase);
        return true;
    }

    public static bool RemoveDomain(AppSettings settings, string? domain)
    {
        // The argument is compared as given, not normalized, so it must match a stored entry apart
        // from case.
        return settings.CompatibilityDomains.RemoveAll(item =>
            string.Equals(item, domain, StringComparison.OrdinalIgnoreCase)) > 0;
    }

    public static string NormalizeDomain(string? input)
    {
        var value = input?.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (!value.Contains("://", StringComparison.Ordinal))
        {
            value = "https://" + value;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
        {
            return string.Empty;
        }

        var domain = uri.Host.TrimEnd('.').ToLowerInvariant();
        if (domain.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            domain = domain[4..];
        }

        return domain;
    }

    public static string? GetHost(string? url)
    {
        return TryGetHost(url, out var host) ? host : null;
    }

    private static bool MatchesHost(string host, string domain)
    {
        var normalizedDomain = domain.Trim().TrimEnd('.').ToLowerInvariant();
        if (normalizedDomain.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            normalizedDomain = normalizedDomain[4..];
        }

        // Example: domain example.com matches example.com, and it matches mail.example.com through
        // the leading dot, but it does not match badexample.com.
        return string.Equals(host, normalizedDomain, StringComparison.OrdinalIgnoreCase)
            || host.EndsWith("." + normalizedDomain, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryGetHost(string? url, out string host)
    {
        host = string.Empty;
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }

        // The trailing dot of a fully qualified host is dropped so the host compares equal to the
        // listed domains.
        host = uri.Host.TrimEnd('.').ToLowerInvariant();
        return true;
    }
}
