/*
 * Does the host's part for the domain module: builds and initializes the ABP application from a
 * configuration, creates the configured tenants that are missing, runs the data seeders for the
 * host and then for each tenant, and reports how many rows each entity type holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;

namespace RenraTia.Host;

public static class RenraTiaHost
{
    public static IConfiguration BuildConfiguration(string basePath, IDictionary<string, string?>? overrides = null)
    {
        return new ConfigurationBuilder()
            .SetBasePath(basePath)
            .AddJsonFile("appsettings.json", optional: false)
            .AddInMemoryCollection(overrides ?? new Dictionary<string, string?>())
            .Build();
    }

    public static async Task<IAbpApplicationWithInternalServiceProvider> StartAsync(IConfiguration configuration)
    {
        var application = await AbpApplicationFactory.CreateAsync<RenraTiaHostModule>(options =>
        {
            options.Services.ReplaceConfiguration(configuration);
            options.Services.AddLogging(logging => logging
                .AddConfiguration(configuration.GetSection("Logging"))
                .AddSimpleConsole(console => console.SingleLine = true));
        });
        await application.InitializeAsync();
        return application;
    }

    /// <summary>Creates the tenants named under Tenants that don't exist yet.</summary>
    public static async Task<List<Tenant>> EnsureTenantsAsync(IServiceProvider serviceProvider)
    {
        using var scope = serviceProvider.CreateScope();
        var configuration = scope.ServiceProvider.GetRequiredService<IConfiguration>();
        var tenantManager = scope.ServiceProvider.GetRequiredService<TenantManager>();
        var tenantRepository = scope.ServiceProvider.GetRequiredService<ITenantRepository>();
        foreach (var name in configuration.GetSection("Tenants").Get<string[]>() ?? Array.Empty<string>())
        {
            if (await tenantRepository.FindByNameAsync(name.ToUpperInvariant()) == null)
            {
                await tenantRepository.InsertAsync(await tenantManager.CreateAsync(name), autoSave: true);
            }
        }

        return await tenantRepository.GetListAsync();
    }

    /// <summary>Runs every data seed contributor for the host, then for each tenant.</summary>
    public static async Task SeedAsync(IServiceProvider serviceProvider)
    {
        var tenants = await EnsureTenantsAsync(serviceProvider);
        var seeder = serviceProvider.GetRequiredService<IDataSeeder>();
        var currentTenant = serviceProvider.GetRequiredService<ICurrentTenant>();
        await seeder.SeedAsync(new DataSeedContext());
        foreach (var tenant in tenants)
        {
            using (currentTenant.Change(tenant.Id, tenant.Name))
            {
                await seeder.SeedAsync(new DataSeedContext(tenant.Id));
            }
        }
    }

    public static IReadOnlyDictionary<Type, int> CountRows(IServiceProvider serviceProvider) =>
        serviceProvider.GetRequiredService<InMemoryDataStore>().CountRows();
}
