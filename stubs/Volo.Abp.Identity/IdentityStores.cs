/*
 * Stand-in for Volo.Abp.Identity's user and role stores: Microsoft.Extensions.Identity.Core's store
 * contracts over the in-memory identity repositories, so UserManager/RoleManager (validation,
 * hashing, normalisation) work on the same rows, in the current tenant, as the domain code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Volo.Abp.Data;

namespace Volo.Abp.Identity;

/// <summary>
/// Claims, logins, authentication tokens and two-factor data have no store here, unlike ABP's user
/// store. UserManager therefore reports those features as unsupported, and its calls for them throw
/// NotSupportedException.
/// </summary>
public class IdentityUserStore :
    IUserStore<IdentityUser>,
    IUserPasswordStore<IdentityUser>,
    IUserEmailStore<IdentityUser>,
    IUserRoleStore<IdentityUser>,
    IUserSecurityStampStore<IdentityUser>,
    IUserLockoutStore<IdentityUser>,
    IUserPhoneNumberStore<IdentityUser>,
    IQueryableUserStore<IdentityUser>
{
    protected IIdentityUserRepository UserRepository { get; }
    protected IIdentityRoleRepository RoleRepository { get; }
    protected IdentityErrorDescriber ErrorDescriber { get; }

    public IdentityUserStore(
        IIdentityUserRepository userRepository,
        IIdentityRoleRepository roleRepository,
        IdentityErrorDescriber errorDescriber)
    {
        UserRepository = userRepository;
        RoleRepository = roleRepository;
        ErrorDescriber = errorDescriber;
    }

    public virtual IQueryable<IdentityUser> Users => UserRepository.GetQueryableAsync().GetAwaiter().GetResult();

    public virtual Task<string> GetUserIdAsync(IdentityUser user, CancellationToken cancellationToken) =>
        Task.FromResult(user.Id.ToString());

    public virtual Task<string?> GetUserNameAsync(IdentityUser user, CancellationToken cancellationToken) =>
        Task.FromResult<string?>(user.UserName);

    public virtual Task SetUserNameAsync(IdentityUser user, string? userName, CancellationToken cancellationToken)
    {
        user.UserName = Check.NotNullOrWhiteSpace(userName, nameof(userName));
        return Task.CompletedTask;
    }

    public virtual Task<string?> GetNormalizedUserNameAsync(IdentityUser user, CancellationToken cancellationToken) =>
        Task.FromResult(user.NormalizedUserName);

    public virtual Task SetNormalizedUserNameAsync(IdentityUser user, string? normalizedName, CancellationToken cancellationToken)
    {
        user.NormalizedUserName = normalizedName;
        return Task.CompletedTask;
    }

    public virtual async Task<IdentityResult> CreateAsync(IdentityUser user, CancellationToken cancellationToken)
    {
        await UserRepository.InsertAsync(user, autoSave: true, cancellationToken);
        return IdentityResult.Success;
    }

    public virtual Task<IdentityResult> UpdateAsync(IdentityUser user, CancellationToken cancellationToken) =>
        IdentityStoreSave.RunAsync(() => UserRepository.UpdateAsync(user, autoSave: true, cancellationToken), ErrorDescriber);

    public virtual Task<IdentityResult> DeleteAsync(IdentityUser user, CancellationToken cancellationToken) =>
        IdentityStoreSave.RunAsync(() => UserRepository.DeleteAsync(user, autoSave: true, cancellationToken), ErrorDescriber);

    /// <summary>
    /// A malformed id gives null here; ABP parses it with Guid.Parse, which throws.
    /// </summary>
    public virtual async Task<IdentityUser?> FindByIdAsync(string userId, CancellationToken cancellationToken) =>
        Guid.TryParse(userId, out var id) ? await UserRepository.FindAsync(id, cancellationToken: cancellationToken) : null;

    public virtual Task<IdentityUser?> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken) =>
        UserRepository.FindByNormalizedUserNameAsync(normalizedUserName, cancellationToken: cancellationToken);

    public virtual Task SetPasswordHashAsync(IdentityUser user, string? passwordHash, CancellationToken cancellationToken)
    {
        user.PasswordHash = passwordHash;
        return Task.CompletedTask;
    }

    public virtual Task<string?> GetPasswordHashAsync(IdentityUser user, CancellationToken cancellationToken) =>
        Task.FromResult(user.PasswordHash);

    public virtual Task<bool> HasPasswordAsync(IdentityUser user, CancellationToken cancellationToken) =>
        Task.FromResult(user.PasswordHash != null);

    public virtual Task SetEmailAsync(IdentityUser user, string? email, CancellationToken cancellationToken)
    {
        user.Email = email;
        return Task.CompletedTask;
    }

    public virtual Task<string?> GetEmailAsync(IdentityUser user, CancellationToken cancellationToken) =>
        Task.FromResult(user.Email);

    public virtual Task<bool> GetEmailConfirmedAsync(IdentityUser user, CancellationToken cancellationToken) =>
        Task.FromResult(user.EmailConfirmed);

    public virtual Task SetEmailConfirmedAsync(IdentityUser user, bool confirmed, CancellationToken cancellationToken)
    {
        user.SetEmailConfirmed(confirmed);
        return Task.CompletedTask;
    }

    public virtual async Task<IdentityUser?> FindByEmailAsync(string normalizedEmail, CancellationToken cancellationToken) =>
        (await UserRepository.GetListAsync(x => x.NormalizedEmail == normalizedEmail, cancellationToken: cancellationToken))
        .OrderBy(x => x.CreationTime)
        .FirstOrDefault();

    public virtual Task<string?> GetNormalizedEmailAsync(IdentityUser user, CancellationToken cancellationToken) =>
        Task.FromResult(user.NormalizedEmail);

    public virtual Task SetNormalizedEmailAsync(IdentityUser user, string? normalizedEmail, CancellationToken cancellationToken)
    {
        user.NormalizedEmail = normalizedEmail;
        return Task.CompletedTask;
    }

    /// <summary>Adds the role with this normalized name in the current tenant; a missing role is an error.</summary>
    public virtual async Task AddToRoleAsync(IdentityUser user, string normalizedRoleName, CancellationToken cancellationToken)
    {
        var role = await RoleRepository.FindByNormalizedNameAsync(normalizedRoleName, cancellationToken: cancellationToken)
                   ?? throw new InvalidOperationException($"Role {normalizedRoleName} does not exist.");
        user.AddRole(role.Id);
    }

    public virtual async Task RemoveFromRoleAsync(IdentityUser user, string normalizedRoleName, CancellationToken cancellationToken)
    {
        var role = await RoleRepository.FindByNormalizedNameAsync(normalizedRoleName, cancellationToken: cancellationToken);
        if (role != null)
        {
            user.RemoveRole(role.Id);
        }
    }

    /// <summary>
    /// Only roles assigned directly are named here. ABP's store also returns the roles of the
    /// organization units the user belongs to.
    /// </summary>
    public virtual async Task<IList<string>> GetRolesAsync(IdentityUser user, CancellationToken cancellationToken)
    {
        var roleIds = user.Roles.Select(x => x.RoleId).ToList();
        return (await RoleRepository.GetListAsync(x => roleIds.Contains(x.Id), cancellationToken: cancellationToken))
            .Select(x => x.Name)
            .ToList();
    }

    public virtual async Task<bool> IsInRoleAsync(IdentityUser user, string normalizedRoleName, CancellationToken cancellationToken)
    {
        var role = await RoleRepository.FindByNormalizedNameAsync(normalizedRoleName, cancellationToken: cancellationToken);
        return role != null && user.IsInRole(role.Id);
    }

    public virtual async Task<IList<IdentityUser>> GetUsersInRoleAsync(string normalizedRoleName, CancellationToken cancellationToken)
    {
        var role = await RoleRepository.FindByNormalizedNameAsync(normalizedRoleName, cancellationToken: cancellationToken);
        if (role == null)
        {
            return new List<IdentityUser>();
        }

        return await UserRepository.GetListAsync(x => x.Roles.Any(r => r.RoleId == role.Id), cancellationToken: cancellationToken);
    }

    public virtual Task SetSecurityStampAsync(IdentityUser user, string stamp, CancellationToken cancellationToken)
    {
        user.SecurityStamp = stamp;
        return Task.CompletedTask;
    }

    public virtual Task<string?> GetSecurityStampAsync(IdentityUser user, CancellationToken cancellationToken) =>
        Task.FromResult(user.SecurityStamp);

    public virtual Task<DateTimeOffset?> GetLockoutEndDateAsync(IdentityUser user, CancellationToken cancellationToken) =>
        Task.FromResult(user.LockoutEnd);

    public virtual Task SetLockoutEndDateAsync(IdentityUser user, DateTimeOffset? lockoutEnd, CancellationToken cancellationToken)
    {
        user.LockoutEnd = lockoutEnd;
        return Task.CompletedTask;
    }

    public virtual Task<int> IncrementAccessFailedCountAsync(IdentityUser user, CancellationToken cancellationToken) =>
        Task.FromResult(++user.AccessFailedCount);

    public virtual Task ResetAccessFailedCountAsync(IdentityUser user, CancellationToken cancellationToken)
    {
        user.AccessFailedCount = 0;
        return Task.CompletedTask;
    }

    public virtual Task<int> GetAccessFailedCountAsync(IdentityUser user, CancellationToken cancellationToken) =>
        Task.FromResult(user.AccessFailedCount);

    public virtual Task<bool> GetLockoutEnabledAsync(IdentityUser user, CancellationToken cancellationToken) =>
        Task.FromResult(user.LockoutEnabled);

    public virtual Task SetLockoutEnabledAsync(IdentityUser user, bool enabled, CancellationToken cancellationToken)
    {
        user.LockoutEnabled = enabled;
        return Task.CompletedTask;
    }

    public virtual Task SetPhoneNumberAsync(IdentityUser user, string? phoneNumber, CancellationToken cancellationToken)
    {
        user.SetPhoneNumber(phoneNumber, false);
        return Task.CompletedTask;
    }

    public virtual Task<string?> GetPhoneNumberAsync(IdentityUser user, CancellationToken cancellationToken) =>
        Task.FromResult(user.PhoneNumber);

    public virtual Task<bool> GetPhoneNumberConfirmedAsync(IdentityUser user, CancellationToken cancellationToken) =>
        Task.FromResult(user.PhoneNumberConfirmed);

    public virtual Task SetPhoneNumberConfirmedAsync(IdentityUser user, bool confirmed, CancellationToken cancellationToken)
    {
        user.SetPhoneNumber(user.PhoneNumber, confirmed);
        return Task.CompletedTask;
    }

    public virtual void Dispose()
    {
    }
}

/// <summary>
/// No role-claim store is implemented here, unlike ABP's role store, so RoleManager's claim methods
/// are unsupported.
/// </summary>
public class IdentityRoleStore : IRoleStore<IdentityRole>, IQueryableRoleStore<IdentityRole>
{
    protected IIdentityRoleRepository RoleRepository { get; }
    protected IdentityErrorDescriber ErrorDescriber { get; }

    public IdentityRoleStore(IIdentityRoleRepository roleRepository, IdentityErrorDescriber errorDescriber)
    {
        RoleRepository = roleRepository;
        ErrorDescriber = errorDescriber;
    }

    public virtual IQueryable<IdentityRole> Roles => RoleRepository.GetQueryableAsync().GetAwaiter().GetResult();

    public virtual async Task<IdentityResult> CreateAsync(IdentityRole role, CancellationToken cancellationToken)
    {
        await RoleRepository.InsertAsync(role, autoSave: true, cancellationToken);
        return IdentityResult.Success;
    }

    public virtual Task<IdentityResult> UpdateAsync(IdentityRole role, CancellationToken cancellationToken) =>
        IdentityStoreSave.RunAsync(() => RoleRepository.UpdateAsync(role, autoSave: true, cancellationToken), ErrorDescriber);

    public virtual Task<IdentityResult> DeleteAsync(IdentityRole role, CancellationToken cancellationToken) =>
        IdentityStoreSave.RunAsync(() => RoleRepository.DeleteAsync(role, autoSave: true, cancellationToken), ErrorDescriber);

    public virtual Task<string> GetRoleIdAsync(IdentityRole role, CancellationToken cancellationToken) =>
        Task.FromResult(role.Id.ToString());

    public virtual Task<string?> GetRoleNameAsync(IdentityRole role, CancellationToken cancellationToken) =>
        Task.FromResult<string?>(role.Name);

    public virtual Task SetRoleNameAsync(IdentityRole role, string? roleName, CancellationToken cancellationToken)
    {
        role.ChangeName(roleName!);
        return Task.CompletedTask;
    }

    public virtual Task<string?> GetNormalizedRoleNameAsync(IdentityRole role, CancellationToken cancellationToken) =>
        Task.FromResult(role.NormalizedName);

    public virtual Task SetNormalizedRoleNameAsync(IdentityRole role, string? normalizedName, CancellationToken cancellationToken)
    {
        role.NormalizedName = normalizedName;
        return Task.CompletedTask;
    }

    /// <summary>
    /// As in the user store, a malformed id gives null here, where ABP's Guid.Parse throws.
    /// </summary>
    public virtual async Task<IdentityRole?> FindByIdAsync(string roleId, CancellationToken cancellationToken) =>
        Guid.TryParse(roleId, out var id) ? await RoleRepository.FindAsync(id, cancellationToken: cancellationToken) : null;

    public virtual Task<IdentityRole?> FindByNameAsync(string normalizedRoleName, CancellationToken cancellationToken) =>
        RoleRepository.FindByNormalizedNameAsync(normalizedRoleName, cancellationToken: cancellationToken);

    public virtual void Dispose()
    {
    }
}

/// <summary>Runs a store write; a stale concurrency stamp becomes Identity's ConcurrencyFailure.</summary>
internal static class IdentityStoreSave
{
    /// <summary>
    /// ABP's stores log the concurrency exception as a warning before reporting the failure;
    /// nothing is logged here.
    /// </summary>
    public static async Task<IdentityResult> RunAsync(Func<Task> save, IdentityErrorDescriber errorDescriber)
    {
        try
        {
            await save();
        }
        catch (AbpDbConcurrencyException)
        {
            return IdentityResult.Failed(errorDescriber.ConcurrencyFailure());
        }

        return IdentityResult.Success;
    }
}
