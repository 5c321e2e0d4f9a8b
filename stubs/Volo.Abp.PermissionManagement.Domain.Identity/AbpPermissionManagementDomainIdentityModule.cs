/*
 * Stand-in for Volo.Abp.PermissionManagement.Domain.Identity's module. Grants are kept by the
 * permission manager and store of Volo.Abp.PermissionManagement, so this module only brings it in.
 */
using Volo.Abp.Modularity;

namespace Volo.Abp.PermissionManagement.Identity;

[DependsOn(typeof(AbpPermissionManagementDomainModule), typeof(Volo.Abp.Identity.AbpIdentityDomainModule))]
public class AbpPermissionManagementDomainIdentityModule : AbpModule
{
}
