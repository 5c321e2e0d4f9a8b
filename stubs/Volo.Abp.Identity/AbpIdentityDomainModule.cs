/*
 * Stand-in for Volo.Abp.Identity.Domain's module: registers Microsoft's identity core (options,
 * password hasher, validators, upper-invariant normalizer, error describer) with the in-memory
 * stores, IdentityUserManager/IdentityRoleManager and the identity repositories.
 * OrganizationUnitManager registers itself as a domain service.
 */
using System;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;

namespace Volo.Abp.Identity;

[DependsOn(typeof(AbpDddDomainModule))]
public class AbpIdentityDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        services.AddMetrics();
        services
            .AddIdentityCore<IdentityUser>()
            .AddRoles<IdentityRole>()
            .AddUserStore<IdentityUserStore>()
            .AddRoleStore<IdentityRoleStore>()
            .AddUserManager<IdentityUserManager>()
            .AddRoleManager<IdentityRoleManager>();

        services.AddTransient<IdentityUserRepository>();
        services.AddTransient<IIdentityUserRepository>(sp => sp.GetRequiredService<IdentityUserRepository>());
        services.AddTransient<IRepository<IdentityUser, Guid>>(sp => sp.GetRequiredService<IdentityUserRepository>());
        services.AddTransient<IdentityRoleRepository>();
        services.AddTransient<IIdentityRoleRepository>(sp => sp.GetRequiredService<IdentityRoleRepository>());
        services.AddTransient<IRepository<IdentityRole, Guid>>(sp => sp.GetRequiredService<IdentityRoleRepository>());
    }
}
