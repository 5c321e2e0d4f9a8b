/*
 * Starts the application once for all tests, the way the start does (same host module,
 * configuration and seeding), and gives tests its services, scoped to a tenant when they ask.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.Host;
using Volo.Abp;
using Volo.Abp.MultiTenancy;
using Xunit;

namespace RenraTia.Tests;

public class RenraTiaFixture : IAsyncLifetime
{
    public IAbpApplicationWithInternalServiceProvider Application { get; private set; } = default!;

    public IServiceProvider Services => Application.ServiceProvider;

    public static Dictionary<string, string?> Overrides { get; } = new();

    public async Task InitializeAsync()
    {
        Application = await RenraTiaHost.StartAsync(RenraTiaHost.BuildConfiguration(AppContext.BaseDirectory, Overrides));
        await RenraTiaHost.SeedAsync(Services);
    }

    public async Task DisposeAsync()
    {
        await Application.ShutdownAsync();
        Application.Dispose();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Switches the current tenant until the result is disposed.</summary>
    public IDisposable Tenant(Guid? tenantId) => Get<ICurrentTenant>().Change(tenantId);
}

[CollectionDefinition(Name)]
public class AppCollection : ICollectionFixture<RenraTiaFixture>
{
    public const string Name = "application";
}
