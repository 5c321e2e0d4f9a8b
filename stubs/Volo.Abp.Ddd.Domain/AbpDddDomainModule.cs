/*
 * Stand-in for Volo.Abp.Ddd.Domain's module: registers the in-memory repositories for every entity,
 * gives domain services their LazyServiceProvider when they are created (the property injection
 * that ABP's Autofac integration would do) and lists the data seed contributors for IDataSeeder.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Modularity;

namespace Volo.Abp.Domain;

public class AbpDddDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        foreach (var contract in new[]
                 {
                     typeof(IRepository<>), typeof(IReadOnlyRepository<>), typeof(IBasicRepository<>),
                     typeof(IReadOnlyBasicRepository<>)
                 })
        {
            context.Services.AddTransient(contract, typeof(InMemoryRepository<>));
        }

        foreach (var contract in new[]
                 {
                     typeof(IRepository<,>), typeof(IReadOnlyRepository<,>), typeof(IBasicRepository<,>)
                 })
        {
            context.Services.AddTransient(contract, typeof(InMemoryRepository<,>));
        }

        context.Services.AddTransient(typeof(IDataFilter<>), typeof(DataFilter<>));
        context.Services.AddTransient<IAbpLazyServiceProvider, AbpLazyServiceProvider>();
    }

    public override void PostConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        for (var i = 0; i < services.Count; i++)
        {
            var descriptor = services[i];
            if (descriptor.IsKeyedService || descriptor.ImplementationType == null ||
                !typeof(DomainService).IsAssignableFrom(descriptor.ImplementationType))
            {
                continue;
            }

            var implementationType = descriptor.ImplementationType;
            services[i] = new ServiceDescriptor(descriptor.ServiceType, provider =>
            {
                var service = (DomainService)ActivatorUtilities.CreateInstance(provider, implementationType);
                service.LazyServiceProvider = provider.GetRequiredService<IAbpLazyServiceProvider>();
                return service;
            }, descriptor.Lifetime);
        }

        var contributors = services
            .Where(x => x.ImplementationType != null && x.ServiceType == x.ImplementationType &&
                        typeof(IDataSeedContributor).IsAssignableFrom(x.ImplementationType))
            .Select(x => x.ImplementationType!)
            .Distinct()
            .ToList();
        services.Configure<AbpDataSeedOptions>(options => options.Contributors.AddRange(contributors));
    }
}
