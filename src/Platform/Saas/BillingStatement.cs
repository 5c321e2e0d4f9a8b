/*
 * Holds one tenant's monthly billing figures and its delivery status. The constructor fixes the
 * tenant and a normalized yyyy-MM period and starts in Generated. Rebuild then writes rounded,
 * truncated figures, and MarkSent or MarkFailed change the status. Length limits are kept by
 * silent truncation, not by exceptions; only the period must parse or the constructor throws.
 */
using System;
using System.Globalization;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 租户账单快照。
/// <para>
/// 按自然月聚合输出，冻结本月的账务数字，而不是每次打开都重算——月账单不应该
/// 被后续变更改写。重复生成时覆盖本期聚合数字，不改变发送状态。
/// </para>
/// </summary>
public class BillingStatement : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>yyyy-MM。</summary>
    public string PeriodMonth { get; private set; }

    public int OrderCount { get; private set; }
    public decimal PaidAmount { get; private set; }
    public decimal PendingAmount { get; private set; }
    public decimal RefundAmount { get; private set; }

    /// <summary>生成时的版本名称，截断到 64 以内。</summary>
    public string EditionName { get; private set; }

    /// <summary>生成时的订阅到期时间。</summary>
    public DateTime? SubscriptionEndTime { get; private set; }

    /// <summary>本月订单号，逗号分隔。截断到 4000 以内避免列超限。</summary>
    public string OrderNos { get; private set; }

    public BillingStatementStatus Status { get; private set; }
    public DateTime? SentTime { get; private set; }
    public string Receiver { get; private set; }
    public string Remark { get; private set; }

    protected BillingStatement()
    {
    }

    public BillingStatement(Guid id, Guid? tenantId, string periodMonth)
        : base(id)
    {
        TenantId = tenantId;
        PeriodMonth = NormalizeMonth(periodMonth);
        Status = BillingStatementStatus.Generated;
    }

    /// <summary>
    /// 重算并覆盖本期聚合数字。已发送的账单不在这里改状态：发过就是发过了，
    /// 再算一遍发现重复就由调用方看 <see cref="IsSent"/> 决定是否重发。
    /// </summary>
    public BillingStatement Rebuild(
        int orderCount,
        decimal paidAmount,
        decimal pendingAmount,
        decimal refundAmount,
        string editionName,
        DateTime? subscriptionEndTime,
        System.Collections.Generic.IEnumerable<string> orderNos)
    {
        OrderCount = orderCount;
        // Money is rounded to two places with midpoints going away from zero, so 12.345 becomes
        // 12.35 and -12.345 becomes -12.35.
        PaidAmount = decimal.Round(paidAmount, 2, MidpointRounding.AwayFromZero);
        PendingAmount = decimal.Round(pendingAmount, 2, MidpointRounding.AwayFromZero);
        RefundAmount = decimal.Round(refundAmount, 2, MidpointRounding.AwayFromZero);
        EditionName = Truncate(editionName, 64);
        SubscriptionEndTime = subscriptionEndTime;
        // orderNos must not be null, because string.Join throws on a null sequence; the
        // 4000-character cut can end in the middle of an order number.
        OrderNos = Truncate(string.Join(",", orderNos), BillingStatementConsts.OrderNosMaxLength);
        return this;
    }

    /// <summary>标记已发送；重复发送不抛异常，只返回 false 让调用方自己判断。</summary>
    public bool MarkSent(string receiver, DateTime sentTime)
    {
        if (Status == BillingStatementStatus.Sent)
        {
            return false;
        }

        Status = BillingStatementStatus.Sent;
        // Receiver and time are written only on the first change to Sent; a repeat call keeps the
        // original values.
        Receiver = Truncate(receiver, BillingStatementConsts.ReceiverMaxLength);
        SentTime = sentTime;
        return true;
    }

    public BillingStatement MarkFailed(string reason)
    {
        // Does not check the current status, so it also replaces Sent with Failed, leaving
        // SentTime and Receiver as they were.
        Status = BillingStatementStatus.Failed;
        Remark = Truncate(reason, BillingStatementConsts.RemarkMaxLength);
        return this;
    }

    public bool IsSent => Status == BillingStatementStatus.Sent;

    private static string NormalizeMonth(string periodMonth)
    {
        Check.NotNullOrWhiteSpace(periodMonth, nameof(periodMonth));
        var trimmed = periodMonth.Trim();

        // Anything past seven characters is cut before parsing, so a yyyy-MM-dd value keeps its
        // yyyy-MM prefix.
        if (trimmed.Length > BillingStatementConsts.PeriodMonthLength)
        {
            trimmed = trimmed.Substring(0, BillingStatementConsts.PeriodMonthLength);
        }

        if (!DateTime.TryParseExact(
                trimmed,
                "yyyy-MM",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out _))
        {
            // The exception data carries the raw input, not the trimmed value.
            throw new BusinessException("RenraTia:Saas:InvalidPeriodMonth")
                .WithData(nameof(periodMonth), periodMonth);
        }

        return trimmed;
    }

    private static string Truncate(string value, int maxLength)
    {
        // Null passes through as null, so optional fields stay unset instead of becoming empty.
        if (value == null)
        {
            return null;
        }

        return value.Length <= maxLength ? value : value.Substring(0, maxLength);
    }
}
