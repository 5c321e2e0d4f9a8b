/*
 * Stand-in for Volo.Abp.Identity's repositories: IIdentityUserRepository and
 * IIdentityRoleRepository over the in-memory store, so they share rows (and the tenant and
 * soft-delete filters) with every IRepository<IdentityUser, Guid> / IRepository<IdentityRole, Guid>.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Volo.Abp.Identity;

public interface IIdentityUserRepository : IRepository<IdentityUser, Guid>
{
    Task<IdentityUser?> FindByNormalizedUserNameAsync(string normalizedUserName, bool includeDetails = true, CancellationToken cancellationToken = default);

    Task<List<OrganizationUnit>> GetOrganizationUnitsAsync(Guid id, bool includeDetails = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// A page of users ordered by <paramref name="sorting"/> (e.g. "userName" or "creationTime desc";
    /// blank: newest first), optionally narrowed by a text filter on user name, email, name and surname.
    /// </summary>
    Task<List<IdentityUser>> GetListAsync(
        string? sorting,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        string? filter = null,
        bool includeDetails = false,
        CancellationToken cancellationToken = default);
}

public interface IIdentityRoleRepository : IRepository<IdentityRole, Guid>
{
    Task<IdentityRole?> FindByNormalizedNameAsync(string normalizedRoleName, bool includeDetails = true, CancellationToken cancellationToken = default);
}

public class IdentityUserRepository : InMemoryRepository<IdentityUser, Guid>, IIdentityUserRepository
{
    public IdentityUserRepository(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    /// <summary>
    /// includeDetails and the cancellation token are ignored here.
    /// </summary>
    public virtual Task<IdentityUser?> FindByNormalizedUserNameAsync(string normalizedUserName, bool includeDetails = true, CancellationToken cancellationToken = default) =>
        Task.FromResult(Filtered().FirstOrDefault(x => x.NormalizedUserName == normalizedUserName));

    public virtual async Task<List<OrganizationUnit>> GetOrganizationUnitsAsync(Guid id, bool includeDetails = false, CancellationToken cancellationToken = default)
    {
        var user = await GetAsync(id, cancellationToken: cancellationToken);
        var unitIds = user.OrganizationUnits.Select(x => x.OrganizationUnitId).ToList();
        var units = ServiceProvider.GetRequiredService<IRepository<OrganizationUnit, Guid>>();
        return await units.GetListAsync(x => unitIds.Contains(x.Id), includeDetails, cancellationToken);
    }

    public virtual Task<List<IdentityUser>> GetListAsync(
        string? sorting,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        string? filter = null,
        bool includeDetails = false,
        CancellationToken cancellationToken = default)
    {
        var query = Filtered().AsQueryable();
        if (!string.IsNullOrWhiteSpace(filter))
        {
            // Phone numbers are not searched here, unlike ABP's user repository filter, which also
            // matches the phone number.
            query = query.Where(x =>
                (x.UserName != null && x.UserName.Contains(filter, StringComparison.OrdinalIgnoreCase)) ||
                (x.Email != null && x.Email.Contains(filter, StringComparison.OrdinalIgnoreCase)) ||
                (x.Name != null && x.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)) ||
                (x.Surname != null && x.Surname.Contains(filter, StringComparison.OrdinalIgnoreCase)));
        }

        query = string.IsNullOrWhiteSpace(sorting)
            ? query.OrderByDescending(x => x.CreationTime)
            : query.OrderBy(sorting);

        // includeDetails and the cancellation token are ignored here as well.
        return Task.FromResult(query.Skip(skipCount).Take(maxResultCount).ToList());
    }
}

public class IdentityRoleRepository : InMemoryRepository<IdentityRole, Guid>, IIdentityRoleRepository
{
    public IdentityRoleRepository(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    public virtual Task<IdentityRole?> FindByNormalizedNameAsync(string normalizedRoleName, bool includeDetails = true, CancellationToken cancellationToken = default) =>
        Task.FromResult(Filtered().FirstOrDefault(x => x.NormalizedName == normalizedRoleName));
}
