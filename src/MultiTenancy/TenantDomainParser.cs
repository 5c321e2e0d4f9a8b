/*
 * Normalises a request host into the form tenant domains are looked up by: trimmed, lower case,
 * without port and trailing dot.
 */
namespace RenraTia.MultiTenancy;

public static class TenantDomainParser
{
    /// <summary>"School.Example.com:8080" gives "school.example.com"; null or blank gives "".</summary>
    public static string NormalizeHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return string.Empty;
        }

        var normalized = host.Trim().ToLowerInvariant();
        var colon = normalized.LastIndexOf(':');
        if (colon >= 0 && normalized.IndexOf(':') == colon)
        {
            normalized = normalized.Substring(0, colon);
        }

        return normalized.TrimEnd('.');
    }
}
