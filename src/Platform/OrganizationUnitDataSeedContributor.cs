/*
 * Seeds a default organization-unit tree for one tenant: one root unit with two child units under
 * it. It then adds a few existing users to the first child unit. SeedAsync switches into the
 * tenant from the seed context and skips all work if that tenant already has any unit. CreateAsync
 * builds each unit with a generated id, and its returned id becomes the parent of the child units.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform;

/// <summary>
/// Initial organizational hierarchy:
/// 总部 ─┬─ 教学部
///       └─ 招生部
/// </summary>
public class OrganizationUnitDataSeedContributor : IDataSeedContributor, ITransientDependency
{
    private const string RootName = "总部";
    private const string TeachingName = "教学部";
    private const string AdmissionName = "招生部";

    /// <summary>
    /// Upper limit on users added to the teaching unit; fewer are added when fewer users qualify.
    /// </summary>
    private const int MaxSeededMembers = 3;

    private readonly IRepository<OrganizationUnit, Guid> _ouRepository;
    private readonly OrganizationUnitManager _ouManager;
    private readonly IIdentityUserRepository _userRepository;
    private readonly IdentityUserManager _userManager;
    private readonly ICurrentTenant _currentTenant;
    private readonly IGuidGenerator _guidGenerator;

    public OrganizationUnitDataSeedContributor(
        IRepository<OrganizationUnit, Guid> ouRepository,
        OrganizationUnitManager ouManager,
        IIdentityUserRepository userRepository,
        IdentityUserManager userManager,
        ICurrentTenant currentTenant,
        IGuidGenerator guidGenerator)
    {
        _ouRepository = ouRepository;
        _ouManager = ouManager;
        _userRepository = userRepository;
        _userManager = userManager;
        _currentTenant = currentTenant;
        _guidGenerator = guidGenerator;
    }

    public async Task SeedAsync(DataSeedContext context)
    {
        // The host context carries no tenant id, so only tenant seeding builds the tree.
        if (context.TenantId == null)
        {
            return;
        }

        // Queries inside this block are scoped to the given tenant until the scope is disposed.
        using (_currentTenant.Change(context.TenantId))
        {
            // Any existing unit in the tenant, even one not made here, skips all seeding, so
            // repeated runs add nothing.
            if (await _ouRepository.AnyAsync())
            {
                return;
            }

            OrganizationUnit root = await CreateAsync(RootName, null, context.TenantId);
            OrganizationUnit teaching = await CreateAsync(TeachingName, root.Id, context.TenantId);
            await CreateAsync(AdmissionName, root.Id, context.TenantId);

            // Only the first 50 users by user name are read, and "admin" is excluded by name
            // alone, in any letter case: for admin, alice, bob, carol and dave, the members are
            // alice, bob and carol.
            var candidates = (await _userRepository.GetListAsync(
                    sorting: "userName",
                    maxResultCount: 50,
                    skipCount: 0,
                    includeDetails: false))
                .Where(x => !string.Equals(x.UserName, "admin", StringComparison.OrdinalIgnoreCase))
                .Take(MaxSeededMembers)
                .ToList();

            foreach (var user in candidates)
            {
                await _userManager.AddToOrganizationUnitAsync(user.Id, teaching.Id);
            }
        }
    }

    /// <summary>
    /// The unit is returned so its generated Id can serve as the parent of later units.
    /// </summary>
    private async Task<OrganizationUnit> CreateAsync(string displayName, Guid? parentId, Guid? tenantId)
    {
        var unit = new OrganizationUnit(_guidGenerator.Create(), displayName, parentId, tenantId);

        await _ouManager.CreateAsync(unit);
        await _ouRepository.InsertAsync(unit, autoSave: true);

        return unit;
    }
}
