/*
 * Tenant setup services: generating tenant codes, copying published content into a tenant, finding
 * a tenant from a request host, and managing a tenant's own database. The database work comes as
 * separate steps, each keyed by tenant id: ensure the database exists, migrate it, seed it, and
 * test the connection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.MultiTenancy.Provisioning;

namespace RenraTia.MultiTenancy
{
    public interface ITenantCodeGenerator
    {
        Task<string> GenerateAsync();

        Task<string> GetFormatPreviewAsync();
    }

    public interface ITenantContentSynchronizer
    {
        /// <summary>
        /// A snapshot is taken once for a publish scope and can then be passed to SyncAsync for
        /// each target tenant.
        /// </summary>
        Task<ContentSnapshot> TakeSnapshotAsync(
            ContentPublishScopeType scopeType,
            string? scopeValue,
            CancellationToken cancellationToken = default);

        Task<ContentSyncResult> SyncAsync(
            Guid tenantId,
            ContentSnapshot snapshot,
            CancellationToken cancellationToken = default);
    }

    public interface ITenantDomainLookup
    {
        /// <summary>
        /// The host may be null, and a null result means no tenant domain was found for it.
        /// </summary>
        Task<TenantDomainInfo?> FindByHostAsync(string? host, CancellationToken cancellationToken = default);

        Task InvalidateAsync(string host, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// 租户独立数据库的建库/迁移/种子生命周期管理。
    /// </summary>
    public interface ITenantDatabaseProvisioner
    {
        Task<bool> IsConfiguredAsync(Guid tenantId, CancellationToken cancellationToken = default);

        Task<bool> EnsureDatabaseAsync(Guid tenantId, CancellationToken cancellationToken = default);

        Task<TenantMigrationReportItem> MigrateAsync(Guid tenantId, CancellationToken cancellationToken = default);

        Task SeedAsync(Guid tenantId, CancellationToken cancellationToken = default);

        Task<TenantDatabaseProbeResult> TestConnectionAsync(Guid tenantId, CancellationToken cancellationToken = default);
    }
}
