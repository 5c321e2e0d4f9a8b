/*
 * Stand-in for Volo.Abp.MultiTenancy: the tenant marker, the ambient current tenant (switched with
 * Change and kept per async flow), the multi-tenancy options and the tenant store.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.MultiTenancy;

public interface IMultiTenant
{
    Guid? TenantId { get; }
}

public interface ICurrentTenant
{
    bool IsAvailable { get; }
    Guid? Id { get; }
    string? Name { get; }
    IDisposable Change(Guid? id, string? name = null);
}

public class CurrentTenant : ICurrentTenant, ISingletonDependency
{
    private static readonly AsyncLocal<(Guid? Id, string? Name)> Current = new();

    public bool IsAvailable => Id.HasValue;
    public Guid? Id => Current.Value.Id;
    public string? Name => Current.Value.Name;

    public IDisposable Change(Guid? id, string? name = null)
    {
        var previous = Current.Value;
        Current.Value = (id, name);
        return new DisposeAction(() => Current.Value = previous);
    }
}

public class AbpMultiTenancyOptions
{
    public bool IsEnabled { get; set; }
}

public class TenantConfiguration
{
    public Guid Id { get; set; }
    public string Name { get; set; } = default!;
    public bool IsActive { get; set; } = true;
}

public interface ITenantStore
{
    Task<TenantConfiguration?> FindAsync(Guid id);
    Task<TenantConfiguration?> FindAsync(string name);
}
