/*
 * Stand-in for Volo.Abp.Authorization's module: lists the built-in value providers (user, then
 * role) in AbpPermissionOptions, so a module configured later can insert its own ahead of them.
 */
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Modularity;

namespace Volo.Abp.Authorization;

public class AbpAuthorizationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpPermissionOptions>(options =>
        {
            options.ValueProviders.Add<UserPermissionValueProvider>();
            options.ValueProviders.Add<RolePermissionValueProvider>();
        });
    }
}
