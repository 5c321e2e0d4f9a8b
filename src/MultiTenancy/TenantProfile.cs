/*
 * One tenant's operating profile: its brand name and its resolved operating mode (where its data
 * lives, how it is reached, whether it is subscribed), with the decisions note and the time the
 * mode was last resolved. TenantProfileDataSeedContributor backfills and corrects it.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.MultiTenancy;

/// <summary>租户运营档案。</summary>
public class TenantProfile : FullAuditedAggregateRoot<Guid>
{
    public virtual Guid TenantId { get; protected set; }

    public virtual string? BrandName { get; protected set; }

    public virtual TenantDeploymentMode Mode { get; protected set; }

    public virtual TenantEntryType? Entry { get; protected set; }

    public virtual bool IsSubscribed { get; protected set; }

    /// <summary>How the profile came about, e.g. "Backfill".</summary>
    public virtual string Decisions { get; protected set; } = string.Empty;

    public virtual DateTime ModeResolvedAt { get; protected set; }

    protected TenantProfile()
    {
    }

    public TenantProfile(Guid id, Guid tenantId, TenantProfileModeResolution resolution, string? brandName, string decisions, DateTime at)
        : base(id)
    {
        TenantId = tenantId;
        BrandName = brandName;
        Decisions = decisions;
        ApplyModeResolution(resolution, at);
    }

    /// <summary>Sets the brand name only when none is set and one is given; true when it changed.</summary>
    public bool FillBrandNameIfEmpty(string? brandName)
    {
        if (!string.IsNullOrWhiteSpace(BrandName) || string.IsNullOrWhiteSpace(brandName))
        {
            return false;
        }

        BrandName = brandName;
        return true;
    }

    /// <summary>Takes the resolved mode; true when it differs from the stored one.</summary>
    public bool ApplyModeResolution(TenantProfileModeResolution resolution, DateTime at)
    {
        if (resolution == new TenantProfileModeResolution(Mode, Entry, IsSubscribed) && ModeResolvedAt != default)
        {
            return false;
        }

        Mode = resolution.Mode;
        Entry = resolution.Entry;
        IsSubscribed = resolution.IsSubscribed;
        ModeResolvedAt = at;
        return true;
    }
}
