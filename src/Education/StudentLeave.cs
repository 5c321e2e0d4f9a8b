/*
 * Records a student's leave request for a class over an inclusive day range and moves it from
 * Pending to Approved, Rejected or Cancelled. Every state-changing call first runs EnsurePending,
 * so once a request leaves Pending no further edit or decision is accepted. StartApproval sets up
 * a multi-step chain. AdvanceStep records each intermediate approver while the status stays
 * Pending, and Approve closes the final step. Each decision overwrites the single set of approver
 * fields, so only the latest approver, remark and time remain.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// 学员请假（家长端提交 / 机构端审批）。
/// 挂在报名（<see cref="EnrollmentId"/>）维度而非课次维度。
/// </summary>
public class StudentLeave : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    public Guid StudentId { get; private set; }

    /// <summary>冗余学员显示名。</summary>
    public string StudentName { get; private set; } = default!;

    public Guid ClassId { get; private set; }

    /// <summary>冗余班级名快照。</summary>
    public string ClassName { get; private set; } = default!;

    /// <summary>对应报名（可为空）。</summary>
    public Guid? EnrollmentId { get; private set; }

    /// <summary>请假起始日（按日）。</summary>
    public DateTime FromDate { get; private set; }

    /// <summary>请假结束日（按日，含本日）。</summary>
    public DateTime ToDate { get; private set; }

    public string Reason { get; private set; } = default!;

    public StudentLeaveStatus Status { get; private set; }

    /// <summary>审批人 user id。</summary>
    public Guid? ApproverUserId { get; private set; }

    /// <summary>审批人显示名（审批时固化；用户改名不回溯）。</summary>
    public string? ApproverUserName { get; private set; }

    public DateTime? ApproveTime { get; private set; }

    /// <summary>审批备注（驳回原因必填；通过时可选）。</summary>
    public string? ApproverRemark { get; private set; }

    /// <summary>多级审批当前已通过的步数（0 起）。</summary>
    public int CurrentStepIndex { get; private set; }

    /// <summary>多级审批总步数。</summary>
    public int TotalSteps { get; private set; }

    private StudentLeave()
    {
    }

    public StudentLeave(Guid id, Guid? tenantId, Guid studentId, string studentName, Guid classId,
        string className, Guid? enrollmentId, DateTime fromDate, DateTime toDate, string reason)
        : base(id)
    {
        TenantId = tenantId;
        StudentId = studentId;
        StudentName = Check.NotNullOrWhiteSpace(studentName, nameof(studentName),
            64);
        ClassId = classId;
        ClassName = Check.NotNullOrWhiteSpace(className, nameof(className),
            128);
        EnrollmentId = enrollmentId;
        SetRange(fromDate, toDate);
        Reason = Check.NotNullOrWhiteSpace(reason, nameof(reason), 500);
        Status = StudentLeaveStatus.Pending;
    }

    /// <summary>
    /// Edits are allowed only while Pending; the student, class and enrollment cannot be changed
    /// here.
    /// </summary>
    public void Update(DateTime fromDate, DateTime toDate, string reason)
    {
        EnsurePending("RenraTia:Education:LeaveNotPending");
        SetRange(fromDate, toDate);
        Reason = Check.NotNullOrWhiteSpace(reason, nameof(reason), 500);
    }

    public void Approve(Guid approverUserId, string approverUserName, string? remark, DateTime time)
    {
        EnsurePending("RenraTia:Education:LeaveNotPending");
        Status = StudentLeaveStatus.Approved;
        ApproverUserId = approverUserId;
        ApproverUserName = approverUserName;
        ApproveTime = time;
        // A blank remark is stored as null; any other remark is trimmed.
        ApproverRemark = string.IsNullOrWhiteSpace(remark) ? null : remark.Trim();
    }

    /// <summary>
    /// 开启多级审批：指定总步数并重置为第 0 步。
    /// </summary>
    public void StartApproval(int totalSteps)
    {
        if (totalSteps <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalSteps), "审批级数必须大于 0。");
        }

        // Calling this again restarts the chain from step 0 with the new total.
        TotalSteps = totalSteps;
        CurrentStepIndex = 0;
    }

    /// <summary>是否为审批链末级——末级由 <see cref="Approve"/> 收口，其后不再 <see cref="AdvanceStep"/>。</summary>
    public bool IsLastApprovalStep => CurrentStepIndex + 1 >= Math.Max(1, TotalSteps);

    /// <summary>
    /// 推进审批步骤：记录本步审批人 + 意见，<see cref="CurrentStepIndex"/> + 1，状态保持 Pending。
    /// 仅在 <see cref="IsLastApprovalStep"/> == false 时调用（末级走 <see cref="Approve"/>）。
    /// </summary>
    public void AdvanceStep(Guid approverUserId, string approverUserName, string? remark, DateTime time)
    {
        EnsurePending("RenraTia:Education:LeaveNotPending");
        // With TotalSteps 3, indexes 0 and 1 are not last (1 < 3, 2 < 3), so two AdvanceStep calls
        // pass and the third approver must use Approve. If StartApproval was never called,
        // Math.Max(1, 0) makes step 0 the last, so the request goes straight to Approve.
        if (IsLastApprovalStep)
        {
            throw new BusinessException("RenraTia:Education:LeaveAlreadyLastStep")
                .WithData("studentName", StudentName);
        }

        ApproverUserId = approverUserId;
        ApproverUserName = approverUserName;
        ApproveTime = time;
        ApproverRemark = string.IsNullOrWhiteSpace(remark) ? null : remark.Trim();
        CurrentStepIndex++;
    }

    public void Reject(Guid approverUserId, string approverUserName, string? remark, DateTime time)
    {
        // 驳回原因必填
        Check.NotNullOrWhiteSpace(remark, nameof(remark), 500);
        // The remark check above runs before this status check, so a blank remark is reported even
        // when the request is no longer Pending.
        EnsurePending("RenraTia:Education:LeaveNotPending");

        Status = StudentLeaveStatus.Rejected;
        ApproverUserId = approverUserId;
        ApproverUserName = approverUserName;
        ApproveTime = time;
        // The remark is known to be non-blank here, so it is only trimmed.
        ApproverRemark = remark!.Trim();
    }

    public void Cancel(DateTime time)
    {
        EnsurePending("RenraTia:Education:LeaveNotPending");
        Status = StudentLeaveStatus.Cancelled;
        // Cancelling leaves the approver fields untouched and reuses ApproveTime to record when
        // the request was cancelled.
        ApproveTime = time;
    }

    public bool IsPending => Status == StudentLeaveStatus.Pending;

    private void SetRange(DateTime fromDate, DateTime toDate)
    {
        // Both ends are cut to the date, so any time of day passed in is dropped; the end may not
        // come before the start.
        if (toDate.Date < fromDate.Date)
        {
            throw new BusinessException("RenraTia:Education:LeaveRangeInvalid");
        }

        FromDate = fromDate.Date;
        ToDate = toDate.Date;
    }

    private void EnsurePending(string errorCode)
    {
        if (!IsPending)
        {
            // The student name and current status travel with the error code as exception data.
            throw new BusinessException(errorCode)
                .WithData("studentName", StudentName)
                .WithData("status", Status.ToString());
        }
    }
}
