/*
 * Holds one user's visibility setting within a tenant: the scope type, which defaults to All, and
 * an optional anchor department. DataScopeResolver reads the first record for a user. When
 * DepartmentId is null, it anchors on the user's first organization unit instead.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform;

/// <summary>
/// 用户数据权限配置 - 每个用户一条，定义其可见数据范围
/// </summary>
public class UserDataScope : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    public Guid UserId { get; set; }

    /// <summary>
    /// 数据范围类型
    /// </summary>
    public DataScopeType Scope { get; set; } = DataScopeType.All;

    /// <summary>
    /// 所属部门Id
    /// </summary>
    public Guid? DepartmentId { get; set; }

    protected UserDataScope() { }

    public UserDataScope(Guid id, Guid userId, DataScopeType scope, Guid? departmentId = null)
        : base(id)
    {
        UserId = userId;
        Scope = scope;
        DepartmentId = departmentId;
    }
}
