/*
 * Stand-in for Volo.Abp.Identity's IdentityUserManager and IdentityRoleManager: Microsoft's
 * UserManager/RoleManager over the in-memory stores (password rules, hashing, validation and
 * normalisation are Microsoft's own), plus the organization-unit membership the domain code adds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Domain.Repositories;

namespace Volo.Abp.Identity;

public class IdentityUserManager : UserManager<IdentityUser>
{
    protected IIdentityUserRepository UserRepository { get; }
    protected IRepository<OrganizationUnit, Guid> OrganizationUnitRepository { get; }

    public IdentityUserManager(
        IUserStore<IdentityUser> store,
        IOptions<IdentityOptions> optionsAccessor,
        IPasswordHasher<IdentityUser> passwordHasher,
        IEnumerable<IUserValidator<IdentityUser>> userValidators,
        IEnumerable<IPasswordValidator<IdentityUser>> passwordValidators,
        ILookupNormalizer keyNormalizer,
        IdentityErrorDescriber errors,
        IServiceProvider services,
        ILogger<IdentityUserManager> logger,
        IIdentityUserRepository userRepository,
        IRepository<OrganizationUnit, Guid> organizationUnitRepository)
        : base(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger)
    {
        UserRepository = userRepository;
        OrganizationUnitRepository = organizationUnitRepository;
    }

    /// <summary>Adds the user to the unit (both must exist in the current tenant); no-op when already a member.</summary>
    public virtual async Task AddToOrganizationUnitAsync(Guid userId, Guid ouId)
    {
        var user = await UserRepository.GetAsync(userId);
        var organizationUnit = await OrganizationUnitRepository.GetAsync(ouId);
        if (user.IsInOrganizationUnit(organizationUnit.Id))
        {
            return;
        }

        user.AddOrganizationUnit(organizationUnit.Id);
        await UserRepository.UpdateAsync(user, autoSave: true);
    }

    public virtual async Task RemoveFromOrganizationUnitAsync(Guid userId, Guid ouId)
    {
        var user = await UserRepository.GetAsync(userId);
        if (!user.IsInOrganizationUnit(ouId))
        {
            return;
        }

        user.RemoveOrganizationUnit(ouId);
        await UserRepository.UpdateAsync(user, autoSave: true);
    }
}

public class IdentityRoleManager : RoleManager<IdentityRole>
{
    public IdentityRoleManager(
        IRoleStore<IdentityRole> store,
        IEnumerable<IRoleValidator<IdentityRole>> roleValidators,
        ILookupNormalizer keyNormalizer,
        IdentityErrorDescriber errors,
        ILogger<IdentityRoleManager> logger)
        : base(store, roleValidators, keyNormalizer, errors, logger)
    {
    }
}
