/*
 * Tracks a refund request for an order as a state machine. The constructor always starts it
 * Pending; MarkApproved or MarkRejected move it out of Pending, and MarkRefunded or MarkFailed
 * move it out of Approved. Approval returns false instead of throwing when the request is not
 * Pending, while the other transitions throw a BusinessException that carries RefundNo.
 * MarkSubmitted only records the review number and neither reads nor changes Status.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

public class EnrollmentRefund : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    /// <summary>Natural number (客户端交易号), ≤ 32 chars.</summary>
    public string RefundNo { get; private set; } = null!;
    public Guid OrderId { get; private set; }
    public decimal Amount { get; private set; }
    /// <summary>Sessions expected to be revoked.</summary>
    public int SessionsToRevoke { get; private set; }
    public string Reason { get; private set; } = null!;
    public EnrollmentRefundStatus Status { get; private set; }
    /// <summary>Optional external review ticket number.</summary>
    public string? ReviewTicketNo { get; private set; }
    /// <summary>External refund id (e.g. payment-gateway refund transaction id) set on refund success.</summary>
    public string? ExternalRefundId { get; private set; }
    public DateTime? RefundedTime { get; private set; }
    public Guid? OperatorId { get; private set; }
    public string? OperatorName { get; private set; }
    public string? Remark { get; private set; }

    private EnrollmentRefund()
    {
    }

    public EnrollmentRefund(
        Guid id,
        Guid? tenantId,
        string refundNo,
        Guid orderId,
        decimal amount,
        int sessionsToRevoke,
        string reason,
        Guid? operatorId,
        string? operatorName,
        string? remark)
        : base(id)
    {
        TenantId = tenantId;
        // Required and capped at 32 characters, but stored as given rather than trimmed, unlike
        // the optional text fields.
        RefundNo = Check.NotNullOrWhiteSpace(refundNo, nameof(refundNo), 32);
        OrderId = orderId;
        // Same amount rule as payments: a minimum of 0.01 is checked before rounding to two
        // decimals.
        Amount = decimal.Round(Check.Range(amount, nameof(amount), 0.01m), 2, MidpointRounding.AwayFromZero);
        // Zero is allowed, meaning a refund that revokes no sessions; 9999 is the inclusive upper
        // bound.
        SessionsToRevoke = Check.Range(sessionsToRevoke, nameof(sessionsToRevoke), 0, 9999);
        Reason = Check.NotNullOrWhiteSpace(reason, nameof(reason), 256);
        Status = EnrollmentRefundStatus.Pending;
        OperatorId = operatorId;
        OperatorName = operatorName.IsNullOrWhiteSpace() ? null : operatorName.Trim();
        Remark = remark.IsNullOrWhiteSpace() ? null : remark.Trim();
    }

    public void MarkSubmitted(string ticketNo)
    {
        // Works in any state and overwrites any earlier number; it is the only method here that
        // length-checks this value.
        ReviewTicketNo = Check.NotNullOrWhiteSpace(ticketNo, nameof(ticketNo), 32);
    }

    /// <summary>Idempotent: handling an already-(Approved-or-later, not-Pending) state is a no-op.</summary>
    public bool MarkApproved(string? ticketNo, DateTime time)
    {
        // Also returns false for Rejected, Refunded or RefundFailed requests, so false does not
        // mean the request was approved earlier.
        if (Status != EnrollmentRefundStatus.Pending)
        {
            return false;
        }

        Status = EnrollmentRefundStatus.Approved;
        // Replaces any number set by MarkSubmitted, even with null.
        ReviewTicketNo = ticketNo;
        return true;
    }

    public void MarkRejected(string? ticketNo, DateTime time)
    {
        // Unlike approval, this throws when the request is not Pending, so a second rejection
        // fails.
        if (Status != EnrollmentRefundStatus.Pending)
        {
            throw new BusinessException("RenraTia:Education:RefundNotPending").WithData("refundNo", RefundNo);
        }

        Status = EnrollmentRefundStatus.Rejected;
        ReviewTicketNo = ticketNo;
    }

    public void MarkRefunded(string? externalRefundId, DateTime time)
    {
        // Only Approved requests can complete, and RefundedTime is set nowhere else, so it stays
        // null for rejected or failed requests.
        if (Status != EnrollmentRefundStatus.Approved)
        {
            throw new BusinessException("RenraTia:Education:RefundNotApproved").WithData("refundNo", RefundNo);
        }

        Status = EnrollmentRefundStatus.Refunded;
        ExternalRefundId = externalRefundId;
        RefundedTime = time;
    }

    public void MarkFailed(string reason, DateTime time)
    {
        // No method here moves a request out of RefundFailed.
        if (Status != EnrollmentRefundStatus.Approved)
        {
            throw new BusinessException("RenraTia:Education:RefundNotApproved").WithData("refundNo", RefundNo);
        }

        Status = EnrollmentRefundStatus.RefundFailed;
        // The failure reason replaces any remark given at creation and is neither trimmed nor
        // length-checked.
        Remark = reason;
    }
}
