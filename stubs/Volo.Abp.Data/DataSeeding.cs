/*
 * Stand-in for Volo.Abp.Data's seeding: a DataSeedContext and a seeder that runs every registered
 * IDataSeedContributor, in registration order, for that context in its own scope and unit of work
 * (the real seeder's SeedAsync is a [UnitOfWork] method, so contributors find a current one).
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Volo.Abp.Data;

public class DataSeedContext
{
    public Guid? TenantId { get; set; }
    public Dictionary<string, object?> Properties { get; } = new();

    public DataSeedContext(Guid? tenantId = null)
    {
        TenantId = tenantId;
    }

    public object? this[string name]
    {
        get => Properties.TryGetValue(name, out var value) ? value : null;
        set => Properties[name] = value;
    }

    public DataSeedContext WithProperty(string key, object? value)
    {
        Properties[key] = value;
        return this;
    }
}

public interface IDataSeedContributor
{
    Task SeedAsync(DataSeedContext context);
}

public interface IDataSeeder
{
    Task SeedAsync(DataSeedContext context);
}

public class AbpDataSeedOptions
{
    public List<Type> Contributors { get; } = new();
}

public class DataSeeder : IDataSeeder, ITransientDependency
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Microsoft.Extensions.Options.IOptions<AbpDataSeedOptions> _options;

    public DataSeeder(IServiceScopeFactory scopeFactory, Microsoft.Extensions.Options.IOptions<AbpDataSeedOptions> options)
    {
        _scopeFactory = scopeFactory;
        _options = options;
    }

    /// <summary>
    /// ABP's seeder can run each contributor in a unit of work of its own when a context property
    /// asks for it, but this stub reads no such property and runs every contributor in the one unit
    /// of work begun here.
    /// </summary>
    public async Task SeedAsync(DataSeedContext context)
    {
        using var scope = _scopeFactory.CreateScope();
        using var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin();
        using (scope.ServiceProvider.GetRequiredService<ICurrentTenant>().Change(context.TenantId))
        {
            foreach (var type in _options.Value.Contributors)
            {
                var contributor = (IDataSeedContributor)scope.ServiceProvider.GetRequiredService(type);
                await contributor.SeedAsync(context);
            }
        }

        await unitOfWork.CompleteAsync();
    }
}
