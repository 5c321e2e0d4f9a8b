/*
 * Records one renewal purchase: the plan, the number of months, the price at order time and the
 * exact period the order will grant. An order starts Pending and moves to Paid through MarkPaid or
 * to Cancelled through Cancel; a paid order is final. The plan's code, name and price are copied
 * in, so later edits to the plan do not change what was ordered or what is owed.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 订阅续费订单：平台收到钱后确认 -> 订阅顺延 N 个月。
/// </summary>
public class TenantSubscriptionOrder : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>订单号。</summary>
    public string OrderNo { get; private set; } = default!;

    public Guid EditionId { get; private set; }
    public string EditionCode { get; private set; } = default!;
    public string EditionName { get; private set; } = default!;

    /// <summary>续费月数。</summary>
    public int Months { get; private set; }

    /// <summary>下单时单价（月费快照）。</summary>
    public decimal UnitPrice { get; private set; }

    /// <summary>应收金额 = UnitPrice * Months。</summary>
    public decimal Amount { get; private set; }

    /// <summary>实收金额。</summary>
    public decimal PaidAmount { get; private set; }

    public SubscriptionOrderStatus Status { get; private set; }

    public string? PaymentMethod { get; private set; }
    public string? ExternalOrderNo { get; private set; }
    public DateTime? PaidTime { get; private set; }

    /// <summary>订阅生效起（下单时快照，避免收款时二次计算因时间偏移）。</summary>
    public DateTime PeriodStart { get; private set; }

    /// <summary>订阅到期止（收款时按此写入）。</summary>
    public DateTime PeriodEnd { get; private set; }

    public string? Remark { get; private set; }
    public string? CancelReason { get; private set; }

    protected TenantSubscriptionOrder()
    {
    }

    public TenantSubscriptionOrder(
        Guid id,
        Guid? tenantId,
        string orderNo,
        Guid editionId,
        string editionCode,
        string editionName,
        int months,
        decimal unitPrice,
        DateTime periodStart,
        DateTime periodEnd,
        string? remark = null)
        : base(id)
    {
        TenantId = tenantId;
        OrderNo = Check.NotNullOrWhiteSpace(orderNo, nameof(orderNo), maxLength: 32);
        EditionId = editionId;
        EditionCode = Check.NotNullOrWhiteSpace(editionCode, nameof(editionCode), maxLength: 64);
        EditionName = Check.NotNullOrWhiteSpace(editionName, nameof(editionName), maxLength: 64);
        // Check.Range throws for a month count outside 1..60 before Amount is computed.
        Months = Check.Range(months, nameof(months), 1, 60);
        UnitPrice = unitPrice;
        // Amount is rounded half away from zero to two places, e.g. a monthly price of 33.335 for
        // 3 months gives 100.005, which is stored as 100.01.
        Amount = decimal.Round(unitPrice * months, 2, MidpointRounding.AwayFromZero);
        PeriodStart = periodStart;
        PeriodEnd = periodEnd;
        Remark = remark;
        Status = SubscriptionOrderStatus.Pending;
    }

    public bool IsPending => Status == SubscriptionOrderStatus.Pending;
    public bool IsPaid => Status == SubscriptionOrderStatus.Paid;

    /// <summary>标记已支付，返回是否发生状态转换（已支付返回 false）。</summary>
    public bool MarkPaid(decimal paidAmount, string? paymentMethod, string? externalOrderNo, DateTime paidTime)
    {
        // Paid is checked first, so a repeat confirmation quietly returns false instead of hitting
        // the not-payable error that other non-pending states raise.
        if (Status == SubscriptionOrderStatus.Paid)
        {
            return false;
        }

        if (Status != SubscriptionOrderStatus.Pending)
        {
            throw new Volo.Abp.BusinessException("RenraTia:Saas:OrderNotPayable")
                .WithData("orderNo", OrderNo)
                .WithData("status", Status.ToString());
        }

        // The paid amount is not compared with Amount; any non-negative value, including zero, is
        // accepted.
        if (paidAmount < 0)
        {
            throw new Volo.Abp.BusinessException("RenraTia:Saas:InvalidPaidAmount");
        }

        PaidAmount = decimal.Round(paidAmount, 2, MidpointRounding.AwayFromZero);
        // Payment method and external order number strings are cut to 32 and 64 characters instead
        // of being rejected.
        PaymentMethod = paymentMethod?.Length > 32 ? paymentMethod[..32] : paymentMethod;
        ExternalOrderNo = externalOrderNo?.Length > 64 ? externalOrderNo[..64] : externalOrderNo;
        PaidTime = paidTime;
        Status = SubscriptionOrderStatus.Paid;
        return true;
    }

    public TenantSubscriptionOrder Cancel(string? reason = null)
    {
        // Only paid orders are protected; cancelling an order that is already cancelled just
        // overwrites the reason, which is cut to 512 characters.
        if (Status == SubscriptionOrderStatus.Paid)
        {
            throw new Volo.Abp.BusinessException("RenraTia:Saas:PaidOrderCannotCancel")
                .WithData("orderNo", OrderNo);
        }

        Status = SubscriptionOrderStatus.Cancelled;
        CancelReason = reason?.Length > 512 ? reason[..512] : reason;
        return this;
    }

    public TenantSubscriptionOrder Annotate(string? remark)
    {
        Remark = remark;
        return this;
    }
}
