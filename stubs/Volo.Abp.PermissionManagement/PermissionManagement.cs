/*
 * Stand-in for Volo.Abp.PermissionManagement: grants kept in memory per tenant (the current tenant
 * when they are set and read), by permission name, provider name ("R" for a role, with the role
 * name as key; "U" for a user, with the user id) and provider key. The store answers the
 * permission checker's value providers; IPermissionManager sets and revokes grants.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Authorization;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.PermissionManagement;

public class InMemoryPermissionStore : IPermissionStore, ISingletonDependency
{
    private readonly ConcurrentDictionary<(Guid? TenantId, string Name, string ProviderName, string ProviderKey), bool> _grants = new();
    private readonly ICurrentTenant _currentTenant;

    public InMemoryPermissionStore(ICurrentTenant currentTenant)
    {
        _currentTenant = currentTenant;
    }

    public Task<bool> IsGrantedAsync(string name, string providerName, string providerKey) =>
        Task.FromResult(_grants.ContainsKey((_currentTenant.Id, name, providerName, providerKey)));

    public async Task<MultiplePermissionGrantResult> IsGrantedAsync(string[] names, string providerName, string providerKey)
    {
        var result = new MultiplePermissionGrantResult();
        foreach (var name in names.Distinct())
        {
            result.Result[name] = await IsGrantedAsync(name, providerName, providerKey)
                ? PermissionGrantResult.Granted
                : PermissionGrantResult.Undefined;
        }

        return result;
    }

    /// <summary>Grants or revokes in the current tenant.</summary>
    public void Set(string name, string providerName, string providerKey, bool isGranted)
    {
        var key = (_currentTenant.Id, name, providerName, providerKey);
        if (isGranted)
        {
            _grants[key] = true;
        }
        else
        {
            _grants.TryRemove(key, out _);
        }
    }
}

public interface IPermissionManager
{
    /// <summary>Grants (or revokes) a permission for a provider in the current tenant.</summary>
    Task SetAsync(string permissionName, string providerName, string providerKey, bool isGranted);
}

public class PermissionManager : IPermissionManager, ITransientDependency
{
    private readonly InMemoryPermissionStore _store;

    public PermissionManager(InMemoryPermissionStore store)
    {
        _store = store;
    }

    public Task SetAsync(string permissionName, string providerName, string providerKey, bool isGranted)
    {
        Check.NotNullOrWhiteSpace(permissionName, nameof(permissionName));
        Check.NotNullOrWhiteSpace(providerName, nameof(providerName));
        Check.NotNullOrWhiteSpace(providerKey, nameof(providerKey));
        _store.Set(permissionName, providerName, providerKey, isGranted);
        return Task.CompletedTask;
    }
}

public static class PermissionManagerExtensions
{
    public static Task SetForRoleAsync(this IPermissionManager permissionManager, string roleName, string permissionName, bool isGranted) =>
        permissionManager.SetAsync(permissionName, RolePermissionValueProvider.ProviderName, roleName, isGranted);

    public static Task SetForUserAsync(this IPermissionManager permissionManager, Guid userId, string permissionName, bool isGranted) =>
        permissionManager.SetAsync(permissionName, UserPermissionValueProvider.ProviderName, userId.ToString(), isGranted);
}

[DependsOn(typeof(AbpAuthorizationModule), typeof(AbpDddDomainModule))]
public class AbpPermissionManagementDomainModule : AbpModule
{
}
