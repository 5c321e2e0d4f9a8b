/*
 * Stand-in for Volo.Abp.TenantManagement.Domain's module: the tenant repository and the name
 * normalizer (Microsoft's upper-invariant one, shared with identity); TenantManager and TenantStore
 * register themselves by convention.
 */
using System;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp.Domain;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;

namespace Volo.Abp.TenantManagement;

[DependsOn(typeof(AbpDddDomainModule))]
public class AbpTenantManagementDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.TryAddScoped<ILookupNormalizer, UpperInvariantLookupNormalizer>();
        context.Services.AddTransient<TenantRepository>();
        context.Services.AddTransient<ITenantRepository>(sp => sp.GetRequiredService<TenantRepository>());
        context.Services.AddTransient<IRepository<Tenant, Guid>>(sp => sp.GetRequiredService<TenantRepository>());
    }
}
