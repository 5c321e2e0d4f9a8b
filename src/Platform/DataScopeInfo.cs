/*
 * Carries the resolved visibility for one user: who the user is, the scope type, and, for the
 * Department and Custom scopes, the organization unit ids the user may see. When nothing else is
 * set, the scope is All with no ids.
 */
using System;
using System.Collections.Generic;

namespace RenraTia.Platform;

/// <summary>
/// 当前用户的数据范围解析结果。
/// </summary>
public class DataScopeInfo
{
    public Guid? UserId { get; init; }

    public DataScopeType Scope { get; init; } = DataScopeType.All;

    /// <summary>Scope=Department/Custom 时可访问的组织单元 Id 集合。</summary>
    public IReadOnlyList<Guid> DepartmentIds { get; init; } = Array.Empty<Guid>();

    /// <summary>是否全部数据。</summary>
    public bool IsAll => Scope == DataScopeType.All;
}
