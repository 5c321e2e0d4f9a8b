/*
 * Makes teaching content read-only inside tenants by joining ABP's permission checking as a value
 * provider. When the current tenant has an Id, create, edit and delete permissions for subjects,
 * publishers, textbooks, volumes and units are answered with Prohibited. For host context, or for
 * any other permission, the answer is left undecided. The single and batch check paths apply the
 * same rule.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace RenraTia.MultiTenancy;

/// <summary>
/// 租户下"只读教学内容"的权限值提供器：当前处于租户上下文时，
/// 对科目 / 出版社 / 教材 / 册 / 单元的新增、编辑、删除权限显式返回 Prohibited（拒绝）；
/// 其它情况返回 Undefined，交由其它提供器决定。
/// 权限以字符串字面量引用，必须与应用层的权限定义保持一致。
/// </summary>
public class ContentReadOnlyPermissionValueProvider : PermissionValueProvider, ITransientDependency
{
    public const string ProviderName = "ContentReadOnly";

    // ── 只读教学内容 ──
    private static readonly HashSet<string> TenantProhibitedPermissions =
        new HashSet<string>
        {
            // 科目管理
            "RenraTia.Subjects.Create",
            "RenraTia.Subjects.Edit",
            "RenraTia.Subjects.Delete",
            // 出版社管理
            "RenraTia.PublishingHouses.Create",
            "RenraTia.PublishingHouses.Edit",
            "RenraTia.PublishingHouses.Delete",
            // 教材管理
            "RenraTia.Textbooks.Create",
            "RenraTia.Textbooks.Edit",
            "RenraTia.Textbooks.Delete",
            // 教材册管理
            "RenraTia.Volumes.Create",
            "RenraTia.Volumes.Edit",
            "RenraTia.Volumes.Delete",
            // 单元管理
            "RenraTia.Units.Create",
            "RenraTia.Units.Edit",
            "RenraTia.Units.Delete"
        };

    private readonly ICurrentTenant _currentTenant;

    public ContentReadOnlyPermissionValueProvider(
        IPermissionStore permissionStore,
        ICurrentTenant currentTenant)
        : base(permissionStore)
    {
        _currentTenant = currentTenant;
    }

    public override string Name => ProviderName;

    public override Task<PermissionGrantResult> CheckAsync(PermissionValueCheckContext context)
    {
        // Host context has no tenant Id, so the host keeps its normal permissions to edit the
        // central content.
        if (_currentTenant.Id.HasValue &&
            TenantProhibitedPermissions.Contains(context.Permission.Name))
        {
            return Task.FromResult(PermissionGrantResult.Prohibited);
        }

        return Task.FromResult(PermissionGrantResult.Undefined);
    }

    public override Task<MultiplePermissionGrantResult> CheckAsync(PermissionValuesCheckContext context)
    {
        var result = new MultiplePermissionGrantResult();

        if (_currentTenant.Id.HasValue)
        {
            // Only blocked names get an entry in Result; every other permission in the batch gets
            // no answer from this provider.
            foreach (var permission in context.Permissions)
            {
                if (TenantProhibitedPermissions.Contains(permission.Name))
                {
                    result.Result[permission.Name] = PermissionGrantResult.Prohibited;
                }
            }
        }

        return Task.FromResult(result);
    }

}
