/*
 * Stand-in for Volo.Abp.Identity's user aggregate: IdentityUser with its role and organization-unit
 * memberships (IdentityUserRole, IdentityUserOrganizationUnit). The stores behind
 * IdentityUserManager read and write these members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Identity;

public class IdentityUser : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string UserName { get; protected internal set; }
    public virtual string? NormalizedUserName { get; protected internal set; }
    public virtual string? Name { get; set; }
    public virtual string? Surname { get; set; }
    public virtual string? Email { get; protected internal set; }
    public virtual string? NormalizedEmail { get; protected internal set; }
    public virtual bool EmailConfirmed { get; protected internal set; }
    public virtual string? PasswordHash { get; protected internal set; }
    public virtual string? SecurityStamp { get; protected internal set; }
    public virtual string? PhoneNumber { get; protected internal set; }
    public virtual bool PhoneNumberConfirmed { get; protected internal set; }
    public virtual bool IsActive { get; protected internal set; } = true;
    public virtual bool LockoutEnabled { get; protected internal set; }
    public virtual DateTimeOffset? LockoutEnd { get; protected internal set; }
    public virtual int AccessFailedCount { get; protected internal set; }

    public virtual ICollection<IdentityUserRole> Roles { get; protected set; } = new List<IdentityUserRole>();
    public virtual ICollection<IdentityUserOrganizationUnit> OrganizationUnits { get; protected set; } = new List<IdentityUserOrganizationUnit>();

    protected IdentityUser()
    {
    }

    /// <summary>
    /// Unlike the library's constructor, which also sets NormalizedUserName and NormalizedEmail to
    /// upper-invariant copies of the user name and e-mail, this stub leaves both null, so anything
    /// that looks users up by normalized name or e-mail finds nothing unless those properties are
    /// set another way.
    /// </summary>
    public IdentityUser(Guid id, string userName, string email, Guid? tenantId = null) : base(id)
    {
        UserName = Check.NotNullOrWhiteSpace(userName, nameof(userName));
        Email = Check.NotNullOrWhiteSpace(email, nameof(email));
        TenantId = tenantId;
        SecurityStamp = Guid.NewGuid().ToString("N");
    }

    public virtual void SetPhoneNumber(string? phoneNumber, bool confirmed)
    {
        PhoneNumber = phoneNumber;
        PhoneNumberConfirmed = !string.IsNullOrWhiteSpace(phoneNumber) && confirmed;
    }

    public virtual void SetEmailConfirmed(bool confirmed)
    {
        EmailConfirmed = confirmed;
    }

    public virtual void SetIsActive(bool isActive)
    {
        IsActive = isActive;
    }

    public virtual bool IsInRole(Guid roleId) => Roles.Any(x => x.RoleId == roleId);

    public virtual void AddRole(Guid roleId)
    {
        if (!IsInRole(roleId))
        {
            Roles.Add(new IdentityUserRole(Id, roleId, TenantId));
        }
    }

    public virtual void RemoveRole(Guid roleId)
    {
        foreach (var role in Roles.Where(x => x.RoleId == roleId).ToList())
        {
            Roles.Remove(role);
        }
    }

    public virtual bool IsInOrganizationUnit(Guid organizationUnitId) =>
        OrganizationUnits.Any(x => x.OrganizationUnitId == organizationUnitId);

    public virtual void AddOrganizationUnit(Guid organizationUnitId)
    {
        if (!IsInOrganizationUnit(organizationUnitId))
        {
            OrganizationUnits.Add(new IdentityUserOrganizationUnit(Id, organizationUnitId, TenantId));
        }
    }

    public virtual void RemoveOrganizationUnit(Guid organizationUnitId)
    {
        foreach (var membership in OrganizationUnits.Where(x => x.OrganizationUnitId == organizationUnitId).ToList())
        {
            OrganizationUnits.Remove(membership);
        }
    }

    public override string ToString() => $"{base.ToString()}, UserName = {UserName}";
}

/// <summary>A user's membership of a role.</summary>
public class IdentityUserRole : IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid UserId { get; protected set; }
    public virtual Guid RoleId { get; protected set; }

    protected IdentityUserRole()
    {
    }

    public IdentityUserRole(Guid userId, Guid roleId, Guid? tenantId)
    {
        UserId = userId;
        RoleId = roleId;
        TenantId = tenantId;
    }
}

/// <summary>A user's membership of an organization unit.</summary>
public class IdentityUserOrganizationUnit : IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual Guid UserId { get; protected set; }
    public virtual Guid OrganizationUnitId { get; protected set; }

    protected IdentityUserOrganizationUnit()
    {
    }

    public IdentityUserOrganizationUnit(Guid userId, Guid organizationUnitId, Guid? tenantId)
    {
        UserId = userId;
        OrganizationUnitId = organizationUnitId;
        TenantId = tenantId;
    }
}
