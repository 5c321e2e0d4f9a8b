/*
 * Turns a DataScopeInfo into a Where clause on any IQueryable. It builds expression trees from the
 * property selectors the caller supplies, so a LINQ provider can still translate the query.
 * ApplyDataScope picks the filter for the scope. BuildDepartmentFilter and BuildCreatorFilter
 * build the two predicates, and CombineOr joins them after binding both to one parameter.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace RenraTia.Platform;

/// <summary>
/// 数据权限 Queryable 扩展：根据用户数据范围策略，
/// 在 IQueryable 上追加对应的部门过滤表达式。
///
/// 用法（示例）：
/// <code>
/// var scope = await _dataScopeResolver.ResolveAsync();
/// var list = await _repo.GetQueryableAsync()
///     .ApplyDataScope(scope,
///         x => x.DepartmentId,
///         x => x.CreatorId)
///     .ToListAsync();
/// </code>
/// </summary>
public static class DataScopeQueryableExtensions
{
    /// <summary>
    /// 在 IQueryable 上追加数据权限过滤条件。
    /// </summary>
    /// <typeparam name="T">实体类型（需有 DepartmentId 和 CreatorId 属性）</typeparam>
    /// <param name="query">原始查询</param>
    /// <param name="scope">当前用户的数据范围</param>
    /// <param name="departmentSelector">部门 Id 属性选择器（如 x => x.DepartmentId）</param>
    /// <param name="creatorSelector">创建人 Id 属性选择器（如 x => x.CreatorId）</param>
    public static IQueryable<T> ApplyDataScope<T>(
        this IQueryable<T> query,
        DataScopeInfo scope,
        Expression<Func<T, Guid?>> departmentSelector,
        Expression<Func<T, Guid?>> creatorSelector)
    {
        // All leaves the query unchanged. For Department or Custom with ids, a row is visible if
        // its department is in the set or the user created it. With no ids, only the creator match
        // applies. Any other scope, such as Self, also filters by creator only.
        return scope.Scope switch
        {
            DataScopeType.All => query,

            DataScopeType.Department or DataScopeType.Custom =>
                scope.DepartmentIds.Count == 0
                    ? query.Where(BuildCreatorFilter(creatorSelector, scope.UserId))
                    : query.Where(CombineOr(
                            BuildDepartmentFilter(departmentSelector, scope.DepartmentIds),
                            BuildCreatorFilter(creatorSelector, scope.UserId))),

            _ => query.Where(BuildCreatorFilter(creatorSelector, scope.UserId))
        };
    }

    // 构建 x => x.DepartmentId == deptId || x.DepartmentId == deptId2 || ...
    private static Expression<Func<T, bool>> BuildDepartmentFilter<T>(
        Expression<Func<T, Guid?>> selector, System.Collections.Generic.IReadOnlyList<Guid> ids)
    {
        var nullableBody = selector.Body; // Expression<Func<T, Guid?>> — Body 直接就是 Guid?
        // Each id becomes a constant typed as Guid?, so Equal compares the same type as the
        // selector body.
        var constants = ids
            .Select(id => Expression.Constant((Guid?)id, typeof(Guid?)))
            .ToList();

        Expression? combined = null;
        // For ids [a, b] the loop builds (x.DepartmentId == a) || (x.DepartmentId == b). combined
        // is non-null only because ApplyDataScope calls this method with at least one id.
        foreach (var c in constants)
        {
            var equal = Expression.Equal(nullableBody, c);
            combined = combined == null ? equal : Expression.OrElse(combined, equal);
        }

        return Expression.Lambda<Func<T, bool>>(combined!, selector.Parameters);
    }

    // 构建 x => x.CreatorId == currentUserId
    private static Expression<Func<T, bool>> BuildCreatorFilter<T>(
        Expression<Func<T, Guid?>> selector, Guid? userId)
    {
        // Convert keeps both sides of the comparison typed as Guid?.
        var nullable = Expression.Convert(selector.Body, typeof(Guid?));
        var userIdConst = Expression.Constant(userId, typeof(Guid?));
        var equal = Expression.Equal(nullable, userIdConst);
        return Expression.Lambda<Func<T, bool>>(equal, selector.Parameters);
    }

    // 将两个谓词用 OR 组合：左 || 右
    // 右侧表达式的参数替换为左侧参数，保证同一参数对象
    private static Expression<Func<T, bool>> CombineOr<T>(
        Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
    {
        // The two lambdas come from different selectors, and each has its own ParameterExpression.
        // Without the rewrite, the right body would refer to a parameter the new lambda does not
        // declare, and building or translating the query would fail.
        var param = left.Parameters[0];
        var rightBody = new ParameterReplacer(right.Parameters[0], param).Visit(right.Body);
        return Expression.Lambda<Func<T, bool>>(
            Expression.OrElse(left.Body, rightBody), param);
    }

    private sealed class ParameterReplacer : ExpressionVisitor
    {
        private readonly ParameterExpression _from;
        private readonly ParameterExpression _to;
        public ParameterReplacer(ParameterExpression from, ParameterExpression to)
        {
            _from = from;
            _to = to;
        }
        /// <summary>
        /// Only the exact parameter object passed as the source is swapped; every other parameter
        /// passes through unchanged.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node)
            => node == _from ? _to : base.VisitParameter(node);
    }
}
