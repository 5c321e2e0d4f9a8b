/*
 * Tenant database and domain constants: the database-name rules (legalising a requested name into a
 * PostgreSQL identifier and checking the result), the tenant entry types and the tenant database
 * statuses.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RenraTia.MultiTenancy;

public static class TenantDomainConsts
{
    /// <summary>PostgreSQL's identifier limit (NAMEDATALEN - 1).</summary>
    public const int MaxDatabaseNameLength = 63;

    private static readonly Regex DatabaseNamePattern = new("^[a-z_][a-z0-9_]*$");

    /// <summary>Lower-cases and trims the name and turns every character outside [a-z0-9_] into "_"; null gives "".</summary>
    public static string LegalizeDatabaseName(string? databaseName)
    {
        var name = (databaseName ?? string.Empty).Trim().ToLowerInvariant();
        var builder = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            builder.Append(c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' ? c : '_');
        }

        return builder.ToString();
    }

    /// <summary>A lower-case identifier of 1 to 63 characters that does not start with a digit.</summary>
    public static bool IsValidDatabaseName(string? databaseName)
    {
        return !string.IsNullOrEmpty(databaseName)
               && databaseName.Length <= MaxDatabaseNameLength
               && DatabaseNamePattern.IsMatch(databaseName);
    }
}

/// <summary>How a tenant domain is reached.</summary>
public enum TenantEntryType
{
    /// <summary>A subdomain of the platform domain (the tenant's slug).</summary>
    PlatformSubdomain = 1,

    /// <summary>A domain the tenant owns.</summary>
    OwnDomain = 2
}

/// <summary>Provisioning state of a tenant database record.</summary>
public enum TenantDatabaseStatus
{
    Pending = 0,
    Provisioning = 1,
    Ready = 2,
    Failed = 3
}

/// <summary>Where a tenant's data lives, as decided by <see cref="TenantProfileModeResolver"/>.</summary>
public enum TenantDeploymentMode
{
    /// <summary>In the shared platform database (no ready database of its own).</summary>
    Shared = 0,

    /// <summary>In its own database on the host's database server.</summary>
    Isolated = 1,

    /// <summary>In its own database on another server.</summary>
    Dedicated = 2
}
