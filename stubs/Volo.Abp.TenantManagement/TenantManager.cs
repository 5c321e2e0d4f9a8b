/*
 * Stand-in for Volo.Abp.TenantManagement.Domain's TenantManager: builds a tenant with its
 * normalised name and refuses a name another tenant already has. Like the organization-unit
 * manager it does not insert: the caller inserts the returned tenant with ITenantRepository.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Volo.Abp.Domain.Services;

namespace Volo.Abp.TenantManagement;

public interface ITenantManager
{
    Task<Tenant> CreateAsync(string name);
    Task ChangeNameAsync(Tenant tenant, string name);
}

public class TenantManager : DomainService, ITenantManager
{
    protected ITenantRepository TenantRepository { get; }
    protected ILookupNormalizer LookupNormalizer { get; }

    public TenantManager(ITenantRepository tenantRepository, ILookupNormalizer lookupNormalizer)
    {
        TenantRepository = tenantRepository;
        LookupNormalizer = lookupNormalizer;
    }

    public virtual async Task<Tenant> CreateAsync(string name)
    {
        Check.NotNullOrWhiteSpace(name, nameof(name));
        var normalizedName = LookupNormalizer.NormalizeName(name.Trim());
        await ValidateNameAsync(normalizedName);
        return new Tenant(GuidGenerator.Create(), name.Trim(), normalizedName);
    }

    /// <summary>
    /// This stub only renames the tenant and publishes no event, unlike ABP's TenantManager, which
    /// publishes a local TenantChangedEvent before it renames the tenant.
    /// </summary>
    public virtual async Task ChangeNameAsync(Tenant tenant, string name)
    {
        Check.NotNull(tenant, nameof(tenant));
        Check.NotNullOrWhiteSpace(name, nameof(name));
        var normalizedName = LookupNormalizer.NormalizeName(name.Trim());
        await ValidateNameAsync(normalizedName, tenant.Id);
        tenant.SetName(name.Trim());
        tenant.SetNormalizedName(normalizedName);
    }

    protected virtual async Task ValidateNameAsync(string normalizedName, Guid? expectedId = null)
    {
        var existing = await TenantRepository.FindByNameAsync(normalizedName);
        if (existing != null && existing.Id != expectedId)
        {
            throw new BusinessException("Volo.Abp.TenantManagement:DuplicateTenantName")
                .WithData("Name", normalizedName);
        }
    }
}
