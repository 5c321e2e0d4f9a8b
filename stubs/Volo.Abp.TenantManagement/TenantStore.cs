/*
 * Stand-in for Volo.Abp.TenantManagement.Domain's TenantStore: the ITenantStore the multi-tenancy
 * code asks, answered from the tenant repository (by id, or by name normalised the same way the
 * tenant manager normalises it).
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.TenantManagement;

public class TenantStore : ITenantStore, ITransientDependency
{
    protected ITenantRepository TenantRepository { get; }
    protected ILookupNormalizer LookupNormalizer { get; }

    public TenantStore(ITenantRepository tenantRepository, ILookupNormalizer lookupNormalizer)
    {
        TenantRepository = tenantRepository;
        LookupNormalizer = lookupNormalizer;
    }

    public virtual async Task<TenantConfiguration?> FindAsync(Guid id) =>
        ToConfiguration(await TenantRepository.FindAsync(id));

    public virtual async Task<TenantConfiguration?> FindAsync(string name) =>
        ToConfiguration(await TenantRepository.FindByNameAsync(LookupNormalizer.NormalizeName(name.Trim())));

    protected virtual TenantConfiguration? ToConfiguration(Tenant? tenant) =>
        tenant == null ? null : new TenantConfiguration { Id = tenant.Id, Name = tenant.Name, IsActive = true };
}
