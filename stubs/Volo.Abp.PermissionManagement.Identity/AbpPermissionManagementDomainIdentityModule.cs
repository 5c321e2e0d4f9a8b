/*
 * Stand-in for Volo.Abp.PermissionManagement.Domain.Identity's module: the module the domain module
 * depends on to have role and user permissions next to identity. Role grants themselves go through
 * IPermissionManager (Volo.Abp.PermissionManagement's stand-in).
 */
using Volo.Abp.Identity;
using Volo.Abp.Modularity;

namespace Volo.Abp.PermissionManagement.Identity;

[DependsOn(typeof(AbpIdentityDomainModule))]
public class AbpPermissionManagementDomainIdentityModule : AbpModule
{
}
