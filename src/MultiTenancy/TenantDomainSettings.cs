/*
 * Tenant domain options, bound from the TenantDomain configuration section. A tenant whose name is
 * a valid DNS label and not reserved can be reached under the platform domain by that name (its
 * platform slug).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenraTia.MultiTenancy;

public class TenantDomainSettings
{
    private static readonly Regex SlugPattern = new("^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$", RegexOptions.IgnoreCase);

    /// <summary>Names that can't be a tenant's slug, such as www or admin.</summary>
    public List<string> ReservedSlugs { get; set; } = new();

    public bool IsPlatformSlug(string? tenantName)
    {
        return !string.IsNullOrWhiteSpace(tenantName)
               && SlugPattern.IsMatch(tenantName)
               && !ReservedSlugs.Any(x => string.Equals(x, tenantName, StringComparison.OrdinalIgnoreCase));
    }
}
