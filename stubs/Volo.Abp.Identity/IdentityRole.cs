/*
 * Stand-in for Volo.Abp.Identity's role aggregate. IdentityRoleManager sets NormalizedName when
 * the role is created or renamed.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Identity;

public class IdentityRole : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual string Name { get; protected internal set; }
    public virtual string? NormalizedName { get; protected internal set; }
    public virtual bool IsDefault { get; set; }
    public virtual bool IsStatic { get; set; }
    public virtual bool IsPublic { get; set; }

    protected IdentityRole()
    {
    }

    /// <summary>
    /// NormalizedName stays null here; ABP's constructor sets it to the upper-invariant name.
    /// </summary>
    public IdentityRole(Guid id, string name, Guid? tenantId = null) : base(id)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name));
        TenantId = tenantId;
    }

    public virtual void ChangeName(string name)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name));
    }

    public override string ToString() => $"{base.ToString()}, Name = {Name}";
}
