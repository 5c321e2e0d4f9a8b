/*
 * The shared part of the domain layer: registers the RenraTia localization resource, with Chinese
 * as its default culture.
 */
using RenraTia.Localization;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;

namespace RenraTia;

[DependsOn(typeof(AbpLocalizationModule))]
public class RenraTiaDomainSharedModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpLocalizationOptions>(options =>
        {
            options.Resources.Add<RenraTiaResource>("zh-Hans");
        });
    }
}
