/*
 * Links a tenant to its current plan for a period and tracks the subscription's lifecycle. A
 * subscription is Active from creation and can be cancelled; ChangeEdition or Renew makes it
 * active again. IsEffective combines the status with the end time, and a null EndTime means it
 * never lapses. The reminder fields let a poller notify at most once per calendar day. Downgrade
 * moves the tenant onto a permanent fallback plan and clears that reminder state.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 租户与版本的归属关系。
/// </summary>
public class TenantSubscription : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>租户 Id。</summary>
    public Guid? TenantId { get; private set; }

    /// <summary>当前套餐 Id。</summary>
    public Guid EditionId { get; private set; }

    /// <summary>开始时间。</summary>
    public DateTime StartTime { get; private set; }

    /// <summary>结束时间（null = 永久）。</summary>
    public DateTime? EndTime { get; private set; }

    /// <summary>是否试用。</summary>
    public bool IsTrial { get; private set; }

    /// <summary>状态。</summary>
    public SubscriptionStatus Status { get; private set; }

    /// <summary>备注。</summary>
    public string? Remark { get; private set; }

    /// <summary>最近一次到期提醒时间（防止后台轮询重复提醒）。</summary>
    public DateTime? LastReminderAt { get; private set; }

    /// <summary>最近一次提醒时的剩余天数。</summary>
    public int? LastReminderDays { get; private set; }

    /// <summary>降级时间（到期降级记录）。</summary>
    public DateTime? DowngradedAt { get; private set; }

    protected TenantSubscription()
    {
    }

    public TenantSubscription(
        Guid id,
        Guid? tenantId,
        Guid editionId,
        DateTime startTime,
        DateTime? endTime,
        bool isTrial = false,
        string? remark = null)
        : base(id)
    {
        TenantId = tenantId;
        SetEdition(editionId);
        SetPeriod(startTime, endTime);
        IsTrial = isTrial;
        Remark = remark;
        Status = SubscriptionStatus.Active;
    }

    public TenantSubscription ChangeEdition(Guid editionId)
    {
        SetEdition(editionId);
        // Only a cancelled subscription is revived here; any other status is left unchanged.
        if (Status == SubscriptionStatus.Cancelled)
        {
            Status = SubscriptionStatus.Active;
        }
        return this;
    }

    public TenantSubscription Renew(DateTime startTime, DateTime? endTime, bool isTrial = false)
    {
        SetPeriod(startTime, endTime);
        IsTrial = isTrial;
        Status = SubscriptionStatus.Active;
        return this;
    }

    public TenantSubscription Annotate(string? remark)
    {
        Remark = remark;
        return this;
    }

    public TenantSubscription Cancel(string? remark = null)
    {
        Status = SubscriptionStatus.Cancelled;
        Remark = remark;
        return this;
    }

    /// <summary>
    /// 记录一次到期提醒；同一天仅提醒一次，返回是否实际触达。
    /// </summary>
    public bool MarkReminded(DateTime now, int remainingDays)
    {
        // Only calendar dates are compared, so a reminder sent at 23:00 blocks the next one until
        // midnight. Because of the >=, a clock that has moved backward is also suppressed.
        if (LastReminderAt.HasValue && LastReminderAt.Value.Date >= now.Date)
        {
            return false;
        }

        LastReminderAt = now;
        LastReminderDays = remainingDays;
        return true;
    }

    /// <summary>
    /// 降级到兜底版本。
    /// </summary>
    public TenantSubscription Downgrade(Guid fallbackEditionId, string? reason, DateTime now)
    {
        if (fallbackEditionId == Guid.Empty)
        {
            throw new BusinessException("RenraTia:Saas:EditionRequired");
        }

        EditionId = fallbackEditionId;
        StartTime = now;
        // The fields are assigned directly instead of through SetPeriod, and with EndTime null the
        // fallback plan never lapses. Clearing the reminder fields means the next MarkReminded
        // call always records.
        EndTime = null; // 永久
        IsTrial = false;
        Status = SubscriptionStatus.Active;
        DowngradedAt = now;
        LastReminderAt = null;
        LastReminderDays = null;
        Remark = reason;
        return this;
    }

    public bool IsEffective(DateTime now)
    {
        // The end time is inclusive: a subscription ending at exactly now is still effective.
        return Status == SubscriptionStatus.Active && (EndTime == null || EndTime.Value >= now);
    }

    public int? RemainingDays(DateTime now)
    {
        if (EndTime == null)
        {
            return null;
        }
        // Partial days are rounded up, so 2.1 days left gives 3, and an end date in the past gives
        // 0 instead of a negative number.
        var days = (int)Math.Ceiling((EndTime.Value - now).TotalDays);
        return Math.Max(0, days);
    }

    private void SetEdition(Guid editionId)
    {
        if (editionId == Guid.Empty)
        {
            throw new BusinessException("RenraTia:Saas:EditionRequired");
        }

        EditionId = editionId;
    }

    private void SetPeriod(DateTime startTime, DateTime? endTime)
    {
        StartTime = startTime;
        // An end equal to the start is allowed; only an end strictly earlier throws.
        if (endTime != null && endTime.Value < startTime)
        {
            throw new BusinessException("RenraTia:Saas:EndTimeBeforeStart");
        }

        EndTime = endTime;
    }
}
