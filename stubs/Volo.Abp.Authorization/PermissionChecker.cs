/*
 * Stand-in for Volo.Abp.Authorization's permission checker and its built-in value providers. The
 * checker asks every provider in AbpPermissionOptions.ValueProviders order: a Prohibited answer
 * ends the check as not granted, a Granted answer holds unless a later provider prohibits, and with
 * no answer the permission is not granted. The role provider ("R") asks the store for each role
 * claim of the principal; the user provider ("U") for the principal's user id, or the current
 * user's when no principal is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Users;

namespace Volo.Abp.Authorization.Permissions;

/// <summary>
/// Answers whether one permission name, or a set of names, is granted by resolving each configured
/// value provider from the container on every call and merging their answers; no grant state is
/// kept between calls.
/// </summary>
public interface IPermissionChecker
{
    Task<bool> IsGrantedAsync(string name);

    Task<bool> IsGrantedAsync(ClaimsPrincipal? claimsPrincipal, string name);

    Task<MultiplePermissionGrantResult> IsGrantedAsync(string[] names);

    Task<MultiplePermissionGrantResult> IsGrantedAsync(ClaimsPrincipal? claimsPrincipal, string[] names);
}

public class PermissionChecker : IPermissionChecker, ITransientDependency
{
    private readonly IServiceProvider _serviceProvider;
    private readonly AbpPermissionOptions _options;

    public PermissionChecker(IServiceProvider serviceProvider, IOptions<AbpPermissionOptions> options)
    {
        _serviceProvider = serviceProvider;
        _options = options.Value;
    }

    /// <summary>
    /// ABP passes the current principal from its principal accessor here, but this stub passes
    /// null, so the role provider finds no roles and only a grant to the current user's id can
    /// count.
    /// </summary>
    public Task<bool> IsGrantedAsync(string name) => IsGrantedAsync(null, name);

    public async Task<bool> IsGrantedAsync(ClaimsPrincipal? claimsPrincipal, string name)
    {
        Check.NotNull(name, nameof(name));
        // Any name is accepted: the stub builds a definition on the spot, while ABP looks the name
        // up among the defined permissions and answers false for one that is unknown or disabled.
        var context = new PermissionValueCheckContext(new PermissionDefinition(name), claimsPrincipal);
        var isGranted = false;
        foreach (var provider in GetValueProviders())
        {
            var result = await provider.CheckAsync(context);
            if (result == PermissionGrantResult.Prohibited)
            {
                return false;
            }

            isGranted |= result == PermissionGrantResult.Granted;
        }

        return isGranted;
    }

    /// <summary>
    /// As in the single-name overload, null here leaves role grants out, where ABP passes the
    /// current principal.
    /// </summary>
    public Task<MultiplePermissionGrantResult> IsGrantedAsync(string[] names) => IsGrantedAsync(null, names);

    /// <summary>Each name ends Granted or Prohibited, by the same rule as the single check.</summary>
    public async Task<MultiplePermissionGrantResult> IsGrantedAsync(ClaimsPrincipal? claimsPrincipal, string[] names)
    {
        Check.NotNull(names, nameof(names));
        var result = new MultiplePermissionGrantResult(names.Distinct());
        foreach (var provider in GetValueProviders())
        {
            var open = result.Result.Where(x => x.Value != PermissionGrantResult.Prohibited)
                .Select(x => new PermissionDefinition(x.Key))
                .ToList();
            if (open.Count == 0)
            {
                break;
            }

            var answer = await provider.CheckAsync(new PermissionValuesCheckContext(open, claimsPrincipal));
            foreach (var (name, grant) in answer.Result)
            {
                if (!result.Result.TryGetValue(name, out var current) || grant == PermissionGrantResult.Undefined)
                {
                    continue;
                }

                if (grant == PermissionGrantResult.Prohibited || current == PermissionGrantResult.Undefined)
                {
                    result.Result[name] = grant;
                }
            }
        }

        foreach (var name in result.Result.Keys.ToList())
        {
            if (result.Result[name] == PermissionGrantResult.Undefined)
            {
                result.Result[name] = PermissionGrantResult.Prohibited;
            }
        }

        return result;
    }

    private IEnumerable<IPermissionValueProvider> GetValueProviders() =>
        _options.ValueProviders.Select(type => (IPermissionValueProvider)(
            _serviceProvider.GetService(type) ?? ActivatorUtilities.CreateInstance(_serviceProvider, type)));
}

public class RolePermissionValueProvider : PermissionValueProvider, ITransientDependency
{
    public const string ProviderName = "R";

    public override string Name => ProviderName;

    public RolePermissionValueProvider(IPermissionStore permissionStore)
        : base(permissionStore)
    {
    }

    public override async Task<PermissionGrantResult> CheckAsync(PermissionValueCheckContext context)
    {
        foreach (var role in GetRoles(context.Principal))
        {
            if (await PermissionStore.IsGrantedAsync(context.Permission.Name, Name, role))
            {
                return PermissionGrantResult.Granted;
            }
        }

        return PermissionGrantResult.Undefined;
    }

    public override async Task<MultiplePermissionGrantResult> CheckAsync(PermissionValuesCheckContext context)
    {
        var names = context.Permissions.Select(x => x.Name).ToArray();
        var result = new MultiplePermissionGrantResult(names);
        foreach (var role in GetRoles(context.Principal))
        {
            var grants = await PermissionStore.IsGrantedAsync(names, Name, role);
            foreach (var (name, grant) in grants.Result)
            {
                if (grant == PermissionGrantResult.Granted)
                {
                    result.Result[name] = PermissionGrantResult.Granted;
                }
            }
        }

        return result;
    }

    private static IEnumerable<string> GetRoles(ClaimsPrincipal? principal) =>
        principal?.Claims
            .Where(x => x.Type == ClaimTypes.Role || x.Type == "role")
            .Select(x => x.Value)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct()
            .ToList() ?? new List<string>();
}

public class UserPermissionValueProvider : PermissionValueProvider, ITransientDependency
{
    public const string ProviderName = "U";

    private readonly ICurrentUser _currentUser;

    public override string Name => ProviderName;

    public UserPermissionValueProvider(IPermissionStore permissionStore, ICurrentUser currentUser)
        : base(permissionStore)
    {
        _currentUser = currentUser;
    }

    public override async Task<PermissionGrantResult> CheckAsync(PermissionValueCheckContext context)
    {
        var userId = GetUserId(context.Principal);
        if (userId == null)
        {
            return PermissionGrantResult.Undefined;
        }

        return await PermissionStore.IsGrantedAsync(context.Permission.Name, Name, userId)
            ? PermissionGrantResult.Granted
            : PermissionGrantResult.Undefined;
    }

    public override async Task<MultiplePermissionGrantResult> CheckAsync(PermissionValuesCheckContext context)
    {
        var names = context.Permissions.Select(x => x.Name).ToArray();
        var userId = GetUserId(context.Principal);
        if (userId == null)
        {
            return new MultiplePermissionGrantResult(names);
        }

        var grants = await PermissionStore.IsGrantedAsync(names, Name, userId);
        var result = new MultiplePermissionGrantResult(names);
        foreach (var (name, grant) in grants.Result)
        {
            if (grant == PermissionGrantResult.Granted)
            {
                result.Result[name] = PermissionGrantResult.Granted;
            }
        }

        return result;
    }

    private string? GetUserId(ClaimsPrincipal? principal)
    {
        if (principal == null)
        {
            return _currentUser.Id?.ToString();
        }

        var value = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? principal.FindFirst("sub")?.Value;
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
