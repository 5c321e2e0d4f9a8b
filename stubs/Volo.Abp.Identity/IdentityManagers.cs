/*
 * Stand-in for Volo.Abp.Identity's IdentityUserManager and IdentityRoleManager: Microsoft's
 * UserManager/RoleManager over the in-memory stores (password rules, hashing, validation and
 * normalisation are Microsoft's own), plus the organization-unit membership the domain code adds.
 * The password rules are the Abp.Identity.Password.* settings, which take the place of the
 * configured IdentityOptions' password rules.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Settings;

namespace Volo.Abp.Identity;

public class IdentityUserManager : UserManager<IdentityUser>
{
    protected IIdentityUserRepository UserRepository { get; }
    protected IRepository<OrganizationUnit, Guid> OrganizationUnitRepository { get; }
    protected ISettingProvider SettingProvider { get; }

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
        IRepository<OrganizationUnit, Guid> organizationUnitRepository,
        ISettingProvider settingProvider)
        : base(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger)
    {
        UserRepository = userRepository;
        OrganizationUnitRepository = organizationUnitRepository;
        SettingProvider = settingProvider;
    }

    /// <summary>Creates the user with the password rules the settings give (tenant, global, default).</summary>
    public override async Task<IdentityResult> CreateAsync(IdentityUser user, string password)
    {
        // Settings reach the options only through this override, and only the password rules.
        // ABP's options factory also applies the lockout and sign-in settings to every manager.
        Options = new IdentityOptions
        {
            ClaimsIdentity = Options.ClaimsIdentity,
            User = Options.User,
            Lockout = Options.Lockout,
            SignIn = Options.SignIn,
            Tokens = Options.Tokens,
            Stores = Options.Stores,
            Password = new PasswordOptions
            {
                RequiredLength = int.Parse(await SettingProvider.GetOrNullAsync("Abp.Identity.Password.RequiredLength")),
                RequiredUniqueChars = int.Parse(await SettingProvider.GetOrNullAsync("Abp.Identity.Password.RequiredUniqueChars")),
                RequireNonAlphanumeric = bool.Parse(await SettingProvider.GetOrNullAsync("Abp.Identity.Password.RequireNonAlphanumeric")),
                RequireLowercase = bool.Parse(await SettingProvider.GetOrNullAsync("Abp.Identity.Password.RequireLowercase")),
                RequireUppercase = bool.Parse(await SettingProvider.GetOrNullAsync("Abp.Identity.Password.RequireUppercase")),
                RequireDigit = bool.Parse(await SettingProvider.GetOrNullAsync("Abp.Identity.Password.RequireDigit"))
            }
        };
        return await base.CreateAsync(user, password);
    }

    /// <summary>Adds the user to the unit (both must exist in the current tenant); no-op when already a member.</summary>
    public virtual async Task AddToOrganizationUnitAsync(Guid userId, Guid ouId)
    {
        // No membership limit is checked here. ABP's manager rejects the addition when it would
        // exceed the Abp.Identity.OrganizationUnit.MaxUserMembershipCount setting.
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

/// <summary>
/// Static roles are not guarded here. ABP's role manager refuses to rename or delete a role whose
/// IsStatic is true.
/// </summary>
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
