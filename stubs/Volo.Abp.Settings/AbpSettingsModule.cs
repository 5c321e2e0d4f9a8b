/*
 * Stand-in for Volo.Abp.Settings' module: once every module has registered its services, lists
 * every concrete SettingDefinitionProvider in the container in AbpSettingOptions.DefinitionProviders,
 * in registration order with the stand-ins' own (framework) providers first, as ABP's framework
 * modules come before the application's.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.Security;

namespace Volo.Abp.Settings;

[DependsOn(typeof(AbpLocalizationModule), typeof(AbpSecurityModule))]
public class AbpSettingsModule : AbpModule
{
    public override void PostConfigureServices(ServiceConfigurationContext context)
    {
        var frameworkAssembly = typeof(SettingDefinitionProvider).Assembly;
        var providers = context.Services
            .Where(x => !x.IsKeyedService && x.ImplementationType != null && !x.ImplementationType.IsAbstract &&
                        typeof(ISettingDefinitionProvider).IsAssignableFrom(x.ImplementationType))
            .Select(x => x.ImplementationType!)
            .Distinct()
            .OrderBy(x => x.Assembly == frameworkAssembly ? 0 : 1)
            .ToList();

        context.Services.Configure<AbpSettingOptions>(options =>
        {
            foreach (var provider in providers)
            {
                if (!options.DefinitionProviders.Contains(provider))
                {
                    options.DefinitionProviders.Add(provider);
                }
            }
        });
    }
}
