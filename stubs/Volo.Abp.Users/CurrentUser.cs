/*
 * Stand-in for Volo.Abp.Users: the signed-in user of the current async flow. This domain layer has
 * no sign-in of its own; the host (or a test) sets the user with Change.
 */
using System;
using System.Threading;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Users;

public interface ICurrentUser
{
    bool IsAuthenticated { get; }
    Guid? Id { get; }
    string? UserName { get; }
    Guid? TenantId { get; }
}

public class CurrentUser : ICurrentUser, ISingletonDependency
{
    private static readonly AsyncLocal<(Guid? Id, string? UserName, Guid? TenantId)> Current = new();

    public bool IsAuthenticated => Id.HasValue;
    public Guid? Id => Current.Value.Id;
    public string? UserName => Current.Value.UserName;
    public Guid? TenantId => Current.Value.TenantId;

    public IDisposable Change(Guid? id, string? userName = null, Guid? tenantId = null)
    {
        var previous = Current.Value;
        Current.Value = (id, userName, tenantId);
        return new DisposeAction(() => Current.Value = previous);
    }
}
