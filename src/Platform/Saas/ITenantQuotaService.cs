/*
 * Reads a tenant's quota snapshot and guards the addition of users, textbooks and storage bytes,
 * each for an optional tenant id.
 */
using System;
using System.Threading.Tasks;

namespace RenraTia.Platform.Saas
{
    public interface ITenantQuotaService
    {
        Task<TenantQuotaSnapshot> GetSnapshotAsync(Guid? tenantId, bool useCurrentTenant = true);

        Task EnsureCanAddUserAsync(Guid? tenantId = null);

        Task EnsureCanAddTextbookAsync(Guid? tenantId = null);

        Task EnsureStorageAvailableAsync(long additionalBytes, Guid? tenantId = null);
    }
}
