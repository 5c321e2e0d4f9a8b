/*
 * Stand-in for Volo.Abp.TenantManagement.Domain's tenant aggregate and its repository
 * (ITenantRepository over the in-memory store; tenants live on the host side).
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;

namespace Volo.Abp.TenantManagement;

/// <summary>
/// Unlike ABP's tenant, this one has no connection strings.
/// </summary>
public class Tenant : FullAuditedAggregateRoot<Guid>
{
    public const int MaxNameLength = 64;

    public virtual string Name { get; protected set; }
    public virtual string NormalizedName { get; protected set; }

    protected Tenant()
    {
    }

    protected internal Tenant(Guid id, string name, string normalizedName) : base(id)
    {
        SetName(name);
        SetNormalizedName(normalizedName);
    }

    protected internal virtual void SetName(string name)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), MaxNameLength);
    }

    protected internal virtual void SetNormalizedName(string normalizedName)
    {
        NormalizedName = Check.NotNullOrWhiteSpace(normalizedName, nameof(normalizedName), MaxNameLength);
    }

    public override string ToString() => $"{base.ToString()}, Name = {Name}";
}

public interface ITenantRepository : IRepository<Tenant, Guid>
{
    Task<Tenant?> FindByNameAsync(string normalizedName, bool includeDetails = true, CancellationToken cancellationToken = default);
}

public class TenantRepository : InMemoryRepository<Tenant, Guid>, ITenantRepository
{
    public TenantRepository(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    /// <summary>
    /// includeDetails is ignored here; in ABP it loads the tenant's connection strings.
    /// </summary>
    public virtual Task<Tenant?> FindByNameAsync(string normalizedName, bool includeDetails = true, CancellationToken cancellationToken = default) =>
        Task.FromResult(Filtered().FirstOrDefault(x => x.NormalizedName == normalizedName));
}
