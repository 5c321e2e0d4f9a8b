/*
 * Resolves the current user's data visibility into a DataScopeInfo. It reads the user's
 * UserDataScope record, picks an anchor organization unit, and for the Department scope widens
 * that anchor to every unit below it by matching code prefixes. ApplyDataScope in
 * DataScopeQueryableExtensions consumes the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.Users;

namespace RenraTia.Platform;

/// <summary>
/// 数据权限解析器：将用户数据范围策略落地为可直接用于列表的组织单元集合。
/// </summary>
public class DataScopeResolver : IDataScopeResolver, ITransientDependency
{
    private readonly ICurrentUser _currentUser;
    private readonly IRepository<UserDataScope, Guid> _scopeRepository;
    private readonly IIdentityUserRepository _userRepository;
    private readonly IRepository<OrganizationUnit, Guid> _ouRepository;

    public DataScopeResolver(
        ICurrentUser currentUser,
        IRepository<UserDataScope, Guid> scopeRepository,
        IIdentityUserRepository userRepository,
        IRepository<OrganizationUnit, Guid> ouRepository)
    {
        _currentUser = currentUser;
        _scopeRepository = scopeRepository;
        _userRepository = userRepository;
        _ouRepository = ouRepository;
    }

    public async Task<DataScopeInfo> ResolveAsync()
    {
        // Anonymous callers get the Self scope with no UserId.
        if (!_currentUser.IsAuthenticated || _currentUser.Id == null)
        {
            return new DataScopeInfo { Scope = DataScopeType.Self };
        }

        var userId = _currentUser.Id.Value;
        // If several records exist for the user, the first one wins; if none exist, the next
        // branch returns All.
        var scope = (await _scopeRepository.GetListAsync(x => x.UserId == userId)).FirstOrDefault();
        if (scope == null)
        {
            // 未配置 → 默认所有数据
            return new DataScopeInfo { UserId = userId, Scope = DataScopeType.All };
        }

        if (scope.Scope == DataScopeType.All)
        {
            return new DataScopeInfo { UserId = userId, Scope = DataScopeType.All };
        }

        // 按组织单元取可访问部门集合
        var departmentIds = new List<Guid>();

        // The anchor is the configured DepartmentId, or else the user's first organization unit.
        // If neither exists, departmentIds stays empty, and ApplyDataScope then filters by creator
        // only.
        var anchorDeptId = scope.DepartmentId
                           ?? (await _userRepository.GetOrganizationUnitsAsync(userId)).FirstOrDefault()?.Id;

        if (anchorDeptId != null)
        {
            var anchor = await _ouRepository.FindAsync(anchorDeptId.Value);
            if (anchor != null)
            {
                departmentIds.Add(anchor.Id);
                // Only the Department scope adds descendant units; Custom keeps just the anchor
                // unit.
                if (scope.Scope == DataScopeType.Department)
                {
                    // 本部门及下级：Code 前缀匹配后代（Code 形如 000003.000005）
                    var prefix = anchor.Code;
                    // For example, anchor code 00003 matches 00003.00005 and 00003.00005.00001.
                    // The anchor itself is excluded by id because it was already added.
                    var children = await _ouRepository.GetListAsync(x =>
                        x.Code != null && x.Code.StartsWith(prefix) && x.Id != anchor.Id);
                    departmentIds.AddRange(children.Select(x => x.Id));
                }
            }
        }

        return new DataScopeInfo
        {
            UserId = userId,
            Scope = scope.Scope,
            DepartmentIds = departmentIds
        };
    }
}
