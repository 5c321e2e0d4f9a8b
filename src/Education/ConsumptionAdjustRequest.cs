/*
 * Records a request to add or remove sessions or stored value on one enrolment, carrying the
 * deltas to apply later. It starts Pending, and MarkSubmitted stores the review ticket number.
 * After that, exactly one of MarkApproved, MarkRejected or MarkCancelled can close it, and each
 * returns false once the request has left Pending. The entity never touches the enrolment balance
 * itself.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// 手动调课/退课申请（待审批申请链）。
/// 流程安排就绪后提交审批单；审批通过由系统任务执行消课调整与流水，驳回/取消不改动余额。
/// 历史已实施（无审批单）的调整单不补建申请，避免误执行。
/// </summary>
public class ConsumptionAdjustRequest : CreationAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>申请单编号（LN{yyyyMMddHHmmss}-{4 位}）。</summary>
    public string RequestNo { get; private set; } = null!;

    public Guid EnrollmentId { get; private set; }

    public Guid StudentId { get; private set; }

    public string StudentName { get; private set; } = null!;

    public Guid ClassId { get; private set; }

    public string ClassName { get; private set; } = null!;

    /// <summary>计课次调整：正数补课次、负数退课次（执行时 × 而非 ×−1 判断）。</summary>
    public int SessionsDelta { get; private set; }

    /// <summary>储值调整：正数补金额、负数退金额（下单时已算好，执行时只追加）。</summary>
    public decimal AmountDelta { get; private set; }

    public string? Remark { get; private set; }

    public ConsumptionAdjustRequestStatus Status { get; private set; }

    /// <summary>关联审批单号（提交时回填）。</summary>
    public string? ReviewTicketNo { get; private set; }

    /// <summary>审批通过/驳回/取消完结时间。</summary>
    public DateTime? CompletedTime { get; private set; }

    private ConsumptionAdjustRequest() { }

    public ConsumptionAdjustRequest(
        Guid id,
        Guid? tenantId,
        string requestNo,
        Guid enrollmentId,
        Guid studentId,
        string studentName,
        Guid classId,
        string className,
        int sessionsDelta,
        decimal amountDelta,
        string? remark)
        : base(id)
    {
        TenantId = tenantId;
        // Request numbers are limited to 32 characters, the same limit MarkSubmitted applies to
        // the ticket number.
        RequestNo = Check.NotNullOrWhiteSpace(requestNo, nameof(requestNo), maxLength: 32);
        EnrollmentId = enrollmentId;
        StudentId = studentId;
        StudentName = Check.NotNullOrWhiteSpace(studentName, nameof(studentName), maxLength: 64);
        ClassId = classId;
        ClassName = Check.NotNullOrWhiteSpace(className, nameof(className), maxLength: 128);
        // Both deltas are stored as given, with no rounding or range check, and a zero delta is
        // accepted.
        SessionsDelta = sessionsDelta;
        AmountDelta = amountDelta;
        // The remark is trimmed but has no length limit here.
        Remark = remark.IsNullOrWhiteSpace() ? null : remark.Trim();
        Status = ConsumptionAdjustRequestStatus.Pending;
    }

    public bool IsPending => Status == ConsumptionAdjustRequestStatus.Pending;

    /// <summary>提交审批单成功后回填单号。</summary>
    public void MarkSubmitted(string ticketNo)
    {
        // There is no status check, so this can overwrite the ticket number at any time; a blank
        // number or one over 32 characters throws.
        ReviewTicketNo = Check.NotNullOrWhiteSpace(ticketNo, nameof(ticketNo), maxLength: 32);
    }

    /// <summary>审批通过（仅当前 Pending 有效）。</summary>
    public bool MarkApproved(string ticketNo, DateTime time)
    {
        // Returning false instead of throwing lets a repeated or late approval callback be
        // ignored. Only the first closing call changes Status and CompletedTime.
        if (!IsPending)
        {
            return false;
        }

        Status = ConsumptionAdjustRequestStatus.Approved;
        // The ticket number stored here skips the blank and length check that MarkSubmitted
        // applies.
        ReviewTicketNo = ticketNo;
        CompletedTime = time;
        return true;
    }

    /// <summary>审批驳回（仅当前 Pending 有效）。</summary>
    public bool MarkRejected(string ticketNo, DateTime time)
    {
        if (!IsPending)
        {
            return false;
        }

        Status = ConsumptionAdjustRequestStatus.Rejected;
        ReviewTicketNo = ticketNo;
        CompletedTime = time;
        return true;
    }

    /// <summary>申请人主动取消（仅当前 Pending 有效）。</summary>
    public bool MarkCancelled(DateTime time)
    {
        if (!IsPending)
        {
            return false;
        }

        // Cancelling leaves ReviewTicketNo as it was.
        Status = ConsumptionAdjustRequestStatus.Cancelled;
        CompletedTime = time;
        return true;
    }
}
