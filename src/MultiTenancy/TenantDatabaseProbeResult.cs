/*
 * Holds the outcome of checking one tenant's database, which a caller fills in after probing the
 * server and the tenant's own migration history.
 */
namespace RenraTia.MultiTenancy;

/// <summary>
/// One tenant database's live probe report: whether the probe succeeded,
/// how long it took, the server version, whether the tenant's database
/// exists and the last migration applied to it.
/// </summary>
public class TenantDatabaseProbeResult
{
    public bool Success { get; set; }

    /// <summary>
    /// Error is not initialized, so it is null unless the probe sets it.
    /// </summary>
    public string Error { get; set; }

    /// <summary>Time spent probing this tenant's database, in milliseconds.</summary>
    public long ElapsedMilliseconds { get; set; }

    /// <summary>Server version the connection reported (if reachable).</summary>
    public string ServerVersion { get; set; }

    /// <summary>
    /// Whether this tenant's own database exists on the server. A database
    /// that does not exist yet is a different state than a server that is
    /// unreachable.
    /// </summary>
    public bool DatabaseExists { get; set; }

    /// <summary>
    /// The newest migration recorded in this tenant database's own migration
    /// history; null when the history is missing or empty.
    /// </summary>
    public string LastAppliedMigration { get; set; }
}
