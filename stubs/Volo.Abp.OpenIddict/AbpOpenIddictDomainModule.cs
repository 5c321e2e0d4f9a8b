/*
 * Stand-in for Volo.Abp.OpenIddict.Domain's module: the application and scope repositories
 * (AbpApplicationManager and AbpOpenIddictScopeManager register themselves by convention).
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;
using Volo.Abp.OpenIddict.Applications;
using Volo.Abp.OpenIddict.Scopes;

namespace Volo.Abp.OpenIddict;

[DependsOn(typeof(AbpDddDomainModule))]
public class AbpOpenIddictDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        // Registers in-memory repositories. ABP's domain module registers no repository
        // implementations and leaves them to its Entity Framework Core or MongoDB modules.
        services.AddTransient<OpenIddictApplicationRepository>();
        services.AddTransient<IOpenIddictApplicationRepository>(sp => sp.GetRequiredService<OpenIddictApplicationRepository>());
        services.AddTransient<IRepository<OpenIddictApplication, Guid>>(sp => sp.GetRequiredService<OpenIddictApplicationRepository>());
        services.AddTransient<OpenIddictScopeRepository>();
        services.AddTransient<IOpenIddictScopeRepository>(sp => sp.GetRequiredService<OpenIddictScopeRepository>());
        services.AddTransient<IRepository<OpenIddictScope, Guid>>(sp => sp.GetRequiredService<OpenIddictScopeRepository>());
    }
}
