/*
 * Defines a subscription plan: its code and name, four usage caps, monthly price, trial length,
 * whether it can be ordered, and its display order. The constructor and Update run the same
 * setters, so every instance keeps the same normalisation. Codes are trimmed and lowercased, names
 * are trimmed, and negative caps are clamped to zero, where zero means no cap.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 套餐/版本 (租户租赁版本配额)。0 表示不限。
/// </summary>
public class TenantEdition : FullAuditedAggregateRoot<Guid>
{
    /// <summary>稳定代码（如 basic / pro / enterprise）。</summary>
    public string Code { get; private set; } = default!;

    /// <summary>版本名称。</summary>
    public string Name { get; private set; } = default!;

    /// <summary>描述。</summary>
    public string? Description { get; private set; }

    /// <summary>最大用户数（0 = 不限）。</summary>
    public int MaxUsers { get; private set; }

    /// <summary>最大存储 MB（0 = 不限）。</summary>
    public int MaxStorageMb { get; private set; }

    /// <summary>最大教材数（0 = 不限）。</summary>
    public int MaxTextbooks { get; private set; }

    /// <summary>最大组织机构数（0 = 不限）。</summary>
    public int MaxOrganizationUnits { get; private set; }

    /// <summary>月费（0 = 免费）。</summary>
    public decimal MonthlyPrice { get; private set; }

    /// <summary>试用天数（0 = 不试用）。</summary>
    public int TrialDays { get; private set; }

    /// <summary>是否启用。</summary>
    public bool IsActive { get; private set; }

    /// <summary>排序。</summary>
    public int Sort { get; private set; }

    /// <summary>
    /// Parameterless constructor for the persistence layer to materialise rows; it runs none of the
    /// setters.
    /// </summary>
    protected TenantEdition()
    {
    }

    public TenantEdition(
        Guid id,
        string code,
        string name,
        int maxUsers = 0,
        int maxStorageMb = 0,
        int maxTextbooks = 0,
        int maxOrganizationUnits = 0,
        decimal monthlyPrice = 0,
        int trialDays = 0,
        string? description = null,
        bool isActive = true,
        int displayOrder = 0)
        : base(id)
    {
        SetCode(code);
        SetName(name);
        Description = description;
        SetLimits(maxUsers, maxStorageMb, maxTextbooks, maxOrganizationUnits);
        MonthlyPrice = monthlyPrice;
        TrialDays = trialDays;
        IsActive = isActive;
        Sort = displayOrder;
    }

    public TenantEdition Update(
        string code,
        string name,
        int maxUsers,
        int maxStorageMb,
        int maxTextbooks,
        int maxOrganizationUnits,
        decimal monthlyPrice,
        int trialDays,
        string? description,
        bool isActive,
        int sort)
    {
        SetCode(code);
        SetName(name);
        Description = description;
        SetLimits(maxUsers, maxStorageMb, maxTextbooks, maxOrganizationUnits);
        MonthlyPrice = monthlyPrice;
        TrialDays = trialDays;
        IsActive = isActive;
        Sort = sort;
        return this;
    }

    private void SetCode(string code)
    {
        // Lowercasing makes "Pro" and "pro" the same code. Length is checked on the raw input
        // before trimming, so padding counts toward the 64 characters.
        Code = Check.NotNullOrWhiteSpace(code, nameof(Code), maxLength: 64).Trim().ToLowerInvariant();
    }

    private void SetName(string name)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(Name), maxLength: 128).Trim();
    }

    private void SetLimits(int maxUsers, int maxStorageMb, int maxTextbooks, int maxOrganizationUnits)
    {
        // A negative limit becomes 0, which IsUnlimited reads as no cap, e.g. maxUsers -5 is
        // stored as 0 and lets the tenant add any number of users.
        MaxUsers = Math.Max(0, maxUsers);
        MaxStorageMb = Math.Max(0, maxStorageMb);
        MaxTextbooks = Math.Max(0, maxTextbooks);
        MaxOrganizationUnits = Math.Max(0, maxOrganizationUnits);
    }

    /// <summary>
    /// Shared by the quota checks: any value of 0 or less means the cap is not enforced.
    /// </summary>
    public static bool IsUnlimited(int limit) => limit <= 0;
}
