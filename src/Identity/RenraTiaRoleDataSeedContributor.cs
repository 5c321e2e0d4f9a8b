/*
 * Seeds each tenant's static roles and their permissions whenever ABP data seeding runs for that
 * tenant, and skips host seeding. For every name in RenraTiaRoles.TenantStaticRoles, it finds the
 * role by normalized name or creates it as static and public, then grants the role's default
 * permissions. Rerunning adds missing roles and grants without creating second roles. Grants are
 * only ever set, never revoked, so permissions dropped from the lists remain on existing roles.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.PermissionManagement;
using static Microsoft.AspNetCore.Identity.AbpIdentityResultExtensions;

namespace RenraTia.Identity;

/// <summary>
/// 在每个租户库初始化当前教育培训场景需要的静态角色，并保持权限幂等。
/// ABP 数据种子贡献者可被重复执行，因此这里必须按角色名查询而不是每次新建。
/// </summary>
public class RenraTiaRoleDataSeedContributor : IDataSeedContributor, ITransientDependency
{
    private readonly IdentityRoleManager _roleManager;
    private readonly IIdentityRoleRepository _roleRepository;
    private readonly IPermissionManager _permissionManager;
    private readonly ICurrentTenant _currentTenant;
    private readonly IGuidGenerator _guidGenerator;

    public RenraTiaRoleDataSeedContributor(
        IdentityRoleManager roleManager,
        IIdentityRoleRepository roleRepository,
        IPermissionManager permissionManager,
        ICurrentTenant currentTenant,
        IGuidGenerator guidGenerator)
    {
        _roleManager = roleManager;
        _roleRepository = roleRepository;
        _permissionManager = permissionManager;
        _currentTenant = currentTenant;
        _guidGenerator = guidGenerator;
    }

    public async Task SeedAsync(DataSeedContext context)
    {
        // A null TenantId means host seeding, and returning here keeps these roles out of the
        // host.
        if (!context.TenantId.HasValue)
        {
            return;
        }

        // Makes the lookup, creation and permission writes apply to this tenant until the block
        // ends.
        using (_currentTenant.Change(context.TenantId))
        {
            foreach (var roleName in RenraTiaRoles.TenantStaticRoles)
            {
                // Matches on the normalized name Identity itself stores, so a difference only in
                // letter case does not create a second role.
                var role = await _roleRepository.FindByNormalizedNameAsync(
                    _roleManager.NormalizeKey(roleName));
                if (role == null)
                {
                    role = new IdentityRole(_guidGenerator.Create(), roleName, context.TenantId)
                    {
                        IsStatic = true,
                        IsPublic = true
                    };

                    (await _roleManager.CreateAsync(role)).CheckErrors();
                }

                // The earlier return guarantees context.TenantId.HasValue is true here, so only
                // the tenant-side permission sets are ever granted.
                await GrantAsync(role.Name, GetDefaultPermissions(roleName, context.TenantId.HasValue));
            }
        }
    }

    private async Task GrantAsync(string roleName, IEnumerable<string> permissionNames)
    {
        foreach (var permissionName in permissionNames)
        {
            // Each permission is granted to the role by name, one call at a time.
            await _permissionManager.SetForRoleAsync(roleName, permissionName, true);
        }
    }

    private static IEnumerable<string> GetDefaultPermissions(string roleName, bool isTenantSide)
    {
        // Catalogue permissions shared by instructors and campus admins.
        var basicPermissions = new[]
        {
            "RenraTia.Subjects",
            "RenraTia.PublishingHouses",
            "RenraTia.Textbooks",
            "RenraTia.Volumes",
            "RenraTia.Units",
            "RenraTia.SysDictTypes",
            "RenraTia.SysDictDatas"
        };

        // Arms are tried top to bottom, and role names must match exactly, including case. For
        // example, a tenant-side "student" gets portal access plus textbooks, volumes and units.
        // Any unlisted role gets nothing.
        return roleName switch
        {
            "instructor" when !isTenantSide =>
                basicPermissions,
            "instructor" =>
                basicPermissions.Concat(
                [
                    "RenraTia.InstructorPortal.Access",
                    "RenraTia.Attendances",
                    "RenraTia.Attendances.Submit",
                    "RenraTia.LessonReviews"
                ]),
            "student" when isTenantSide =>
            [
                "RenraTia.StudentPortal.Access",
                "RenraTia.Textbooks",
                "RenraTia.Volumes",
                "RenraTia.Units"
            ],
            "student" =>
            [
                "RenraTia.Textbooks",
                "RenraTia.Volumes",
                "RenraTia.Units"
            ],
            "campus-admin" when !isTenantSide =>
                basicPermissions,
            "campus-admin" =>
                basicPermissions.Concat(
                [
                    "RenraTia.InstructorPortal.Access",
                    "RenraTia.StudentPortal.Access",
                    "RenraTia.Positions",
                    "RenraTia.FileManager",
                    "RenraTia.DataScopes"
                ]),
            _ => []
        };
    }
}
