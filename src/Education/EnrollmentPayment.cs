/*
 * Records one payment against an enrollment order, with every input checked or normalized once in
 * the constructor. All properties have private setters and no method changes them, so the values
 * fixed at construction are final.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

public class EnrollmentPayment : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public Guid OrderId { get; private set; }
    public decimal Amount { get; private set; }
    public EnrollmentPayMethod Method { get; private set; }
    public string? ExternalTransactionId { get; private set; }
    public DateTime PaidTime { get; private set; }
    public Guid? OperatorId { get; private set; }
    public string? OperatorName { get; private set; }
    public string? Remark { get; private set; }

    private EnrollmentPayment()
    {
    }

    public EnrollmentPayment(
        Guid id,
        Guid? tenantId,
        Guid orderId,
        decimal amount,
        EnrollmentPayMethod method,
        string? externalTransactionId,
        Guid? operatorId,
        string? operatorName,
        DateTime paidTime,
        string? remark)
        : base(id)
    {
        TenantId = tenantId;
        OrderId = orderId;
        // The range check runs before rounding, so 0.004 is rejected rather than rounded up, while
        // 10.005 passes and becomes 10.01 under away-from-zero rounding.
        Amount = decimal.Round(Check.Range(amount, nameof(amount), 0.01m), 2, MidpointRounding.AwayFromZero);
        Method = method;
        // Blank or whitespace-only references become null; otherwise the trimmed value must fit in
        // 64 characters or Check.Length throws.
        ExternalTransactionId = externalTransactionId.IsNullOrWhiteSpace()
            ? null
            : Check.Length(externalTransactionId.Trim(), nameof(externalTransactionId), 64);
        OperatorId = operatorId;
        // Operator name and remark follow the same rule: whitespace-only input is stored as null
        // and anything else is trimmed, with no length limit.
        OperatorName = operatorName.IsNullOrWhiteSpace() ? null : operatorName.Trim();
        PaidTime = paidTime;
        Remark = remark.IsNullOrWhiteSpace() ? null : remark.Trim();
    }
}
