/*
 * Snapshot of one tenant's finance totals for one calendar day, with who closed it and any issues
 * found. The constructor fixes the tenant and date and then calls Refresh. A new record and a
 * rerun of the same day therefore go through the same clamping and rounding. Refresh overwrites
 * every figure but never the date.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// 教务财务日结：按租户 + 自然日沉淀当日订单、收款、退款汇总，并记录日结人与风险提示。
/// 账务数据由 BillingEntitlementService 统一写入；本聚合只承接日结快照，避免业务重复建账。
/// </summary>
public class EnrollmentDailyClosing : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>日结日期（自然日，00:00:00）。</summary>
    public DateTime ClosingDate { get; private set; }

    /// <summary>当日订单数（有效订单，不含取消）。</summary>
    public int OrderCount { get; private set; }

    /// <summary>当日订单应收金额。</summary>
    public decimal ReceivableAmount { get; private set; }

    /// <summary>当日收款笔数。</summary>
    public int PaymentCount { get; private set; }

    /// <summary>当日收款金额。</summary>
    public decimal ReceivedAmount { get; private set; }

    /// <summary>当日退款笔数。</summary>
    public int RefundCount { get; private set; }

    /// <summary>当日退款金额。</summary>
    public decimal RefundedAmount { get; private set; }

    /// <summary>当日净收款（收款 - 退款）。</summary>
    public decimal NetAmount { get; private set; }

    /// <summary>当日发现的风险/待核对项数量。</summary>
    public int IssueCount { get; private set; }

    /// <summary>日结状态（通过 / 无风险，未通过 / 有风险）。</summary>
    public EnrollmentClosingStatus Status { get; private set; }

    /// <summary>风险摘要（未通过时落库，便于审计回看）。</summary>
    public string? IssueSummary { get; private set; }

    /// <summary>日结时间（通常为业务日次日上班后完成）。</summary>
    public DateTime ClosedTime { get; private set; }

    /// <summary>日结人；定时任务写入时为空，手动日结写操作人 ID。</summary>
    public Guid? ClosedBy { get; private set; }

    /// <summary>日结人姓名快照（列表展示用；定时任务显示系统执行）。</summary>
    public string? ClosedByName { get; private set; }

    private EnrollmentDailyClosing()
    {
    }

    public EnrollmentDailyClosing(
        Guid id,
        Guid? tenantId,
        DateTime closingDate,
        int orderCount,
        decimal receivableAmount,
        int paymentCount,
        decimal receivedAmount,
        int refundCount,
        decimal refundedAmount,
        int issueCount,
        string? issueSummary,
        DateTime closedTime,
        Guid? closedBy,
        string? closedByName)
        : base(id)
    {
        TenantId = tenantId;
        // Only the date part is kept, so closings at different times on the same day share one
        // ClosingDate.
        ClosingDate = closingDate.Date;
        // Routing creation through Refresh keeps a single copy of the normalisation rules for both
        // creation and reruns.
        Refresh(
            orderCount,
            receivableAmount,
            paymentCount,
            receivedAmount,
            refundCount,
            refundedAmount,
            issueCount,
            issueSummary,
            closedTime,
            closedBy,
            closedByName);
    }

    /// <summary>
    /// 重新汇总当日快照；(TenantId, ClosingDate) 唯一等价聚合根唯一日结记录，重跑安全覆盖。
    /// </summary>
    public void Refresh(
        int orderCount,
        decimal receivableAmount,
        int paymentCount,
        decimal receivedAmount,
        int refundCount,
        decimal refundedAmount,
        int issueCount,
        string? issueSummary,
        DateTime closedTime,
        Guid? closedBy,
        string? closedByName)
    {
        // Negative counts are stored as 0; this applies to every count below.
        OrderCount = Math.Max(0, orderCount);
        ReceivableAmount = Round(receivableAmount);
        PaymentCount = Math.Max(0, paymentCount);
        ReceivedAmount = Round(receivedAmount);
        RefundCount = Math.Max(0, refundCount);
        RefundedAmount = Round(refundedAmount);
        // Net is computed from the already rounded amounts: received 1000.005 becomes 1000.01,
        // refunded is 200, and net is 800.01. Net can be negative when refunds exceed receipts.
        NetAmount = Round(ReceivedAmount - RefundedAmount);
        IssueCount = Math.Max(0, issueCount);
        // Status is derived rather than passed in. Any positive issue count gives HasIssue, while
        // 0 or a negative count (clamped to 0) gives Passed.
        Status = IssueCount == 0 ? EnrollmentClosingStatus.Passed : EnrollmentClosingStatus.HasIssue;
        // The summary is kept even when the status is Passed.
        IssueSummary = Normalize(issueSummary);
        ClosedTime = closedTime;
        ClosedBy = closedBy;
        // A blank name is stored as null, while ClosedBy is stored exactly as given.
        ClosedByName = closedByName.IsNullOrWhiteSpace() ? null : closedByName.Trim();
    }

    /// <summary>
    /// Rounds to 2 decimals away from zero, so 0.005 becomes 0.01 and -0.005 becomes -0.01.
    /// </summary>
    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    private static string? Normalize(string? value)
    {
        if (value.IsNullOrWhiteSpace())
        {
            return null;
        }

        var trimmed = value!.Trim();
        // Summaries longer than 2000 characters keep only their first 2000 characters after
        // trimming.
        return trimmed.Length <= 2000 ? trimmed : trimmed[..2000];
    }
}
