/*
 * Stand-in for Volo.Abp.PermissionManagement.Domain.OpenIddict's module: the module the domain
 * module depends on to have client permissions next to OpenIddict. Nothing in this code grants a
 * permission to a client, so it adds no service.
 */
using Volo.Abp.Modularity;
using Volo.Abp.OpenIddict;

namespace Volo.Abp.PermissionManagement.OpenIddict;

[DependsOn(typeof(AbpOpenIddictDomainModule))]
public class AbpPermissionManagementDomainOpenIddictModule : AbpModule
{
}
