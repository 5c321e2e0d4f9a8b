/*
 * Holds a tenant's plan caps next to its measured usage and subscription dates; the quota service
 * fills it and its checks read it. Caps left at their default of 0 mean no cap, which is also the
 * state when the tenant has no subscription.
 */
using System;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 租户配额快照：套餐上限与当前用量。
/// </summary>
public class TenantQuotaSnapshot
{
    public Guid? TenantId { get; set; }

    public Guid? EditionId { get; set; }
    public string? EditionCode { get; set; }
    public string? EditionName { get; set; }

    public int MaxUsers { get; set; }
    public int MaxStorageMb { get; set; }
    public int MaxTextbooks { get; set; }
    public int MaxOrganizationUnits { get; set; }

    public int CurrentUsers { get; set; }
    public int CurrentTextbooks { get; set; }
    public int CurrentOrganizationUnits { get; set; }
    public long CurrentStorageBytes { get; set; }

    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public bool IsTrial { get; set; }
    public bool IsExpired { get; set; }

    public bool HasEdition => EditionId.HasValue;

    /// <summary>剩余天数（null = 永久）。</summary>
    public int? RemainingDays
    {
        get
        {
            if (EndTime == null)
            {
                return null;
            }
            // Time left is counted up against UTC now, so 1.2 days remaining reports 2, and an end
            // time in the past reports 0.
            var days = (int)Math.Ceiling((EndTime.Value - DateTime.UtcNow).TotalDays);
            return Math.Max(0, days);
        }
    }
}
