/*
 * The start's module: the domain module plus the host's choice of languages, so the program and
 * the tests build the same application.
 */
using Volo.Abp.Localization;
using Volo.Abp.Modularity;

namespace RenraTia.Host;

[DependsOn(typeof(RenraTiaDomainModule))]
public class RenraTiaHostModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpLocalizationOptions>(options =>
        {
            options.Languages.Add(new LanguageInfo("zh-Hans", "zh-Hans", "简体中文"));
            options.Languages.Add(new LanguageInfo("en", "en", "English"));
        });
    }
}
