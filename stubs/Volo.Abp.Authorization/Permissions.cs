/*
 * Stand-in for Volo.Abp.Authorization's permission checking: grant results, the check contexts,
 * the value provider contract and base class, the store of grants the providers read, and the
 * options listing the value providers in the order they are asked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Volo.Abp.Collections;

namespace Volo.Abp.Authorization.Permissions;

/// <summary>
/// Holds the data the permission checker and its value providers pass between them, with grants
/// read through IPermissionStore.
/// </summary>
public enum PermissionGrantResult
{
    Undefined,
    Granted,
    Prohibited
}

public class MultiplePermissionGrantResult
{
    public Dictionary<string, PermissionGrantResult> Result { get; } = new();

    public bool AllGranted => Result.Values.All(x => x == PermissionGrantResult.Granted);
    public bool AllProhibited => Result.Values.All(x => x == PermissionGrantResult.Prohibited);

    public MultiplePermissionGrantResult()
    {
    }

    public MultiplePermissionGrantResult(IEnumerable<string> names, PermissionGrantResult grantResult = PermissionGrantResult.Undefined)
    {
        foreach (var name in names)
        {
            Result[name] = grantResult;
        }
    }
}

public class PermissionDefinition
{
    public string Name { get; }

    /// <summary>
    /// This stub's definition carries only a name, unlike ABP's, which also has a display name, a
    /// parent and children, an enabled flag and state checkers.
    /// </summary>
    public PermissionDefinition(string name)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name));
    }

    public override string ToString() => $"[PermissionDefinition {Name}]";
}

public class PermissionValueCheckContext
{
    public PermissionDefinition Permission { get; }
    public ClaimsPrincipal? Principal { get; }

    public PermissionValueCheckContext(PermissionDefinition permission, ClaimsPrincipal? principal)
    {
        Permission = Check.NotNull(permission, nameof(permission));
        Principal = principal;
    }
}

public class PermissionValuesCheckContext
{
    public List<PermissionDefinition> Permissions { get; }
    public ClaimsPrincipal? Principal { get; }

    public PermissionValuesCheckContext(List<PermissionDefinition> permissions, ClaimsPrincipal? principal)
    {
        Permissions = Check.NotNull(permissions, nameof(permissions));
        Principal = principal;
    }
}

/// <summary>The grants kept for a provider (e.g. "R" and a role name, "U" and a user id).</summary>
public interface IPermissionStore
{
    Task<bool> IsGrantedAsync(string name, string providerName, string providerKey);

    Task<MultiplePermissionGrantResult> IsGrantedAsync(string[] names, string providerName, string providerKey);
}

public interface IPermissionValueProvider
{
    string Name { get; }

    Task<PermissionGrantResult> CheckAsync(PermissionValueCheckContext context);

    Task<MultiplePermissionGrantResult> CheckAsync(PermissionValuesCheckContext context);
}

public abstract class PermissionValueProvider : IPermissionValueProvider
{
    protected IPermissionStore PermissionStore { get; }

    protected PermissionValueProvider(IPermissionStore permissionStore)
    {
        PermissionStore = permissionStore;
    }

    public abstract string Name { get; }

    public abstract Task<PermissionGrantResult> CheckAsync(PermissionValueCheckContext context);

    public abstract Task<MultiplePermissionGrantResult> CheckAsync(PermissionValuesCheckContext context);
}

public class AbpPermissionOptions
{
    /// <summary>Value provider types, asked in this order.</summary>
    public ITypeList<IPermissionValueProvider> ValueProviders { get; } = new TypeList<IPermissionValueProvider>();
}
