/*
 * Stand-in for Volo.Abp.Emailing's module. The mail sender and its settings are registered by
 * convention; the module brings in settings.
 */
using Volo.Abp.Modularity;
using Volo.Abp.Settings;

namespace Volo.Abp.Emailing;

[DependsOn(typeof(AbpSettingsModule))]
public class AbpEmailingModule : AbpModule
{
}
