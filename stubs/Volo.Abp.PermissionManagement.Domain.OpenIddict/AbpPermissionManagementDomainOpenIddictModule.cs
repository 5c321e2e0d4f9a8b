/*
 * Stand-in for Volo.Abp.PermissionManagement.Domain.OpenIddict's module. Grants are kept by the
 * permission manager and store of Volo.Abp.PermissionManagement, so this module only brings it in.
 */
using Volo.Abp.Modularity;

namespace Volo.Abp.PermissionManagement.OpenIddict;

[DependsOn(typeof(AbpPermissionManagementDomainModule), typeof(Volo.Abp.OpenIddict.AbpOpenIddictDomainModule))]
public class AbpPermissionManagementDomainOpenIddictModule : AbpModule
{
}
