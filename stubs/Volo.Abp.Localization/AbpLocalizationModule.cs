/*
 * Stand-in for Volo.Abp.Localization's module: makes AbpStringLocalizerFactory the string localizer
 * factory, so IStringLocalizer<TResource> and ILocalizableString read the resources' contributors.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Volo.Abp.Modularity;

namespace Volo.Abp.Localization;

public class AbpLocalizationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.Replace(ServiceDescriptor.Singleton<IStringLocalizerFactory, AbpStringLocalizerFactory>());
        context.Services.TryAdd(ServiceDescriptor.Transient(typeof(IStringLocalizer<>), typeof(StringLocalizer<>)));
    }
}
